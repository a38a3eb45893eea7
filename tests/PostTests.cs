/*
 * Runs the postal address lookup against the service through one shared client. Each database test
 * goes through Search, which sends the POST command with a stored procedure name, a keyword and a
 * page number, and checks the reported count against the first table. The last test reads the raw
 * answer from the Test.aspx page over HTTP instead.
 */
using System.Data;
using System.Net.Http;
using GST.Business;
using Xunit;

namespace Service.Tests
{
    public class PostTests
    {
        private readonly IService client = Clients.PelsaRa();

        private DataTable Search(string spName, string keyword, string page)
        {
            DataSet ds = new DataSet();
            int rows = client.SelectData(ref ds, "POST", spName, Clients.Params("@VALUE", keyword, "@MIN_VALUE", page));
            // The count that SelectData returns must match the rows of the first table, so any
            // disagreement between them fails every test here.
            Assert.Equal(rows, ds.Tables[0].Rows.Count);
            return ds.Tables[0];
        }

        [Fact]
        public void API_POST_gives_zipcode_address_and_jibun()
        {
            DataTable table = Search("API_POST", "세종대로", "0");
            Assert.Equal(new[] { "ZIPCODE", "ADDRESS", "ADDRESS2", "CUR_PAGE" }, Columns(table));
            Assert.Equal(5, table.Rows.Count);
            Assert.Equal("04521", table.Rows[0]["ZIPCODE"]);
            Assert.Equal("서울특별시 중구 세종대로 5 (태평로1가)", table.Rows[0]["ADDRESS"]);
            Assert.Equal("서울특별시 중구 태평로1가 31", table.Rows[0]["ADDRESS2"]);
            Assert.Equal("1", table.Rows[0]["CUR_PAGE"]);
        }

        [Fact]
        public void API_POST2_splits_off_the_part_in_brackets()
        {
            DataTable table = Search("API_POST2", "세종대로", "0");
            // API_POST2 has no ADDRESS2 column; it adds DS_SEARCH1 and DS_SEARCH2 after CUR_PAGE.
            Assert.Equal(new[] { "ZIPCODE", "ADDRESS", "CUR_PAGE", "DS_SEARCH1", "DS_SEARCH2" }, Columns(table));
            Assert.Equal("서울특별시 중구 세종대로 5", table.Rows[0]["ADDRESS"]);
            Assert.Equal("(태평로1가)", table.Rows[0]["DS_SEARCH2"]);

            DataRow plain = Search("API_POST2", "테헤란로", "0").Rows[0];
            Assert.Equal("서울특별시 강남구 테헤란로 110", plain["ADDRESS"]);
            // Without a bracketed part, DS_SEARCH2 holds an empty string rather than a null value.
            Assert.Equal("", plain["DS_SEARCH2"]);
        }

        [Fact]
        public void Pages_follow_MIN_VALUE_and_an_empty_keyword_searches_banpo_daero()
        {
            DataTable first = Search("API_POST", "", "0");
            DataTable second = Search("API_POST", "반포대로", "1");
            // The 50 rows of the first page and the 15 of the second add up to the totalCount of
            // 65 that Test.aspx shows.
            Assert.Equal(50, first.Rows.Count);
            Assert.Equal(15, second.Rows.Count);
            // @MIN_VALUE counts pages from zero while CUR_PAGE counts from one: page "0" gives "1"
            // and page "1" gives "2".
            Assert.Equal("2", second.Rows[0]["CUR_PAGE"]);
            Assert.NotEqual(first.Rows[0]["ZIPCODE"], second.Rows[0]["ZIPCODE"]);
        }

        [Fact]
        public void Test_page_shows_the_raw_answer_for_banpo_daero()
        {
            string page = new HttpClient().GetStringAsync(Clients.Host + "/Test.aspx").Result;
            Assert.Contains("<totalCount>65</totalCount>", page);
            Assert.Contains("<address>서울특별시 서초구 반포대로 2 (반포동)</address>", page);
        }

        private static string[] Columns(DataTable table)
        {
            // Names stay in column order, because Assert.Equal compares the arrays element by
            // element.
            string[] names = new string[table.Columns.Count];
            for (int i = 0; i < names.Length; i++)
                names[i] = table.Columns[i].ColumnName;
            return names;
        }
    }
}
