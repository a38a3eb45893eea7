// Starts one of the local stand-ins:
//   tds  <port> <PostgreSQL connection string>   SQL Server stand-in (see TdsServer.cs)
//   post <port> <address data file>              Korea Post open API stand-in (see PostApi.cs)
using System;
using System.Text;

namespace Stubs
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            int port = int.Parse(args[1]);
            if (args[0] == "tds")
                new TdsServer(port, args[2]).Run();
            else if (args[0] == "post")
                new PostApi(port, args[2]).Run();
            else
                Console.Error.WriteLine("usage: Stubs tds|post <port> <arg>");
        }
    }
}
