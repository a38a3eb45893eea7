/*
 * Handles requests from a mobile client. It looks up an employee by phone number and site, stores
 * a clock entry with a photo, location and address, reads back recorded entries, and runs any
 * named stored procedure. Each operation builds its parameters with clsParamBuilder, opens its own
 * DatabaseProcess on the ECONNET connection string, runs one stored procedure, and closes and
 * disposes the connection in a finally block. Before storing, WorkLeave reads the photo's EXIF
 * orientation and makes an upright 120-pixel thumbnail. When a rotation is needed it also makes an
 * upright re-encoded copy. Query results come back as indented JSON, and errors yield "{}", or a
 * FAILED string from WorkLeave.
 */
using DINS.Library;
using GST.Components;
using GST.Library;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.ServiceModel;

namespace Service
{
    public class LaborService : ILaborService
    {
        #region "csmobile"
        /// <summary>
        /// Property tag id of the EXIF Orientation field, searched for in the image's
        /// PropertyIdList by WorkLeave.
        /// </summary>
        private const int OrientationId = 0x0112;

        /// <summary>
        /// Values of the EXIF Orientation tag, naming where the first row and column of the stored
        /// pixels belong. Unknown stands for a missing tag, and WorkLeave maps each value to the
        /// RotateFlipType that makes the image upright.
        /// </summary>
        private enum ExifOrientations
        {
            Unknown = 0,
            TopLeft = 1,
            TopRight = 2,
            BottomRight = 3,
            BottomLeft = 4,
            LeftTop = 5,
            RightTop = 6,
            RightBottom = 7,
            LeftBottom = 8,
        }
        //연락처 가져오기
        public string GetUser(object[] values)
        {
            // Normalizes the number to plain local digits: "+82-10-1234-5678" becomes
            // "0-10-1234-5678" and then "01012345678". values holds the phone number first and the
            // site second, the reverse of WorkLeave's order.
            string phone_no = values[0].ToString().Replace("+82", "0").Replace("-", "");
            string cd_site = values[1].ToString();

            // Stays "{}" when anything below throws, because the catch discards the error.
            string sRtn = "{}";
            try
            {
                clsParamBuilder builder = new clsParamBuilder(clsParamBuilder.BuilderParamType.SELECT);

                builder.Add("@NO_MOBILE ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, phone_no);
                builder.Add("@CD_SITE ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, cd_site);
                DatabaseProcess _db = new DatabaseProcess();
                _db.SystemCode = ConnectionString;
                // SystemCode must hold the connection string before ConnectionOpen is called; the
                // SetParameters handler is attached after opening, as in every method here.
                _db.ConnectionOpen();
                _db.SetParameters += _db_SetParameters;

                try
                {
                    DataSet ds = new DataSet();
                    _db.SelectData(ds, "", "DSAPR_EMPLOYEE_MOBILE_SELECT", builder.Render());
                    // Copies each row into a dictionary keyed by column name, so the JSON is an
                    // array with one plain object per row rather than the table-keyed shape
                    // SelectData returns. Only the first result table is read.
                    List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        foreach (DataColumn col in ds.Tables[0].Columns)
                        {
                            row.Add(col.ColumnName, dr[col]);
                        }
                        rows.Add(row);
                    }
                    sRtn = Newtonsoft.Json.JsonConvert.SerializeObject(rows, Newtonsoft.Json.Formatting.Indented);

                }
                finally
                {
                    // Runs whether or not the query threw, so the connection is released before
                    // any exception reaches the outer catch.
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {

            }
            return sRtn;
        }

        /// <summary>
        /// Returns the first codec whose FormatID equals the format's Guid, or null when none
        /// matches; WorkLeave passes the result to Image.Save together with a quality setting.
        /// </summary>
        private ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        [OperationBehavior(TransactionScopeRequired = true)]
        public string WorkLeave(byte[] img, object[] values)
        {
            string sRtn = "";
            try
            {
                byte[] thumbnail_img;
                byte[] rotate_img;
                using (MemoryStream stream = new MemoryStream(img))
                {
                    RotateFlipType ret = RotateFlipType.RotateNoneFlipNone;

                    using (Image bmp = Image.FromStream(stream))
                    {
                        // The tag is read only when present; otherwise orientation stays Unknown
                        // and no rotation is applied. The cast takes the first byte of the tag's
                        // value.
                        int idx = Array.IndexOf(bmp.PropertyIdList, OrientationId);
                        var orientation = ExifOrientations.Unknown;
                        if (idx >= 0)
                        {
                            orientation = (ExifOrientations)bmp.GetPropertyItem(OrientationId).Value[0];
                        }

                        // Scales so the shorter stored side becomes 120 and the other keeps the
                        // aspect ratio. A 3000x4000 portrait gives ratio 0.04 and 120x160, a
                        // 4000x3000 landscape gives 160x120, and a square falls to the else branch
                        // at 120x120. Sides are compared before rotation, so a photo stored
                        // sideways is sized by its stored shape.
                        int thumb_width = 120;
                        int thumb_height = 120;

                        if (bmp.Width < bmp.Height)
                        {
                            var ratio = (decimal)thumb_width / Convert.ToDecimal(bmp.Width);
                            thumb_height = Convert.ToInt32(Convert.ToDecimal(bmp.Height) * ratio);
                        }
                        else
                        {
                            var ratio = (decimal)thumb_height / Convert.ToDecimal(bmp.Height);
                            thumb_width = Convert.ToInt32(Convert.ToDecimal(bmp.Width) * ratio);
                        }

                        // create a thumbnail
                        Image thumbnail = bmp.GetThumbnailImage(thumb_width, thumb_height, () => false, IntPtr.Zero);

                        // rotate based on EXIF metadata

                        switch (orientation)
                        {
                            // TopLeft, Unknown and any value outside 1 to 8 leave ret as
                            // RotateNoneFlipNone, meaning the image is treated as already upright.
                            case ExifOrientations.TopLeft:
                                break;
                            case ExifOrientations.TopRight:
                                ret = RotateFlipType.RotateNoneFlipX;
                                break;
                            case ExifOrientations.BottomRight:
                                ret = RotateFlipType.Rotate180FlipNone;
                                break;
                            case ExifOrientations.BottomLeft:
                                ret = RotateFlipType.Rotate180FlipX;
                                break;
                            case ExifOrientations.LeftTop:
                                ret = RotateFlipType.Rotate90FlipX;
                                break;
                            case ExifOrientations.RightTop:
                                ret = RotateFlipType.Rotate90FlipNone;
                                break;
                            case ExifOrientations.RightBottom:
                                ret = RotateFlipType.Rotate270FlipX;
                                break;
                            case ExifOrientations.LeftBottom:
                                ret = RotateFlipType.Rotate270FlipNone;
                                break;
                        }


                        using (MemoryStream thumbnailStream = new MemoryStream())
                        {
                            // The rotation is applied before saving, so the stored thumbnail is
                            // upright; it is saved as JPEG with default encoder settings.
                            thumbnail.RotateFlip(ret);
                            thumbnail.Save(thumbnailStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                            thumbnail_img = thumbnailStream.ToArray();
                        }


                        // The larger image is re-encoded only when a rotation is needed; an
                        // upright photo is stored as the original bytes unchanged.
                        if (ret != RotateFlipType.RotateNoneFlipNone)
                        {
                            // A fixed 450x600 box, swapped to 600x450 when the stored image is
                            // wider than tall; this size is not derived from the source ratio.
                            int thumb_width2 = 450;
                            int thumb_height2 = 600;

                            if (bmp.Width > bmp.Height)
                            {
                                thumb_width2 = 600;
                                thumb_height2 = 450;
                            }

                            Image thumbnail2 = bmp.GetThumbnailImage(thumb_width2, thumb_height2, () => false, IntPtr.Zero);

                            using (MemoryStream rotateStream = new MemoryStream())
                            {
                                // Saves as JPEG at quality 90 through the codec found by
                                // GetEncoder.
                                ImageCodecInfo codecInfo = GetEncoder(ImageFormat.Jpeg);
                                System.Drawing.Imaging.Encoder encoder = System.Drawing.Imaging.Encoder.Quality;
                                EncoderParameters param = new EncoderParameters(1);
                                EncoderParameter encoderParam = new EncoderParameter(encoder, 90L);
                                param.Param[0] = encoderParam;
                                thumbnail2.RotateFlip(ret);
                                thumbnail2.Save(rotateStream, codecInfo, param);
                                rotate_img = rotateStream.ToArray();
                            }
                        }
                        else
                        {
                            rotate_img = img;
                        }
                    }
                }

                clsParamBuilder builder = new clsParamBuilder(clsParamBuilder.BuilderParamType.UPDATE);
                builder.Add("@CD_SITE ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, values[0].ToString());
                builder.Add("@NO_MOBILE ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, values[1].ToString());
                builder.Add("@CD_GUBUN ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, values[2].ToString());
                builder.Add("@NO_LATITUDE ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.Decimal, Convert.ToDouble(values[3]));
                builder.Add("@NO_LONGITUDE ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.Decimal, Convert.ToDouble(values[4]));
                builder.Add("@DS_ADDRESS ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.NVarChar, values[5].ToString());
                builder.Add("@PIC_TIMECARD ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarBinary, Convert.ToBase64String(rotate_img));
                builder.Add("@PIC_THUMBNAIL ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarBinary, Convert.ToBase64String(thumbnail_img));
                builder.Add("@ID_INSERT ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, values[6].ToString());
                // Output parameter; its value is read back after the insert and returned to the
                // caller.
                builder.Add("@DT_TIMEREGION ", System.Data.ParameterDirection.Output, 0, 0, 0, System.Data.SqlDbType.DateTime, "");
             

                DatabaseProcess _db = new DatabaseProcess();
                _db.SystemCode = ConnectionString;
                _db.ConnectionOpen();
                _db.SetParameters += _db_SetParameters;

                try
                {
                    string param = builder.Render();
                    // param is passed by ref and the output value is then read from that same
                    // string.
                    _db.SaveDataOut("DSBPR_TIMECARD_MOBILE_INSERT", "", "", ref param);
                    
                    string Get_DT_TIMEREGION = string.Empty;
                    dzz_ucc_Parameters oParm = new dzz_ucc_Parameters();
                    Get_DT_TIMEREGION = oParm.GetOutParamValue(param,ParameterTypeEnum.Character, 9);

                    sRtn = "SUCCESS" + "|" + Get_DT_TIMEREGION;

                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as bytes Image.FromStream cannot read, too few elements in
                // values or a database error, returns "FAILED|" followed by the exception message.
                sRtn = "FAILED|" + ex.Message;
            }
            return sRtn;

        }
        //다운로드
        public string SelectData(string sp, string tablename, string param)
        {
            // Runs the stored procedure named by sp with a parameter string the caller has already
            // rendered. It returns the whole DataSet as JSON, which Json.NET writes as an object
            // keyed by table name. tablename is passed straight to DatabaseProcess, and the result
            // is "{}" on any error.
            string sRtn = "{}";
            try
            {
                DatabaseProcess _db = new DatabaseProcess();
                _db.SystemCode = ConnectionString;
                _db.ConnectionOpen();
                _db.SetParameters += _db_SetParameters;

                try
                {
                    DataSet ds = new DataSet();
                    _db.SelectData(ds, tablename, sp, param);

                    sRtn = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {

            }
            return sRtn;
        }

        //근태내역
        public string GetLaborState(object[] values)
        {
            string sRtn = "{}";
            try
            {
                clsParamBuilder builder = new clsParamBuilder(clsParamBuilder.BuilderParamType.SELECT);

                // values[0] to values[4] feed @CD_SITE, @DT_WORK, @CD_GUBUN, @NO_MOBILE and
                // @DT_INSERT in that order; unlike GetUser, the phone number is passed as given.
                builder.Add("@CD_SITE ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, values[0].ToString());
                builder.Add("@DT_WORK ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, values[1].ToString());
                builder.Add("@CD_GUBUN ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, values[2].ToString());
                builder.Add("@NO_MOBILE ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, values[3].ToString());
                builder.Add("@DT_INSERT ", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, values[4].ToString());
                DatabaseProcess _db = new DatabaseProcess();
                _db.SystemCode = ConnectionString;
                _db.ConnectionOpen();
                _db.SetParameters += _db_SetParameters;

                try
                {
                    DataSet ds = new DataSet();
                    _db.SelectData(ds, "", "DSBPR_TIMECARD_MOBILE_SELECT", builder.Render());
                    // Serializes the whole DataSet, so the JSON is keyed by table name, unlike
                    // GetUser's flat array.
                    sRtn = Newtonsoft.Json.JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                }
                finally
                {
                    _db.ConnectionClose();
                    _db.Dispose();
                }
            }
            catch (Exception ex)
            {

            }
            return sRtn;
        }

        /// <summary>
        /// Attached to each DatabaseProcess before a query; its empty body leaves the command
        /// unchanged.
        /// </summary>
        private void _db_SetParameters(SqlCommand command, SetParametersEventArgs e)
        {
        }

        /// <summary>
        /// Read from the ECONNET entry when the service instance is created; a missing entry makes
        /// construction throw.
        /// </summary>
        private string ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["ECONNET"].ToString();
        #endregion
    }
}
