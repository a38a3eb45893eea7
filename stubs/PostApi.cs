// Stand-in for the Korea Post open API (postal code search, target=postNew).
// Answers GET ...?regkey=..&target=postNew&query=<EUC-KR bytes as %XX>&countPerPage=N&currentPage=P
// with <post><pageinfo/><itemlist><item><postcd/><address/><addrjibun/></item>..</itemlist></post>,
// searching the address data file (postcd TAB address TAB addrjibun, one address a line) for the keyword.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace Stubs
{
    public class PostApi
    {
        private readonly int port;
        private readonly string[][] addresses;

        public PostApi(int port, string dataFile)
        {
            this.port = port;
            addresses = File.ReadAllLines(dataFile, Encoding.UTF8).Where(l => l.Trim() != "").Select(l => l.Split('\t')).ToArray();
        }

        public void Run()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Post API stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    byte[] body = Encoding.UTF8.GetBytes(Answer(ctx.Request.Url.Query));
                    ctx.Response.ContentType = "text/xml; charset=UTF-8";
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                }
                catch (Exception ex)
                {
                    ctx.Response.StatusCode = 400;
                    Console.Error.WriteLine(ex.Message);
                }
                ctx.Response.Close();
            }
        }

        private string Answer(string query)
        {
            var args = HttpUtility.ParseQueryString(query, Encoding.GetEncoding(51949));
            string keyword = args["query"] ?? "";
            int perPage = int.Parse(args["countPerPage"] ?? "10");
            int page = int.Parse(args["currentPage"] ?? "1");

            var found = addresses.Where(a => keyword != "" && (a[1].Contains(keyword) || a[2].Contains(keyword))).ToList();
            XElement post = new XElement("post",
                new XElement("pageinfo",
                    new XElement("totalCount", found.Count),
                    new XElement("totalPage", (found.Count + perPage - 1) / perPage),
                    new XElement("countPerPage", perPage),
                    new XElement("currentPage", page)),
                new XElement("itemlist", found.Skip((page - 1) * perPage).Take(perPage).Select(a =>
                    new XElement("item",
                        new XElement("postcd", a[0]),
                        new XElement("address", a[1]),
                        new XElement("addrjibun", a[2])))));
            return new XDeclaration("1.0", "UTF-8", null) + post.ToString(SaveOptions.DisableFormatting);
        }
    }
}
