// Plain stand-in for a SharePoint server's web services and FrontPage RPC (see SharePointServer).
using System;
using System.Xml.Linq;

namespace SharePointServices
{
    static class Program
    {
        /// <summary>SharePointServices.exe [prefix] [site.xml]; default http://127.0.0.1:8081/ and site.xml beside the exe.</summary>
        static int Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8081/";
            string data = args.Length > 1 ? args[1] : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml");
            if (!new Uri(prefix).IsLoopback)
            {
                Console.Error.WriteLine("The stand-in listens on 127.0.0.1 only.");
                return 1;
            }
            using (var server = new SharePointServer(prefix, XDocument.Load(data)))
            {
                server.Start();
                Console.WriteLine("SharePoint stand-in listening on " + prefix + " (Ctrl+C stops)");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }
    }
}
