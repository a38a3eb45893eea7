/*
 * Tests the main data service through a WCF channel and its login page through plain HTTP. Service
 * calls take a procedure name and parameter XML. Reads return DataSets or deflate-compressed
 * DataSet XML, and writes return counts or write output values back into the ref XML. Several
 * checks insert a key and then show that a second insert of the same key faults. The login tests
 * fetch the WebForms page, post it back with its hidden fields, and read either the redirect or
 * the alert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.ServiceModel;
using System.Text;
using DINS.Library;
using GST.Business;
using GST.Components;
using GST.Library;
using Xunit;

namespace Service.Tests
{
    public class PelsaRaTests
    {
        private readonly IService client = Clients.PelsaRa();

        private static string Login(string id, string pwd)
        {
            // Three VarChar parameters, with @YN_LOGINDENY fixed to N.
            return Clients.Params("@ID_USER", id, "@ID_PASSWORD", pwd, "@YN_LOGINDENY", "N");
        }

        private static string SsoLogin(string id, string guid)
        {
            // Callers pass NewGuid values in N form, so each call inserts a new key unless a test
            // reuses one on purpose.
            return Clients.Params("@ID_USER", id, "@GUID", guid);
        }

        private static string TimeCard(string mobile, string picture = "")
        {
            clsParamBuilder build = new clsParamBuilder(clsParamBuilder.BuilderParamType.UPDATE);
            build.Add("@CD_SITE", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, "T01");
            build.Add("@NO_MOBILE", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, mobile);
            build.Add("@CD_GUBUN", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, "IN");
            build.Add("@NO_LATITUDE", ParameterDirection.Input, 0, 0, 0, SqlDbType.Decimal, 37.5);
            build.Add("@NO_LONGITUDE", ParameterDirection.Input, 0, 0, 0, SqlDbType.Decimal, 127.25);
            build.Add("@DS_ADDRESS", ParameterDirection.Input, 0, 0, 0, SqlDbType.NVarChar, "서초구");
            build.Add("@PIC_TIMECARD", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarBinary, picture);
            build.Add("@PIC_THUMBNAIL", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarBinary, "");
            build.Add("@ID_INSERT", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, "test");
            build.Add("@DT_TIMEREGION", ParameterDirection.Output, 0, 0, 0, SqlDbType.DateTime, "");
            return build.Render();
        }

        private static DataSet Inflate(byte[] deflated)
        {
            DataSet ds = new DataSet();
            // Results are raw deflate data, not gzip, holding DataSet XML with its schema inline.
            // ReadSchema uses that schema to restore table names and column types.
            ds.ReadXml(new DeflateStream(new MemoryStream(deflated), CompressionMode.Decompress), XmlReadMode.ReadSchema);
            return ds;
        }

        [Fact]
        public void SelectData_returns_the_procedure_rows_and_count()
        {
            DataSet ds = new DataSet();
            // Returns 1 for the matching login and fills the table named by the second argument.
            Assert.Equal(1, client.SelectData(ref ds, "LOGIN", "DZZPR_USERID_SELECT", Login("tuser", "tpass")));
            Assert.Equal("테스트", ds.Tables["LOGIN"].Rows[0]["NM_USER"]);

            ds = new DataSet();
            // The trace variant with an empty table name returns 0 when the password is wrong.
            Assert.Equal(0, client.SelectDataTrace(ref ds, "", "DZZPR_USERID_SELECT", Login("tuser", "wrong"), new TraceInfo()));
        }

        [Fact]
        public void SelectDatas_puts_each_procedure_in_its_own_table()
        {
            DataSet ds = new DataSet();
            // One table is made per procedure, in the given order, each run with the parameter XML
            // at the same index. The return value is the table count, 2.
            int tables = client.SelectDatas(ref ds, "T", new[] { "DZZPR_USERID_SELECT", "DSAPR_EMPLOYEE_MOBILE_SELECT" },
                new[] { Login("tuser", "tpass"), Clients.Params("@NO_MOBILE", "01098765432", "@CD_SITE", "T01") });
            Assert.Equal(2, tables);
            Assert.Equal("tuser", ds.Tables[0].Rows[0]["ID_USER"]);
            Assert.Equal("E100", ds.Tables[1].Rows[0]["NO_EMP"]);
        }

        [Fact]
        public void Compressed_results_inflate_to_the_same_rows()
        {
            // The string variant is the base64 of the compressed bytes, so it is decoded before
            // inflating.
            string text = client.SelectDataCompression("DZZPR_USERID_SELECT", Login("tuser", "tpass"));
            Assert.Equal("tuser", Inflate(Convert.FromBase64String(text)).Tables[0].Rows[0]["ID_USER"]);

            // The two calls use different users on the same procedure, and two tables come back,
            // one per call.
            byte[] bytes = client.SelectDatasCompressionTraceByte("U", new[] { "DZZPR_USERID_SELECT", "DZZPR_USERID_SELECT" },
                new[] { Login("tuser", "tpass"), Login("tdeny", "tpass") }, new TraceInfo());
            Assert.Equal(2, Inflate(bytes).Tables.Count);

            string withTable = client.SelectDataCompressionWithTableTrace("LOGIN", "DZZPR_USERID_SELECT", Login("tuser", "tpass"), new TraceInfo());
            Assert.Equal(1, Inflate(Convert.FromBase64String(withTable)).Tables["LOGIN"].Rows.Count);
            Assert.Equal(1, Inflate(client.SelectDataCompressionByte("DZZPR_USERID_SELECT", Login("tuser", "tpass"))).Tables[0].Rows.Count);

            // 사진이 든 큰 결과에서도 문자열 결과는 바이트 결과와 같은 압축 내용만 담는다
            byte[] photo = new byte[20000];
            // Seed 1 gives the same 20000 photo bytes on every run. Random bytes barely compress,
            // so the compressed result stays large.
            new Random(1).NextBytes(photo);
            string card = TimeCard("01055556666", Convert.ToBase64String(photo));
            // The card is stored first so that the select below returns a row carrying the photo.
            client.SaveDataOut("DSBPR_TIMECARD_MOBILE_INSERT", "", "", ref card);
            string cards = Clients.Params("@CD_SITE", "T01", "@DT_WORK", DateTime.Today.ToString("yyyy-MM-dd"), "@CD_GUBUN", "", "@NO_MOBILE", "01055556666", "@DT_INSERT", "");
            // Decoding the string result must give exactly the bytes of the byte result.
            Assert.Equal(client.SelectDataCompressionByte("DSBPR_TIMECARD_MOBILE_SELECT", cards),
                Convert.FromBase64String(client.SelectDataCompression("DSBPR_TIMECARD_MOBILE_SELECT", cards)));
            Assert.Equal(client.SelectDataCompressionWithTableTraceByte("CARD", "DSBPR_TIMECARD_MOBILE_SELECT", cards, new TraceInfo()),
                Convert.FromBase64String(client.SelectDataCompressionWithTableTrace("CARD", "DSBPR_TIMECARD_MOBILE_SELECT", cards, new TraceInfo())));
        }

        [Fact]
        public void SaveData_and_SaveDatas_run_the_insert_procedure()
        {
            string guid = Guid.NewGuid().ToString("N");
            // Only the insert procedure name is given, and the call returns 1. SaveDatas below
            // returns 2 for its two entries.
            Assert.Equal(1, client.SaveData("DZZPR_SSO_LOGIN", "", "", SsoLogin("tuser", guid)));
            Assert.Equal(2, client.SaveDatas(new[]
            {
                new SaveDataParameterType { InsertSP = "DZZPR_SSO_LOGIN", DeleteSP = "", UpdateSP = "", XmlParameter = SsoLogin("tuser", Guid.NewGuid().ToString("N")) },
                new SaveDataParameterType { InsertSP = "DZZPR_SSO_LOGIN", DeleteSP = "", UpdateSP = "", XmlParameter = SsoLogin("tdeny", Guid.NewGuid().ToString("N")) }
            }));
            // 같은 키를 다시 넣으면 중복 오류 → 저장된 것이 확인된다
            Assert.Throws<FaultException<UnexpectedServiceFault>>(() => client.SaveData("DZZPR_SSO_LOGIN", "", "", SsoLogin("tuser", guid)));
        }

        [Fact]
        public void SaveDataOut_and_ExecuteOut_write_the_output_value_back()
        {
            string param = TimeCard("01098765432");
            // param comes back with @DT_TIMEREGION filled in.
            client.SaveDataOut("DSBPR_TIMECARD_MOBILE_INSERT", "", "", ref param);
            DateTime stamped = DateTime.Parse(new dzz_ucc_Parameters().GetOutParamValue(param, ParameterTypeEnum.Character, 9));
            // Any stamp within 24 hours either side of DateTime.Now passes.
            Assert.True(Math.Abs((DateTime.Now - stamped).TotalHours) < 24);

            param = TimeCard("01011112222");
            client.ExecuteOutTrace("DSBPR_TIMECARD_MOBILE_INSERT", ref param, new TraceInfo());
            // ExecuteOutTrace also writes the output back. Only a non-empty value is required.
            Assert.NotEqual("", new dzz_ucc_Parameters().GetOutParamValue(param, ParameterTypeEnum.Character, 9));
        }

        [Fact]
        public void Execute_runs_the_procedure()
        {
            string guid = Guid.NewGuid().ToString("N");
            client.Execute("DZZPR_SSO_LOGIN", SsoLogin("tuser", guid));
            // Execute stored the GUID, so the same key through ExecuteTrace must fault, which
            // shows Execute ran.
            Assert.Throws<FaultException<UnexpectedServiceFault>>(() => client.ExecuteTrace("DZZPR_SSO_LOGIN", SsoLogin("tuser", guid), new TraceInfo()));
        }

        [Fact]
        public void Database_errors_come_back_as_faults()
        {
            string guid = Guid.NewGuid().ToString("N");
            // Stores the key so that the next call with the same GUID is a duplicate.
            client.SaveData("DZZPR_SSO_LOGIN", "", "", SsoLogin("tuser", guid));
            var duplicate = Assert.Throws<FaultException<UnexpectedServiceFault>>(() => client.SaveData("DZZPR_SSO_LOGIN", "", "", SsoLogin("tuser", guid)));
            // A duplicate key arrives as a fixed Korean message in Detail.ErrorMessage.
            Assert.Equal("중복된 데이터를 입력 할 수 없습니다. 중복된 자료를 확인해 주십시요.", duplicate.Detail.ErrorMessage);

            clsParamBuilder build = new clsParamBuilder();
            build.Add("@ID_USER", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, "tuser");
            // clsParamBuilder writes null as empty text. For this Int parameter, the fault message
            // is expected to begin with the Korean empty-value message.
            build.Add("@GUID", ParameterDirection.Input, 0, 0, 0, SqlDbType.Int, null);
            var empty = Assert.Throws<FaultException<UnexpectedServiceFault>>(() => client.SaveData("DZZPR_SSO_LOGIN", "", "", build.Render()));
            Assert.StartsWith("빈 값을 입력 할 수 없습니다.", empty.Detail.ErrorMessage);

            DataSet ds = new DataSet();
            // 그 밖의 오류는 서버 안의 내용 (예외 메시지, 스택) 없이 보통 오류로 온다
            var other = Assert.Throws<FaultException>(() => client.SelectData(ref ds, "", "NO_SUCH_PROCEDURE", ""));
            // Assert.Throws matches the exact type, so this must be a plain FaultException, not
            // the typed fault. Its message must not contain the service's own SelectData error
            // text.
            Assert.DoesNotContain("SelectData 서비스호출중 에러가 발생하였습니다.", other.Message);
        }

        [Fact]
        public void Decompress_inflates_a_length_prefixed_gzip_text()
        {
            byte[] text = Encoding.UTF8.GetBytes("압축된 문자열 compressed");
            MemoryStream ms = new MemoryStream();
            // leaveOpen keeps ms readable after the GZipStream is disposed. Disposing writes the
            // gzip trailer, so ms.Length is read only after the using block.
            using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
                zip.Write(text, 0, text.Length);
            byte[] packed = new byte[ms.Length + 4];
            // The layout is a 4-byte length in BitConverter byte order, then the gzip data. The
            // length is the UTF-8 byte count of the text, not its character count.
            BitConverter.GetBytes(text.Length).CopyTo(packed, 0);
            ms.ToArray().CopyTo(packed, 4);

            // Decompress takes the base64 of that layout and must return the original text.
            Assert.Equal("압축된 문자열 compressed", new PelsaRa().Decompress(Convert.ToBase64String(packed)));
        }

        private static HttpResponseMessage PostLogin(HttpClient browser, string id, string pwd)
        {
            // The GET returns the page whose hidden fields the postback needs. The same client
            // sends the session cookie back on the POST.
            string page = browser.GetStringAsync(Clients.Host + "/default.aspx").Result;
            // An __EVENTTARGET of btnLogin makes the post act as a click on the login button, with
            // txtID and txtPWD as the form fields.
            return browser.PostAsync(Clients.Host + "/default.aspx", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "__VIEWSTATE", Clients.Hidden(page, "__VIEWSTATE") },
                { "__EVENTVALIDATION", Clients.Hidden(page, "__EVENTVALIDATION") },
                { "__EVENTTARGET", "btnLogin" }, { "__EVENTARGUMENT", "" },
                { "txtID", id }, { "txtPWD", pwd }
            })).Result;
        }

        [Fact]
        public void Login_page_redirects_to_the_client_with_a_stored_key()
        {
            HttpResponseMessage answer = PostLogin(Clients.Browser(), "tuser", "tpass");
            // A good login answers with a 302. The client does not follow it, so Location can be
            // read.
            Assert.Equal(System.Net.HttpStatusCode.Redirect, answer.StatusCode);
            string location = answer.Headers.Location.ToString();
            Assert.StartsWith("http://deploy.example/client/client.application?serverip=localhost&ctempkey=", location);

            // 저장된 키는 다시 넣을 수 없다
            string key = location.Split(new[] { "ctempkey=" }, StringSplitOptions.None)[1].Split('&')[0];
            // ctempkey is read up to the next &. Inserting that key as a GUID must fault as a
            // duplicate, which shows the page stored it.
            Assert.Throws<FaultException<UnexpectedServiceFault>>(() => client.SaveData("DZZPR_SSO_LOGIN", "", "", SsoLogin("tuser", key)));
        }

        [Theory]
        [InlineData("tuser", "wrong")]
        [InlineData("tdeny", "tpass")]
        [InlineData("", "")]
        public void Login_page_alerts_on_failure(string id, string pwd)
        {
            // Each case (a wrong password, the user tdeny, and empty fields) must return the page
            // itself with 200 and the alert script.
            HttpResponseMessage answer = PostLogin(Clients.Browser(), id, pwd);
            Assert.Equal(System.Net.HttpStatusCode.OK, answer.StatusCode);
            Assert.Contains("alert('로그인에 실패했습니다.');", answer.Content.ReadAsStringAsync().Result);
        }
    }
}
