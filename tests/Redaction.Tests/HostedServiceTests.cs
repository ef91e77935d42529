using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Redaction.Tests
{
    /// <summary>
    /// The Redaction service as README starts it (webhost.sh: nginx -> fastcgi-mono-server4, its Web.config pointed at a
    /// fake service catalogue), whose catalogue names one fake peer for the results and hierarchical-storage services.
    /// </summary>
    public class HostedServiceTests
    {
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        internal static int FreePort(int from, int to)
        {
            var random = new Random();
            while (true)
            {
                var port = random.Next(from, to);
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException) { }
            }
        }

        private static HttpListener Peers(int port, byte[] file)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var url = $"http://127.0.0.1:{port}";
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    var path = context.Request.Url.AbsolutePath;
                    var body = path.EndsWith("/ServiceCatalog")
                        ? Encoding.UTF8.GetBytes("{\"value\":[" + string.Join(",", new[] { "HierarchicalStorageService", "ContentAnalysisResultsService", "IdentityService" }
                            .Select(n => $"{{\"Name\":\"{n}\",\"Url\":\"{url}\",\"IsActive\":true}}")) + "]}")
                        : path.Contains("/Retention(") ? Encoding.UTF8.GetBytes("{\"FileId\":7,\"StorageId\":\"6f9619ff-8b86-d011-b42d-00cf4fc964ff\",\"FileType\":\"docx\"}")
                        : path.Contains("/HierarchicalStorage(") ? file : null;
                    context.Response.StatusCode = body == null ? 404 : 200;
                    context.Response.OutputStream.Write(body ?? new byte[0], 0, body?.Length ?? 0);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        internal static int Webhost(params string[] args)
        {
            using (var process = Process.Start(new ProcessStartInfo("bash", $"\"{Root}/webhost/webhost.sh\" " + string.Join(" ", args)) { UseShellExecute = false }))
            {
                process.WaitForExit(120000);
                return process.ExitCode;
            }
        }

        [Fact]
        public void PostedRedaction_ThroughTheHostedService_ReturnsTheFileMasked()
        {
            var peerPort = FreePort(20000, 30000);
            var sitePort = FreePort(30000, 40000);
            var site = Path.Combine(Path.GetTempPath(), "redaction-site-" + sitePort);
            Directory.CreateDirectory(site);
            File.WriteAllText(Path.Combine(site, "Web.config"), File.ReadAllText(Path.Combine(Root, "041_BrabefenCloudRedactionService/Web.config"))
                .Replace("http://127.0.0.1:47821/", $"http://127.0.0.1:{peerPort}/"));
            Process.Start("ln", $"-sfn \"{Root}/041_BrabefenCloudRedactionService/bin\" \"{site}/bin\"").WaitForExit();
            using (var peers = Peers(peerPort, Documents.Make("docx", "Top SECRET plan")))
            {
                try
                {
                    Assert.Equal(0, Webhost("start", site, sitePort.ToString()));
                    using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                    {
                        var response = client.PostAsync($"http://127.0.0.1:{sitePort}/api/v1.0/Redaction",
                            new StringContent("{\"FileId\":7,\"Wishlist\":[\"secret\"],\"Character\":\"#\"}", Encoding.UTF8, "application/json")).Result;

                        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                        Assert.Contains("Top ##### plan", Documents.Read("docx", response.Content.ReadAsByteArrayAsync().Result));
                    }
                }
                finally
                {
                    Webhost("stop", sitePort.ToString());
                    Process.Start("rm", $"-rf \"{site}\"").WaitForExit();
                }
            }
        }
    }
}
