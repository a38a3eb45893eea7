/*
 * Runs an address search against the external service named by the EPOST_URL app setting on every
 * page load. It writes the raw response, or the exception message, straight into the page. Before
 * the keyword goes into the URL, euckr percent-encodes it byte by byte. TablePost builds an empty
 * address table whose columns depend on the search mode. StreamToString reads a stream to text,
 * and CreateStorageAccountFromConnectionString parses a storage account from the formatted
 * connection template.
 */
using DINS.Library;
using GST.Library;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

namespace Service
{
    public partial class test : System.Web.UI.Page
    {
        static string storage_name = "<storage-account>";
        static string storage_key = "<storage-key>";
        /// <summary>
        /// Composite format: {0} takes the account name and {1} the key in
        /// CreateStorageAccountFromConnectionString.
        /// </summary>
        static string storage_conn = "DefaultEndpointsProtocol=http;AccountName={0};AccountKey={1}";
        static string ContainerName = "fileroot";

        protected void Page_Load(object sender, EventArgs e)
        {
            SelectPost();
        }

        /// <summary>
        /// Mode 2 yields ZIPCODE, ADDRESS, CUR_PAGE, DS_SEARCH1 and DS_SEARCH2; any other mode
        /// yields ZIPCODE, ADDRESS, ADDRESS2 and CUR_PAGE. The table is returned without rows.
        /// </summary>
        private DataTable TablePost(string tableName, int mode)
        {
            DataTable dt = new DataTable(tableName);
            if (mode == 2) //신주소
            {
                dt.Columns.Add("ZIPCODE", typeof(string));
                dt.Columns.Add("ADDRESS", typeof(string));
                dt.Columns.Add("CUR_PAGE", typeof(string));
                dt.Columns.Add("DS_SEARCH1", typeof(string));
                dt.Columns.Add("DS_SEARCH2", typeof(string));
            }
            else //구주소
            {
                dt.Columns.Add("ZIPCODE", typeof(string));
                dt.Columns.Add("ADDRESS", typeof(string));
                dt.Columns.Add("ADDRESS2", typeof(string));
                dt.Columns.Add("CUR_PAGE", typeof(string));
            }
            return dt;
        }


        public string euckr(string str)
        {
            // Encodes str with code page 51949 and writes each resulting byte as % followed by its
            // uppercase hex value, so the keyword can sit in a query string. GetEncoding throws if
            // that code page is unavailable.
            Encoding ksc5601 = Encoding.GetEncoding(51949);
            byte[] unicodeBytes = ksc5601.GetBytes(str);
            string rt = "";
            foreach (byte b in unicodeBytes)
            {
                rt += "%";
                rt += string.Format("{0:X}", b);
            }

            return rt;
        }
       
        private void SelectPost()
        {


            // searchMap and curr_page are fixed at 1; keyword starts empty, so the fallback below
            // is always used.
            int searchMap = 1;                                                                              //신주소 2, 구주소 1
            int curr_page = 1;                                                                         //현재 페이지
            string keyword = "";


            if (keyword.Trim() == "")
            {
                keyword = "반포대로";
            }


            String strResult = "";
            XmlDocument xmlDoc = null;
            XmlNode Root = null;
            DataTable dt_Post;

            System.Net.WebClient body = new System.Net.WebClient();
            body.Encoding = Encoding.UTF8;

            xmlDoc = new XmlDocument();

            dt_Post = TablePost("POST", searchMap);

            if (!string.IsNullOrEmpty(keyword))
            {
                try
                {
                    try
                    {
                        // The query parameters are appended starting with &, so the setting is
                        // expected to end inside a query string; 50 results per page are
                        // requested.
                        strResult = body.DownloadString(System.Configuration.ConfigurationManager.AppSettings["EPOST_URL"] + "&target=postNew&query=" + euckr(keyword) + "&countPerPage=50&currentPage=" + curr_page + "");

                        Response.Write(strResult);
                    }
                    catch (Exception ex)
                    {
                        // A download failure is shown in the page as its message instead of
                        // propagating.
                        Response.Write(ex.Message);
                    }
                }
                finally
                {
                    xmlDoc = null;
                    Root = null;
                    // Disposes the WebClient even when the download throws.
                    body.Dispose();
                }
            }
        }

        public static string StreamToString(Stream stream, Encoding encoding)
        {
            // Rewinds to the start before reading, so the stream must be seekable; disposing the
            // reader also closes the stream.
            stream.Position = 0;
            using (StreamReader reader = new StreamReader(stream, encoding))
            {
                return reader.ReadToEnd();
            }
        }

        private static CloudStorageAccount CreateStorageAccountFromConnectionString(string name, string key)
        {
            // Fills storage_conn with name and key and parses the result; format or argument
            // errors from Parse are rethrown unchanged.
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

    }
}
