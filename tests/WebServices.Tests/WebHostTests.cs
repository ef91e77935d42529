using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace WebServices.Tests
{
    /// <summary>The Hierarchical Storage Service as README starts it: webhost/webhost.sh (nginx -> fastcgi-mono-server4) on
    /// 010's folder, with a discovery service on 127.0.0.1:47821 (its Web.config's DiscoveryServiceUrl).</summary>
    public sealed class HierarchicalStorageHost : IDisposable
    {
        private readonly HttpListener _discovery = new HttpListener();
        private readonly string _root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(HierarchicalStorageHost).Assembly.Location), "../../../.."));
        private readonly int _port = HierarchicalStorageTests.FreePort();

        public HierarchicalStorageHost()
        {
            _discovery.Prefixes.Add("http://127.0.0.1:47821/");
            _discovery.Start();
            Task.Run(async () =>
            {
                while (_discovery.IsListening)
                {
                    var context = await _discovery.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes("{\"value\":[]}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            Assert.Equal(0, WebHost("start 010_BrabefenCloudHierarchicalStorage " + _port));
            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}/"), Timeout = TimeSpan.FromSeconds(20) };
        }

        public HttpClient Client { get; }

        private int WebHost(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("bash", "webhost/webhost.sh " + arguments) { WorkingDirectory = _root, UseShellExecute = false }))
            {
                process.WaitForExit(60000);
                return process.ExitCode;
            }
        }

        public void Dispose()
        {
            WebHost("stop " + _port);
            _discovery.Close();
        }
    }

    public class WebHostTests : IClassFixture<HierarchicalStorageHost>
    {
        private readonly HttpClient _client;

        public WebHostTests(HierarchicalStorageHost host)
        {
            _client = host.Client;
        }

        [Fact]
        public async Task UnknownRoute_IsAnsweredByUnrecognizedRouteController()
        {
            var response = await _client.GetAsync("api/v1.0/NoSuchThing");

            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Contains("No resource found at GET /api/v1.0/NoSuchThing.", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Upload_RefusesNonMultipartContentAndFolderOutsideTheStorage()
        {
            var plain = await _client.PostAsync("api/v1.0/HierarchicalStorage", new StringContent("{}", Encoding.UTF8, "application/json"));
            var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2, 3 }), "File", "a.bin" }, { new StringContent("../up"), "DefaultFolderName" } };
            var escaping = await _client.PostAsync("api/v1.0/HierarchicalStorage", form);

            Assert.Equal(HttpStatusCode.BadRequest, plain.StatusCode);
            Assert.Contains("Mime is not multipart content.", await plain.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.BadRequest, escaping.StatusCode);
            Assert.Contains("DefaultFolderName must be a relative folder name.", await escaping.Content.ReadAsStringAsync());
        }
    }
}
