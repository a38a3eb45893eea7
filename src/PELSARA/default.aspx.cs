/*
 * Handles the login form. On a button click it checks the entered ID and password through the
 * service proxy. On a match, it stores a fresh one-time key for the user and redirects the browser
 * to the client deployment address, carrying the server host and that key. A failed match or any
 * exception is shown in the browser as a JavaScript alert, and the proxy is closed in every case.
 */
using GST.Library;
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Service
{
    public partial class _default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected void btnLogin_Click(object sender, EventArgs e)
        {
            Proxy baseProxy = new Proxy();
            try
            {
                string ID = txtID.Value.Trim();
                string PWD = txtPWD.Value.Trim();
                // The host part of this page's own URL serves both as the proxy target and as the
                // serverip handed to the client.
                string ip = Request.Url.Host;
                baseProxy.CreateProxy(ip);

                DataSet ds = new DataSet();

                GST.Library.clsParamBuilder build = new GST.Library.clsParamBuilder(GST.Library.clsParamBuilder.BuilderParamType.Oracle);
                build.Add("@ID_USER", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, ID);
                build.Add("@ID_PASSWORD", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, PWD);
                build.Add("@YN_LOGINDENY", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, "N");

                // The result lands in a table named LOGIN, and at least one row in it is treated
                // as a successful login.
                baseProxy.Client.SelectData(ref ds, "LOGIN", "DZZPR_USERID_SELECT", build.Render());

                if (ds.Tables[0].Rows.Count > 0)
                {
                    // The same key is saved against the user through DZZPR_SSO_LOGIN and then sent
                    // as ctempkey in the redirect.
                    string key = generateID();

                    GST.Library.clsParamBuilder build2 = new GST.Library.clsParamBuilder(GST.Library.clsParamBuilder.BuilderParamType.Update);
                    build2.Add("@ID_USER", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, ID);
                    build2.Add("@GUID", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, key);
                    baseProxy.Client.SaveData("DZZPR_SSO_LOGIN", "", "", build2.Render());

                    string url = "http://deploy.example/client/client.application?serverip=" + ip + "&ctempkey=" + key + "&menu=0";

                    Response.Redirect(url);
                }
                else
                {
                    ClientScript.RegisterClientScriptBlock(this.GetType(), "alert", "alert('로그인에 실패했습니다.');", true);
                }
            }
            catch (Exception ex)
            {
                // JavaScriptStringEncode escapes quotes and line breaks so the exception text
                // stays inside the alert's string literal.
                ClientScript.RegisterClientScriptBlock(this.GetType(), "alert", "alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "');", true);
            }
            finally
            {
                baseProxy.CloseProxy();
            }
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, upper-cased here, for example
        /// 3F2504E04F8941D39A0C0305E82C3301.
        /// </summary>
        public string generateID()
        {
            return Guid.NewGuid().ToString("N").ToUpper();
        }
    }
}
