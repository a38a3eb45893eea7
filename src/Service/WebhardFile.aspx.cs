/*
 * Serves a shared file from blob storage for a URL whose route carries a guid and a file name. The
 * guid selects a share record through DZZPR_WH_SHARE_EX_SELECT. The record's owner field names the
 * blob container, and its prefix is joined to the last segment of the requested name to form the
 * blob name. The blob is downloaded whole into memory and written as an attachment, with the file
 * name URL-encoded for Internet Explorer. Any failure is answered with status 204, and the
 * response is ended on every path.
 */
using DINS.Library;
using GST.Components;
using GST.Library;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Service
{
    public partial class WebhardFile : System.Web.UI.Page
    {
        private string skey = "";
        /// <summary>
        /// Read once when the class is first used; a missing setting makes ToString throw and the
        /// page type fail to initialize.
        /// </summary>
        static string storage_name = ConfigurationManager.AppSettings["STORAGE_NAME"].ToString();
        static string storage_key = ConfigurationManager.AppSettings["STORAGE_KEY"].ToString();
        static string storage_conn = "DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1}";

        /// <summary>
        /// Fills storage_conn with the account name and key and parses it, rethrowing format or
        /// argument errors unchanged.
        /// </summary>
        private static CloudStorageAccount CreateStorageAccountFromConnectionString(string name, string key)
        {
            string sConn = string.Format(storage_conn, name, key);

            CloudStorageAccount account;
            try
            {
                account = CloudStorageAccount.Parse(sConn);
            }
            catch (FormatException)
            {
                throw;
            }
            catch (ArgumentException)
            {
                throw;
            }

            return account;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Both route values must be present; otherwise nothing is written and the response is
            // simply ended.
            if (Page.RouteData.Values["guid"] != null && Page.RouteData.Values["filename"] != null)
            {
                string guid = Page.RouteData.Values["guid"].ToString();
                // The file name arrives escaped in the route and is unescaped once, then used in
                // both the blob name and the header.
                string fname = Uri.UnescapeDataString(Page.RouteData.Values["filename"].ToString());

                try
                {
                    PelsaRa ser = new PelsaRa();
                    DataSet ds = new DataSet();
                    clsParamBuilder builder = new clsParamBuilder(clsParamBuilder.BuilderParamType.SELECT);
                    builder.Add("@NO_GUID", System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, guid);
                    ser.SelectData(ref ds, "", "DZZPR_WH_SHARE_EX_SELECT", builder.Render());


                    // When no share row matches, the response is ended empty, with no error
                    // status.
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        DataRow row = ds.Tables[0].Rows[0];
                        string sConName = System.Convert.ToString(row["ID_OWNER"]);
                        string sPrefix = System.Convert.ToString(row["CD_PREFIX"]);
                        string sAccess = System.Convert.ToString(row["CD_ACCESS"]);

                        CloudStorageAccount account = CreateStorageAccountFromConnectionString(storage_name, storage_key);

                        CloudBlobClient client = account.CreateCloudBlobClient();
                        CloudBlobContainer container = client.GetContainerReference(sConName);

                        // Only the text after the last slash or backslash is used: prefix "p/"
                        // with "dir/a.pdf" gives "p/a.pdf". With no separator, LastIndexOfAny
                        // returns -1, so the whole name is kept.
                        CloudBlockBlob blob = container.GetBlockBlobReference(sPrefix + fname.Substring(fname.LastIndexOfAny(new char[] { '\\', '/' }) + 1));
                        if (!blob.Exists()) throw new FileNotFoundException("File not found", fname);

                        // Exists loads the blob's properties, so Properties.Length gives the byte
                        // count used to size the buffer.
                        byte[] byteArray = new byte[blob.Properties.Length];
                        blob.DownloadToByteArray(byteArray, 0);

                        // file exist
                        Response.Clear();
                        Response.ContentType = "application/octet-stream";

                        // Internet Explorer, detected by browser name or by "Trident" in the user
                        // agent, gets a URL-encoded file name; other browsers get the name as is.
                        if (Request.Browser.Browser == "IE" || Request.Browser.Browser == "InternetExplorer")
                        {
                            Response.AppendHeader("Content-Disposition", string.Format("attachment; filename={0}", HttpUtility.UrlPathEncode(fname)));
                        }
                        else
                        {
                            Regex r = new Regex("Trident");
                            Match m = r.Match(Request.UserAgent);

                            if (m.Success)
                            {
                                Response.AppendHeader("Content-Disposition", string.Format("attachment; filename={0}", HttpUtility.UrlPathEncode(fname)));
                            }
                            else
                            {
                                Response.AppendHeader("Content-Disposition", string.Format("attachment; filename={0}", (fname)));
                            }
                        }
                        Response.BinaryWrite(byteArray);
                    }
                }
                catch
                {
                    // Any exception is answered with status 204, whether it is the
                    // FileNotFoundException above, a storage error or a database error.
                    Response.Status = "204 No Content";
                    Response.StatusCode = 204;
                }
            }
            // Runs on every path, ending the request after the file, the 204 status or nothing at
            // all.
            Response.End();
        }
    }
}
