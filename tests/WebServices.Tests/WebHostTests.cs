using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.HierarchicalStorage.Client;
using Brabefen.Cloud.HierarchicalStorage.Client.Contracts;
using ContentAnalysisWeb.Tests;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebServices.Tests
{
    /// <summary>The Hierarchical Storage Service as README starts it: webhost/webhost.sh (nginx -> fastcgi-mono-server4) on
    /// 010's site (its bin/ and Web.config, with the ConnectionString's port changed), a discovery service on
    /// 127.0.0.1:47821 (its Web.config's DiscoveryServiceUrl) and the SQL Server stand-in on a free port with 049's schema.</summary>
    public sealed class HierarchicalStorageHost : IDisposable
    {
        private readonly HttpListener _discovery = new HttpListener();
        private readonly int _port = HierarchicalStorageTests.FreePort();
        private readonly string _site = Path.Combine(Path.GetTempPath(), "WebServices.Tests", "site-" + Guid.NewGuid().ToString("N"));
        private readonly Process _sqlServer;

        public HierarchicalStorageHost()
        {
            var sqlPort = HierarchicalStorageTests.FreePort();
            Directory.CreateDirectory(Path.Combine(_site, "bin"));
            _sqlServer = Process.Start(new ProcessStartInfo("mono", $"stubs/SqlServer/bin/Release/SqlServerStandIn.exe {sqlPort} \"{_site}.db\" 049_BrabefenCloudHierarchicalStorage/Schema/HierarchicalStorage.sql")
                { WorkingDirectory = WebHost.Root, UseShellExecute = false, RedirectStandardOutput = true });
            Assert.StartsWith("SQL Server stand-in on", _sqlServer.StandardOutput.ReadLine());
            var site = Path.Combine(WebHost.Root, "010_BrabefenCloudHierarchicalStorage");
            foreach (var file in Directory.GetFiles(Path.Combine(site, "bin")))
                File.Copy(file, Path.Combine(_site, "bin", Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(_site, "Web.config"), Regex.Replace(File.ReadAllText(Path.Combine(site, "Web.config")), @"Server=127\.0\.0\.1,\d+", "Server=127.0.0.1," + sqlPort));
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
            Assert.Equal(0, WebHost.Run($"start \"{_site}\" {_port}"));
            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_port}/"), Timeout = TimeSpan.FromSeconds(20) };
        }

        public HttpClient Client { get; }

        public void Dispose()
        {
            WebHost.Run("stop " + _port);
            _discovery.Close();
            _sqlServer.Kill();
            _sqlServer.WaitForExit();
            Directory.Delete(_site, true);
            File.Delete(_site + ".db");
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
        public async Task Upload_StoresFileAndRecord_DownloadStreamsTheSameBytes()
        {
            var id = Guid.NewGuid();
            var jobId = Guid.NewGuid();
            var content = Enumerable.Range(0, 100000).Select(i => (byte)(i * 31 % 251)).ToArray();
            var form = new MultipartFormDataContent { { new ByteArrayContent(content), "File", "a.bin" }, { new StringContent("Jobs"), "DefaultFolderName" },
                { new StringContent(id.ToString()), "StorageId" }, { new StringContent(jobId.ToString()), "JobId" }, { new StringContent("2030-01-02T03:04:05Z"), "Retention" } };

            var saved = await _client.PostAsync("api/v1.0/HierarchicalStorage", form);
            var record = JObject.Parse(await saved.Content.ReadAsStringAsync());
            var read = await _client.GetAsync($"api/v1.0/HierarchicalStorage({id})");

            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            Assert.Equal(id, (Guid)record["Id"]);
            Assert.Equal(jobId, (Guid)record["JobId"]);
            Assert.Equal(content.Length, (long)record["FileSize"]);
            Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc), ((DateTime)record["Retention"]).ToUniversalTime());
            Assert.Equal($"Jobs/{DateTime.UtcNow.Year}/{DateTime.UtcNow.Month}/{DateTime.UtcNow.Day}/{id}", (string)record["LocationId"]);
            Assert.Equal(HttpStatusCode.OK, read.StatusCode);
            Assert.Equal(content, await read.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task Upload_WithoutDefaultFolderName_IsStoredUnderTheDateFolders()
        {
            var id = Guid.NewGuid();
            var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2, 3 }), "File", "a.bin" }, { new StringContent(id.ToString()), "StorageId" } };

            var saved = await _client.PostAsync("api/v1.0/HierarchicalStorage", form);

            Assert.True(saved.StatusCode == HttpStatusCode.OK, await saved.Content.ReadAsStringAsync());
            Assert.Equal($"{DateTime.UtcNow.Year}/{DateTime.UtcNow.Month}/{DateTime.UtcNow.Day}/{id}", (string)JObject.Parse(await saved.Content.ReadAsStringAsync())["LocationId"]);
        }

        [Fact]
        public async Task Client_SavesFileAndGetsItBack()
        {
            var client = new HierarchicalStorageServiceClient(new HierarchicalStorageServiceClientOptions(_client.BaseAddress, new HierarchicalStorageTests.StaticToken()) { DefaultFolderName = "Jobs" });
            var content = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            var id = Guid.NewGuid();

            var saved = await client.SaveFileAsync(new SavedFile("a.bin", new MemoryStream(content)) { StorageId = id }, CancellationToken.None);
            var read = new MemoryStream();
            (await client.GetFileAsync(id, CancellationToken.None)).CopyTo(read);

            Assert.Equal(id, saved.Id);
            Assert.Equal(content.Length, saved.FileSize);
            Assert.Equal(content, read.ToArray());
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
