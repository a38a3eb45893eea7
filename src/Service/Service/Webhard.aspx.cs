/*
 * Serves a share page chosen by the route value "guid": each request looks up the share row
 * through DZZPR_WH_SHARE_EX_SELECT, then lists the blobs under that row's CD_PREFIX in the Azure
 * container named by ID_OWNER and renders them as links in litFiles. A per-browser key kept in the
 * "webhard" cookie is stamped as "user" metadata on uploaded blobs. When CD_ACCESS is "A", the
 * listing shows only blobs whose key matches, and upload and delete are allowed; delete also
 * requires a matching key. Page_Load lists files on every request, and the click handlers repeat
 * the share lookup, change storage, then call SelectFiles again so the list shows the change.
 */
using GST.Library;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Service
{
    public partial class Webhard : System.Web.UI.Page
    {
        /// <summary>
        /// Read once when the type is first used; if either setting is missing, ToString on null
        /// throws and the type fails to initialize.
        /// </summary>
        private static string storage_name = ConfigurationManager.AppSettings["STORAGE_NAME"].ToString();
        private static string storage_key = ConfigurationManager.AppSettings["STORAGE_KEY"].ToString();
        /// <summary>
        /// Filled with account name at {0} and key at {1} by
        /// CreateStorageAccountFromConnectionString.
        /// </summary>
        private static string storage_conn = "DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1}";
        /// <summary>
        /// Browser key for the current request; it stays empty until GetCookie runs, so every path
        /// that compares or writes it calls GetCookie first.
        /// </summary>
        private string skey = "";

        /// <summary>
        /// The catch blocks rethrow unchanged, so a parse failure reaches the caller: upload and
        /// delete turn it into an alert, while SelectFiles lets it escape from Page_Load.
        /// </summary>
        private static CloudStorageAccount CreateStorageAccountFromConnectionString(string name, string key)
        {
            string storageConnectionString = string.Format(storage_conn, name, key);

            CloudStorageAccount storageAccount;
            try
            {
                storageAccount = CloudStorageAccount.Parse(storageConnectionString);
            }
            catch (FormatException)
            {
                throw;
            }
            catch (ArgumentException)
            {
                throw;
            }

            return storageAccount;
        }

        /// <summary>
        /// Sets skey at once so this request already uses the new key, although the browser only
        /// sends the cookie back on later requests; it expires three days from now.
        /// </summary>
        private void MakeCookie()
        {
            skey = Guid.NewGuid().ToString();
            HttpCookie cookie = new HttpCookie("webhard");
            cookie.Expires = DateTime.Now.AddDays(3);
            cookie["skey"] = skey;
            Response.Cookies.Add(cookie);
        }

        /// <summary>
        /// Leaves skey non-empty, reusing the cookie value when present and issuing a new key when
        /// the cookie or its "skey" value is missing or empty.
        /// </summary>
        private void GetCookie()
        {
            if (Request.Cookies["webhard"] != null)
            {
                skey = Request.Cookies["webhard"]["skey"];
                if (string.IsNullOrEmpty(skey))
                {
                    MakeCookie();
                }
            }
            else
            {
                MakeCookie();
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Makes the page emit the __doPostBack helper so client script can post back; the
            // returned string is not used.
            Page.ClientScript.GetPostBackEventReference(this, string.Empty);
            // Runs before click handlers on a postback, which is why upload and delete call
            // SelectFiles again after changing storage.
            SelectFiles();
        }

        private void SelectFiles()
        {
            // Stays empty when there is no route guid or no share row, so litFiles is cleared in
            // those cases.
            string sReturn = "";
            if (this.Page.RouteData.Values["guid"] != null)
            {
                string guid = this.Page.RouteData.Values["guid"].ToString();
                GetCookie();

                PelsaRa serviceDZ = new PelsaRa();
                DataSet ds = new DataSet();

                clsParamBuilder paramBuilder = new clsParamBuilder();
                paramBuilder.Add("@NO_GUID", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, guid);

                serviceDZ.SelectData(ref ds, "", "DZZPR_WH_SHARE_EX_SELECT", paramBuilder.Render());

                // Only the first row is used; zero rows render nothing.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    DataRow row = ds.Tables[0].Rows[0];
                    string ID_OWNER = Convert.ToString(row["ID_OWNER"]);
                    string CD_PREFIX = Convert.ToString(row["CD_PREFIX"]);
                    string NM_SHARE = Convert.ToString(row["NM_SHARE"]);
                    string CD_ACCESS = Convert.ToString(row["CD_ACCESS"]);

                    // Any other access code leaves pnlUpload as the markup sets it.
                    if (CD_ACCESS == "A")
                    {
                        pnlUpload.Visible = true;
                    }

                    var storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                    CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();
                    CloudBlobContainer container = blobClient.GetContainerReference(ID_OWNER);

                    // Non-flat listing returns only the level directly under the prefix; only
                    // CloudBlockBlob items are rendered below.
                    var blobs = container.ListBlobs(CD_PREFIX, false);
                    var dirs = blobs.Where(b => b is CloudBlobDirectory).ToList();
                    var files = blobs.Where(b => b is CloudBlockBlob).ToList();
                    foreach (CloudBlockBlob blob in files)
                    {
                        bool bView = true;
                        if (CD_ACCESS == "A")
                        {
                            // Listing does not bring metadata here, so each blob costs an extra
                            // request to read its "user" entry.
                            blob.FetchAttributes();

                            // A blob with no "user" entry, or with another browser's key, is
                            // hidden; outside mode "A" every block blob is shown.
                            if (blob.Metadata.ContainsKey("user"))
                            {
                                if (blob.Metadata["user"] != skey)
                                {
                                    bView = false;
                                }
                            }
                            else
                            {
                                bView = false;
                            }
                        }

                        if (bView)
                        {
                            string name = blob.Name;
                            // Keeps the text after the last "/", e.g. "a/b/report.pdf" becomes
                            // "report.pdf"; with no slash LastIndexOf gives -1 and the whole name
                            // is kept.
                            name = name.Substring(name.LastIndexOf("/") + 1);
                            // The link targets /Service/Webhard/{guid}/{name}, with the name
                            // URL-path-encoded then attribute-encoded, and the link text
                            // HTML-encoded.
                            sReturn += "<a href='/Service/Webhard/" + guid + "/" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlPathEncode(name)) + "'>" + HttpUtility.HtmlEncode(name) + "</a>";
                            if (CD_ACCESS == "A")
                            {
                                // JavaScript string encoding then attribute encoding keeps the
                                // name intact inside the double-quoted argument of the
                                // single-quoted onclick.
                                sReturn += "&nbsp;<a href='#' onclick='fnDelete(\"" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(name)) + "\")'>삭제</a>";
                            }
                            sReturn += "<br />";
                        }
                    }
                }
            }
            litFiles.Text = sReturn;
        }

        protected void btnUpload_Click(object sender, EventArgs e)
        {
            // Only the first posted file is used.
            if (Request.Files.Count > 0)
            {
                if (this.Page.RouteData.Values["guid"] != null)
                {
                    string guid = this.Page.RouteData.Values["guid"].ToString();
                    GetCookie();

                    try
                    {
                        PelsaRa serviceDZ = new PelsaRa();
                        DataSet ds = new DataSet();

                        clsParamBuilder paramBuilder = new clsParamBuilder();
                        paramBuilder.Add("@NO_GUID", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, guid);

                        serviceDZ.SelectData(ref ds, "", "DZZPR_WH_SHARE_EX_SELECT", paramBuilder.Render());

                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            DataRow row = ds.Tables[0].Rows[0];
                            string ID_OWNER = Convert.ToString(row["ID_OWNER"]);
                            string CD_PREFIX = Convert.ToString(row["CD_PREFIX"]);
                            string NM_SHARE = Convert.ToString(row["NM_SHARE"]);
                            string CD_ACCESS = Convert.ToString(row["CD_ACCESS"]);
                            string file_path = Request.Files[0].FileName;
                            // Drops any client path, e.g. "C:\docs\a.txt" becomes "a.txt"; a bare
                            // name gives -1 and is kept whole.
                            file_path = file_path.Substring(file_path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);

                            // This and the other throws land in the catch below and are shown as
                            // an alert.
                            if (CD_ACCESS != "A")
                            {
                                throw new Exception("업로드 권한이 없습니다.");
                            }

                            var storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                            CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();
                            CloudBlobContainer container = blobClient.GetContainerReference(ID_OWNER);
                            container.CreateIfNotExists();

                            // The blob name is the share prefix joined directly to the file name,
                            // which SelectFiles later strips back to the part after the last "/".
                            CloudBlockBlob blob = container.GetBlockBlobReference(CD_PREFIX + file_path);
                            // An existing name is refused rather than overwritten.
                            if (blob.Exists())
                            {
                                throw new Exception("이미 존재하는 파일입니다. 삭제 및 이름변경 후 진행하십시오.");
                            }

                            // Metadata is written in a second call after the upload; if that call
                            // fails, the blob has no "user" entry and is hidden from mode "A"
                            // listings and refused by delete.
                            blob.UploadFromStream(Request.Files[0].InputStream);
                            blob.Metadata["user"] = skey;
                            blob.SetMetadata();

                            SelectFiles();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Every failure, including the access and duplicate checks, reaches the
                        // browser as an alert holding the exception message.
                        Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "alert", "alert('" + ex.Message + "');", true);
                    }
                }
            }
        }

        protected void btnDelete_Click(object sender, EventArgs e)
        {
            if (this.Page.RouteData.Values["guid"] != null)
            {
                string guid = this.Page.RouteData.Values["guid"].ToString();
                GetCookie();

                try
                {
                    PelsaRa serviceDZ = new PelsaRa();
                    DataSet ds = new DataSet();

                    clsParamBuilder paramBuilder = new clsParamBuilder();
                    paramBuilder.Add("@NO_GUID", ParameterDirection.Input, 0, 0, 0, SqlDbType.VarChar, guid);

                    serviceDZ.SelectData(ref ds, "", "DZZPR_WH_SHARE_EX_SELECT", paramBuilder.Render());

                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        DataRow row = ds.Tables[0].Rows[0];
                        string ID_OWNER = Convert.ToString(row["ID_OWNER"]);
                        string CD_PREFIX = Convert.ToString(row["CD_PREFIX"]);
                        string NM_SHARE = Convert.ToString(row["NM_SHARE"]);
                        string CD_ACCESS = Convert.ToString(row["CD_ACCESS"]);
                        // Bare file name posted back through the hidden field; it is joined to the
                        // prefix the same way as in upload.
                        string file_path = hdnFileName.Value;

                        if (CD_ACCESS != "A")
                        {
                            throw new Exception("삭제 권한이 없습니다.");
                        }

                        var storageAccount = CreateStorageAccountFromConnectionString(storage_name, storage_key);
                        CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();
                        CloudBlobContainer container = blobClient.GetContainerReference(ID_OWNER);
                        // If the container did not exist, it is created empty, so the existence
                        // check below fails with the missing-file alert.
                        container.CreateIfNotExists();

                        CloudBlockBlob blob = container.GetBlockBlobReference(CD_PREFIX + file_path);
                        if (!blob.Exists())
                        {
                            throw new Exception("파일이 존재하지 않습니다.");
                        }
                        // Only a browser whose cookie key equals the blob's stored "user" value
                        // may delete it.
                        if (!blob.Metadata.ContainsKey("user") || blob.Metadata["user"] != skey)
                        {
                            throw new Exception("삭제 권한이 없습니다.");
                        }

                        blob.Delete();

                        SelectFiles();
                    }
                }
                catch (Exception ex)
                {
                    Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "alert", "alert('" + ex.Message + "');", true);
                }
            }
        }
    }
}
