using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web.Services.Protocols;
using Brabefen.SharePoint.Adapters.QUARALIA.MLSPExtensionsWebServiceRef;
using Xunit;

namespace Desktop.Tests
{
    // The extensions web-service proxy against a stand-in SOAP endpoint on 127.0.0.1.
    public class SoapProxyTests
    {
        static string Serve(Func<string, string> answer, Action<MLSPExtensionsWebService> call)
        {
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/ws/");
            listener.Start();
            string request = null;
            var server = Task.Run(() =>
            {
                var ctx = listener.GetContext();
                request = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                var body = answer(request);
                ctx.Response.StatusCode = body.Contains("soap:Fault") ? 500 : 200;
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            });
            try
            {
                call(new MLSPExtensionsWebService { Url = "http://127.0.0.1:" + port + "/ws/MLSPExtensions.asmx", Timeout = 10000 });
                server.Wait(10000);
            }
            finally { listener.Close(); }
            return request;
        }

        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return p;
        }

        const string Env = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>{0}</soap:Body></soap:Envelope>";

        [Fact]
        public void AddSiteCollectionSendsArgumentsAndReturnsResult()
        {
            string result = null;
            var request = Serve(_ => string.Format(Env, "<AddSiteCollectionResponse xmlns=\"http://www.brabefen.net/\"><AddSiteCollectionResult>&lt;Site Url=\"/sites/a\"/&gt;</AddSiteCollectionResult></AddSiteCollectionResponse>"),
                ws => result = ws.AddSiteCollection("http://127.0.0.1/", "<Site Url=\"/sites/a\"/>", new AddSiteCollectionOptions()));
            Assert.Contains("<AddSiteCollection xmlns=\"http://www.brabefen.net/\">", request);
            Assert.Contains("<sWebApp>http://127.0.0.1/</sWebApp>", request);
            Assert.Contains("&lt;Site Url=\"/sites/a\"/&gt;", request);
            Assert.Equal("<Site Url=\"/sites/a\"/>", result);
        }

        [Fact]
        public void FaultSurfacesAsSoapException()
        {
            var ex = Record.Exception(() => Serve(_ => string.Format(Env, "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>Site exists</faultstring></soap:Fault>"),
                ws => ws.DeleteSiteCollection("/sites/a", "http://127.0.0.1/")));
            Assert.IsAssignableFrom<SoapException>(ex);
            Assert.Contains("Site exists", ex.Message);
        }
    }
}
