/*
 * Checks the parameter XML rules against a live database. Open connects a DatabaseProcess using
 * the ECONNET connection string, and each test disposes it with using. Conversion is checked
 * without any connection, by parsing the builder's text into typed parameters. The tests also
 * check that output values are written back into the XML and that database errors keep their
 * SqlException as InnerException.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using DINS.Library;
using GST.Components;
using GST.Library;
using Xunit;

namespace Service.Tests
{
    // 파라메터 XML 규칙: clsParamBuilder → DatabaseProcess 파라메터 → 출력값 되읽기
    public class ParameterTests
    {
        private static DatabaseProcess Open()
        {
            DatabaseProcess db = new DatabaseProcess();
            db.SystemCode = ConfigurationManager.ConnectionStrings["ECONNET"].ToString();
            db.ConnectionOpen();
            return db;
        }

        [Fact]
        public void Builder_values_become_typed_parameters_by_trimmed_name()
        {
            clsParamBuilder build = new clsParamBuilder(clsParamBuilder.BuilderParamType.UPDATE);
            // Every name has a trailing space, yet the lookups below without it succeed, so names
            // are trimmed when parsed.
            build.Add("@NO_MOBILE ", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, "");
            build.Add("@NO_LATITUDE ", ParameterDirection.Input, 0, 0, 0, SqlDbType.Decimal, 37.5);
            build.Add("@NO_LONGITUDE ", ParameterDirection.Input, 0, 0, 0, SqlDbType.Decimal, "");
            build.Add("@PIC_TIMECARD ", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarBinary, Convert.ToBase64String(new byte[] { 1, 2, 3 }));
            build.Add("@DT_TIMEREGION ", ParameterDirection.Output, 0, 0, 0, SqlDbType.DateTime, "");
            string xml = build.Render();

            // With Data, values are converted by DbType. VarChar "" stays "", Decimal 37.5 stays
            // the text "37.5", an empty Decimal becomes DBNull and the VarBinary base64 becomes
            // its bytes.
            Parameters data = new DatabaseProcess().XMLtoParametersCollectionAssembly(xml, ParameterTypeEnum.Data)[ParameterTypeEnum.Data][0];
            Assert.Equal("", data["@NO_MOBILE"].Value);
            Assert.Equal("37.5", data["@NO_LATITUDE"].Value);
            Assert.Equal(DBNull.Value, data["@NO_LONGITUDE"].Value);
            Assert.Equal(new byte[] { 1, 2, 3 }, data["@PIC_TIMECARD"].Value);
            Assert.Equal(ParameterDirection.Output, data["@DT_TIMEREGION"].Direction);

            // With Character, the same XML keeps every value as text, so PIC_TIMECARD stays
            // "AQID", the base64 of 1, 2, 3. Only the requested slot is filled, so the Data slot
            // is null.
            ParametersCollectionAssembly text = new DatabaseProcess().XMLtoParametersCollectionAssembly(xml, ParameterTypeEnum.Character);
            Assert.Equal("AQID", text[ParameterTypeEnum.Character][0]["@PIC_TIMECARD"].Value);
            Assert.Null(text[ParameterTypeEnum.Data]);
        }

        [Fact]
        public void SaveDataOut_writes_the_output_value_into_the_xml()
        {
            clsParamBuilder build = new clsParamBuilder(clsParamBuilder.BuilderParamType.UPDATE);
            // The seven VarChar inputs take indices 0 to 6, and latitude and longitude take 7 and
            // 8. The output @DT_TIMEREGION is therefore index 9, the index read below.
            foreach (string name in new[] { "@CD_SITE ", "@NO_MOBILE ", "@CD_GUBUN ", "@DS_ADDRESS ", "@PIC_TIMECARD ", "@PIC_THUMBNAIL ", "@ID_INSERT " })
                build.Add(name, ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, "T01");
            build.Add("@NO_LATITUDE ", ParameterDirection.Input, 0, 0, 0, SqlDbType.Decimal, "");
            build.Add("@NO_LONGITUDE ", ParameterDirection.Input, 0, 0, 0, SqlDbType.Decimal, "");
            build.Add("@DT_TIMEREGION ", ParameterDirection.Output, 0, 0, 0, SqlDbType.DateTime, "");
            string xml = build.Render();

            using (DatabaseProcess db = Open())
                Assert.Equal(1, db.SaveDataOut("DSBPR_TIMECARD_MOBILE_INSERT", "", "", ref xml));

            string stamped = new dzz_ucc_Parameters().GetOutParamValue(xml, ParameterTypeEnum.Character, 9);
            // Only the date is compared, so any time of day stamped by the procedure passes.
            Assert.Equal(DateTime.Today, DateTime.Parse(stamped).Date);
        }

        [Fact]
        public void Database_errors_carry_the_SqlException_inside()
        {
            string xml = Clients.Params("@ID_USER", "tuser", "@GUID", Guid.NewGuid().ToString("N"));
            using (DatabaseProcess db = Open())
            {
                // The first call stores the user and GUID. The second, with the same GUID, must
                // throw with SqlException 2627, SQL Server's duplicate key number, as its
                // InnerException.
                db.Execute("DZZPR_SSO_LOGIN", xml);
                Exception ex = Assert.ThrowsAny<Exception>(() => db.Execute("DZZPR_SSO_LOGIN", xml));
                Assert.Equal(2627, Assert.IsType<SqlException>(ex.InnerException).Number);

                // An unknown procedure is expected to fail with number 50000, wrapped the same
                // way.
                ex = Assert.ThrowsAny<Exception>(() => db.SelectData(new DataSet(), "", "NO_SUCH_PROCEDURE", ""));
                Assert.Equal(50000, Assert.IsType<SqlException>(ex.InnerException).Number);
            }
        }
    }
}
