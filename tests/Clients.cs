/*
 * Connects the tests to the running program. Each factory method returns a new WCF channel or HTTP
 * client aimed at Host under its own path. Params builds parameter XML for the service calls, and
 * Hidden reads hidden fields out of WebForms pages.
 */
using System;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Text.RegularExpressions;
using GST.Business;
using GST.Library;

// Mono 의 설정 읽기는 여러 스레드에서 동시에 부르면 실패하므로 차례로 돌린다
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Service.Tests
{
    // 실행 중인 프로그램 (run.sh start) 에 붙는 클라이언트
    public static class Clients
    {
        public const string Host = "http://localhost";

        public static IService PelsaRa()
        {
            // WSHttpBinding without security. The receive limit is raised from the default 65536
            // bytes to int.MaxValue so that large DataSet results fit.
            WSHttpBinding binding = new WSHttpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue };
            return new ChannelFactory<IService>(binding, new EndpointAddress(Host + "/PelsaRa1")).CreateChannel();
        }

        public static IFileTransferService FileTranfer()
        {
            // Streamed transfer lets RemoteFileInfo carry its FileByteStream as a stream, and the
            // tests move files larger than the default message limit.
            BasicHttpBinding binding = new BasicHttpBinding { TransferMode = TransferMode.Streamed, MaxReceivedMessageSize = int.MaxValue };
            return new ChannelFactory<IFileTransferService>(binding, new EndpointAddress(Host + "/FileTranfer")).CreateChannel();
        }

        public static ILaborService Labor()
        {
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
            // Photos travel as byte arrays and base64 strings, so the reader quotas for array and
            // string length are raised as well as the message size.
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            return new ChannelFactory<ILaborService>(binding, new EndpointAddress(Host + "/LaborService")).CreateChannel();
        }

        public static string Params(params string[] nameValues)
        {
            clsParamBuilder build = new clsParamBuilder();
            for (int i = 0; i < nameValues.Length; i += 2)
                build.Add(nameValues[i], System.Data.ParameterDirection.Input, 0, 0, 0, System.Data.SqlDbType.VarChar, nameValues[i + 1]);
            return build.Render();
        }

        public static HttpClient Browser()
        {
            // Cookies are kept so that a GET and the POST after it share one session. Redirects
            // are not followed, so a test can read the 302 and its Location header.
            HttpClient browser = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });
            browser.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
            return browser;
        }

        // WebForms 의 숨은 필드 (__VIEWSTATE 등)
        public static string Hidden(string html, string name)
        {
            // The regex needs the attributes in the order name, id, value. When nothing matches,
            // Groups[1].Value is empty and the result is an empty string.
            return WebUtility.HtmlDecode(Regex.Match(html, "name=\"" + name + "\" id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value);
        }
    }
}
