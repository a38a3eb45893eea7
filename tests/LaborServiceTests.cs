/*
 * Tests the labor service that records clock-in and clock-out cards with photos. WorkLeave stores
 * a card, and GetLaborState reads back today's cards for one mobile number as JSON with a Table
 * array. Each WorkLeave test draws a random mobile number so that cards from earlier runs on the
 * same day do not show up in its query. Photo builds JPEGs with and without an orientation entry
 * so the tests can check how stored pictures are turned and shrunk.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Service.Tests
{
    public class LaborServiceTests
    {
        private readonly ILaborService client = Clients.Labor();

        // 800x600 JPEG; orientation 이 있으면 EXIF(APP1) 를 넣고, 64KB 가 넘도록 주석(COM)을 붙인다 (휴대폰 사진 크기)
        private static byte[] Photo(int orientation)
        {
            MemoryStream ms = new MemoryStream();
            using (Bitmap bmp = new Bitmap(800, 600))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(Color.SteelBlue);
                bmp.Save(ms, ImageFormat.Jpeg);
            }
            byte[] jpeg = ms.ToArray();
            // Orientation is the only variable byte in this 26-byte table, and only its low byte
            // is kept. The table's length feeds the segment length below.
            byte[] tiff = { 0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, (byte)orientation, 0, 0, 0, 0, 0, 0, 0 };
            MemoryStream photo = new MemoryStream();
            // Only the first two bytes of the encoded JPEG go first. The added segments sit
            // between them and the rest of the file, which is written last.
            photo.Write(jpeg, 0, 2);
            if (orientation > 0)
            {
                // The length byte is 8 + tiff.Length, which is 34 for the 26-byte table. Because
                // it is a single byte, the table can grow only while that sum stays below 256.
                photo.Write(new byte[] { 0xFF, 0xE1, 0, (byte)(8 + tiff.Length), 0x45, 0x78, 0x69, 0x66, 0, 0 }, 0, 10);
                photo.Write(tiff, 0, tiff.Length);
            }
            photo.Write(new byte[] { 0xFF, 0xFE, 0xFF, 0xFF }, 0, 4);
            // 65533 zero bytes follow the 4-byte header, so even Photo(0) ends up larger than
            // 64KB.
            photo.Write(new byte[0xFFFD], 0, 0xFFFD);
            photo.Write(jpeg, 2, jpeg.Length - 2);
            return photo.ToArray();
        }

        /// <summary>
        /// Array order is site, mobile, IN or OUT code, latitude, longitude, address, inserting
        /// user.
        /// </summary>
        private static object[] Card(string mobile, string gubun)
        {
            return new object[] { "T01", mobile, gubun, 37.5012, 127.0254, "서울특별시 서초구 반포대로 2", "test" };
        }

        private JObject Cards(string mobile)
        {
            // Asks for today's date, formatted yyyy-MM-dd, and one mobile number under site T01.
            return JObject.Parse(client.GetLaborState(new object[] { "T01", DateTime.Today.ToString("yyyy-MM-dd"), "", mobile, "" }));
        }

        private static Image Picture(JToken card, string column)
        {
            return Image.FromStream(new MemoryStream(Convert.FromBase64String((string)card[column])));
        }

        [Fact]
        public void GetUser_finds_the_employee_by_a_written_phone_number()
        {
            // The number is written with +82 and dashes, yet the employee is still found. An
            // unknown number gives an empty JSON array, not an error.
            JArray users = JArray.Parse(client.GetUser(new object[] { "+82-10-9876-5432", "T01" }));
            Assert.Equal("이영희", (string)users.Single()["NM_EMP"]);
            Assert.Empty(JArray.Parse(client.GetUser(new object[] { "010-0000-0000", "T01" })));
        }

        [Fact]
        public void WorkLeave_stores_a_thumbnail_and_a_turned_copy()
        {
            string mobile = "0107" + new Random().Next(1000000, 9999999);
            string answer = client.WorkLeave(Photo(6), Card(mobile, "IN"));
            // The answer has the form SUCCESS|timestamp. The first 19 characters after the bar,
            // yyyy-MM-dd HH:mm:ss, must equal the stored DT_TIMEREGION.
            Assert.StartsWith("SUCCESS|" + DateTime.Today.ToString("yyyy-MM-dd"), answer);

            JToken card = Cards(mobile)["Table"].Single();
            Assert.Equal(answer.Split('|')[1].Substring(0, 19), ((DateTime)card["DT_TIMEREGION"]).ToString("yyyy-MM-dd HH:mm:ss"));
            // Latitude is compared to 4 decimal places.
            Assert.Equal(37.5012, (double)card["NO_LATITUDE"], 4);
            // With orientation 6, the 800x600 photo is expected back in portrait. The turned copy
            // is 450x600 and the thumbnail 120x160, both 3:4, so width and height are swapped from
            // the source.
            using (Image thumb = Picture(card, "PIC_THUMBNAIL"))
                Assert.Equal(new Size(120, 160), thumb.Size);
            using (Image turned = Picture(card, "PIC_TIMECARD"))
                Assert.Equal(new Size(450, 600), turned.Size);
        }

        [Fact]
        public void WorkLeave_keeps_a_photo_without_orientation_and_fails_on_bytes_that_are_no_image()
        {
            string mobile = "0108" + new Random().Next(1000000, 9999999);
            byte[] photo = Photo(0);
            Assert.StartsWith("SUCCESS|", client.WorkLeave(photo, Card(mobile, "OUT")));
            // Without an orientation entry, the stored picture must equal the uploaded bytes
            // exactly, padding included.
            Assert.Equal(photo, Convert.FromBase64String((string)Cards(mobile)["Table"].Single()["PIC_TIMECARD"]));

            // Bytes that are no image give FAILED|. The Table still holding a single card shows
            // the failed call stored nothing.
            Assert.StartsWith("FAILED|", client.WorkLeave(new byte[] { 1, 2, 3 }, Card(mobile, "OUT")));
            Assert.Single(Cards(mobile)["Table"]);
        }

        [Fact]
        public void SelectData_gives_the_DataSet_as_json()
        {
            // The JSON names the table after SelectData's second argument, EMP.
            JObject ds = JObject.Parse(client.SelectData("DSAPR_EMPLOYEE_MOBILE_SELECT", "EMP", Clients.Params("@NO_MOBILE", "01011112222", "@CD_SITE", "T01")));
            Assert.Equal("E101", (string)ds["EMP"].Single()["NO_EMP"]);
        }

        [Fact]
        public void GetLaborState_gives_the_days_cards_as_json()
        {
            string mobile = "0109" + new Random().Next(1000000, 9999999);
            client.WorkLeave(Photo(0), Card(mobile, "IN"));
            client.WorkLeave(Photo(0), Card(mobile, "OUT"));
            // Two calls for one number come back in the order stored, IN before OUT.
            Assert.Equal(new[] { "IN", "OUT" }, Cards(mobile)["Table"].Select(c => (string)c["CD_GUBUN"]).ToArray());
        }

    }
}
