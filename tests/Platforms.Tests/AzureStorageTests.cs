using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.AzureStorage;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Platform.Kernel;
using Xunit;

namespace Platforms.Tests
{
    /// <summary>Azurite on the 127.0.0.1 port of App.config's AzureBlobEndpointFormat.</summary>
    public sealed class AzuriteFixture : Cloud.Tests.AzuriteFixture
    {
        static readonly string Endpoint = string.Format(ConfigurationManager.AppSettings["AzureBlobEndpointFormat"], "devstoreaccount1");
        public readonly string ResourceUri = Endpoint;
        public AzuriteFixture() : base(new Uri(Endpoint).Port) { }
    }

    [Collection("platforms")]
    public class AzureStorageTests : IClassFixture<AzuriteFixture>
    {
        // Azurite's well-known development account key
        private const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        private readonly PlatformFixture _fx;
        private readonly AzuriteFixture _azurite;
        public AzureStorageTests(PlatformFixture fx, AzuriteFixture azurite) { _fx = fx; _azurite = azurite; }

        private async Task<IPlatformSession> OpenAsync(AzureStoragePlatform platform)
        {
            var cn = new CloudConnection { Platform = PlatformType.AzureStorage, ResourceUri = _azurite.ResourceUri, AccessToken = Key };
            return await platform.CreateSessionAsync(await platform.ClaimAccessToken(null, null, null, cn));
        }

        [Fact]
        public async Task AzureStorage_ContainersBlobsPagingChunkedUploadDownloadAndDelete()
        {
            var platform = (AzureStoragePlatform)_fx.GetPlatform(PlatformType.AzureStorage);
            var session = await OpenAsync(platform);

            var folder = await session.CreateResourceAsync(new CloudFolder { Name = "Reports" }, new CloudFolder());
            Assert.Equal("reports", folder.Id);
            await session.CreateResourceAsync(new CloudFolder { Name = "archive" }, new CloudFolder());
            var containers = await session.EnumerateResourceWithContinuationAsync(null, 1);
            var archive = containers.Resources.Single();
            Assert.Equal("archive", archive.Id);
            Assert.Equal(new[] { "reports" }, (await session.EnumerateResourceWithContinuationAsync(null, 1, containers.ContinuationToken)).Resources.Select(l => l.Id));

            foreach (var name in new[] { "a.txt", "b.txt", "c.txt" })
                await session.UploadResourceContentAsync(new CloudFile { Name = name, ParentId = folder.Id }, new MemoryStream(Encoding.UTF8.GetBytes("text of " + name)), null, null);
            var page = await session.EnumerateResourceWithContinuationAsync(folder, 2);
            Assert.Equal(new[] { "reports/a.txt", "reports/b.txt" }, page.Resources.Select(l => l.Id));
            var rest = await session.EnumerateResourceWithContinuationAsync(folder, 2, page.ContinuationToken);
            Assert.Equal(new[] { "reports/c.txt" }, rest.Resources.Select(l => l.Id));
            Assert.True(string.IsNullOrEmpty(rest.ContinuationToken));

            var a = (CloudFile)await session.RequestResourceAsync("reports/a.txt", PlatformResourceType.SimpleFile);
            var back = new MemoryStream();
            await session.DownloadResourceContentAsync(a, back, null, null);
            Assert.Equal("text of a.txt", Encoding.UTF8.GetString(back.ToArray()));

            // uploading to a file that has an id takes a snapshot: a version of the file
            await session.UploadResourceContentAsync(a, new MemoryStream(new byte[1]), null, null);
            var version = (CloudFileVersion)Assert.Single(await session.EnumerateResourceAsync(new CloudFileVersion { ParentId = a.Id }));
            Assert.StartsWith("reports/a.txt?snapshot=", version.Id);
            Assert.True(await session.DeleteResourceAsync(version));
            Assert.Empty(await session.EnumerateResourceAsync(new CloudFileVersion { ParentId = a.Id }));

            // over 4 MB: put as blocks and committed as a block list
            var big = Enumerable.Range(0, 5 * 1024 * 1024 + 17).Select(i => (byte)(i * 31)).ToArray();
            var bigFile = await session.UploadResourceContentAsync(new CloudFile { Name = "big.bin", ParentId = folder.Id }, new MemoryStream(big), null, null);
            back = new MemoryStream();
            await session.DownloadResourceContentAsync((CloudFile)bigFile, back, null, null);
            Assert.Equal(big, back.ToArray());

            Assert.True(await session.DeleteResourceAsync(page.Resources[1]));
            Assert.Equal(new[] { "reports/a.txt", "reports/big.bin", "reports/c.txt" }, (await session.EnumerateResourceAsync(folder)).Select(l => l.Id));
            await Assert.ThrowsAsync<NotSupportedException>(() => session.DeleteResourceAsync(a, PlatformResourceDeletionType.Soft));
            Assert.True(await session.DeleteResourceAsync(archive));
            Assert.Equal(new[] { "reports" }, (await session.EnumerateResourceAsync()).Select(l => l.Id));
        }

        [Fact]
        public async Task AzureStorage_UploadingToAFileThatHasAnIdStoresTheNewContent()
        {
            var session = await OpenAsync((AzureStoragePlatform)_fx.GetPlatform(PlatformType.AzureStorage));
            var folder = await session.CreateResourceAsync(new CloudFolder { Name = "drafts" }, new CloudFolder());
            try
            {
                var plan = (CloudFile)await session.UploadResourceContentAsync(new CloudFile { Name = "plan.txt", ParentId = folder.Id }, new MemoryStream(Encoding.UTF8.GetBytes("first draft")), null, null);
                await session.UploadResourceContentAsync(plan, new MemoryStream(Encoding.UTF8.GetBytes("second draft")), null, null);
                var back = new MemoryStream();
                await session.DownloadResourceContentAsync(plan, back, null, null);
                Assert.Equal("second draft", Encoding.UTF8.GetString(back.ToArray()));
            }
            finally { await session.DeleteResourceAsync(folder); }
        }

        [Fact]
        public async Task AzureStorage_AVersionOfAFileCarriesTheFileExtension()
        {
            var session = await OpenAsync((AzureStoragePlatform)_fx.GetPlatform(PlatformType.AzureStorage));
            var folder = await session.CreateResourceAsync(new CloudFolder { Name = "versions" }, new CloudFolder());
            try
            {
                var plan = (CloudFile)await session.UploadResourceContentAsync(new CloudFile { Name = "plan.txt", ParentId = folder.Id }, new MemoryStream(Encoding.UTF8.GetBytes("first draft")), null, null);
                await session.UploadResourceContentAsync(plan, new MemoryStream(Encoding.UTF8.GetBytes("second draft")), null, null);
                var version = (CloudFileVersion)Assert.Single(await session.EnumerateResourceAsync(new CloudFileVersion { ParentId = plan.Id }));
                Assert.Equal(".txt", version.Extension);
            }
            finally { await session.DeleteResourceAsync(folder); }
        }

        [Fact]
        public async Task AzureStorage_SignsARequestThatCarriesIfMatch()
        {
            var session = await OpenAsync((AzureStoragePlatform)_fx.GetPlatform(PlatformType.AzureStorage));
            var folder = await session.CreateResourceAsync(new CloudFolder { Name = "conditional" }, new CloudFolder());
            try
            {
                await session.UploadResourceContentAsync(new CloudFile { Name = "a.txt", ParentId = folder.Id }, new MemoryStream(Encoding.UTF8.GetBytes("text")), null, null);
                var request = new Request(new Uri(_azurite.ResourceUri + "conditional/a.txt"))
                    .Header("If-Match", "*").Header("x-ms-date", DateTime.UtcNow.ToString("r")).Header("x-ms-version", "2015-12-11");
                request.Header("Authorization", AzureTokenHelper.AuthHeader(request, Key, "devstoreaccount1"));
                Assert.Equal(HttpStatusCode.OK, (await new RequestHandler().ExecuteAsync<string>(request)).StatusCode);
            }
            finally { await session.DeleteResourceAsync(folder); }
        }

        [Fact]
        public async Task AzureStorage_PagesPastAFileWhoseNameHoldsAnAmpersand()
        {
            var session = await OpenAsync((AzureStoragePlatform)_fx.GetPlatform(PlatformType.AzureStorage));
            var folder = await session.CreateResourceAsync(new CloudFolder { Name = "minutes" }, new CloudFolder());
            try
            {
                foreach (var name in new[] { "Q&A.txt", "Report.txt" })
                    await session.UploadResourceContentAsync(new CloudFile { Name = name, ParentId = folder.Id }, new MemoryStream(Encoding.UTF8.GetBytes(name)), null, null);
                var page = await session.EnumerateResourceWithContinuationAsync(folder, 1);
                var next = await session.EnumerateResourceWithContinuationAsync(folder, 1, page.ContinuationToken);
                Assert.Equal(new[] { "minutes/Q&A.txt", "minutes/Report.txt" }, page.Resources.Concat(next.Resources).Select(l => l.Id));
            }
            finally { await session.DeleteResourceAsync(folder); }
        }

        [Fact]
        public async Task AzureStorage_ReadsAUsedCapacityOverTwoGigabytes()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start(); var port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            var tables = new HttpListener();
            tables.Prefixes.Add($"http://127.0.0.1:{port}/");
            tables.Start();
            try
            {
                // the capacity metrics table answers its 64-bit values as strings
                var answer = Task.Run(async () =>
                {
                    var ctx = await tables.GetContextAsync();
                    var body = Encoding.UTF8.GetBytes("{\"PartitionKey\":\"20260101T0000\",\"RowKey\":\"data\",\"Capacity\":\"3000000000\",\"ContainerCount\":\"2\",\"ObjectCount\":\"5\"}");
                    ctx.Response.ContentType = "application/json;odata=nometadata";
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                });
                var cn = new CloudConnection { Platform = PlatformType.AzureStorage, ResourceUri = $"http://127.0.0.1:{port}/devstoreaccount1/", AccessToken = Key };
                var session = await _fx.GetPlatform(PlatformType.AzureStorage).CreateSessionAsync(cn);
                var quota = (CloudUser)await session.RequestQuotaInfoAsync(null);
                Assert.Equal(3000000000L, quota.UsedAllocation);
                await answer;
            }
            finally { tables.Close(); }
        }

        [Fact]
        public async Task AzureStorage_AnswersCapabilitiesAndRefusesAKeyThatIsNoKey()
        {
            var platform = (AzureStoragePlatform)_fx.GetPlatform(PlatformType.AzureStorage);
            var session = await OpenAsync(platform);
            Assert.Equal(PlatformCapabilityStatus.Implicit, await session.HasCapabilityAsync(null, PlatformCapabilities.AssetsDocMappingStatistics));
            Assert.Equal(PlatformCapabilityStatus.NotSupported, await session.HasCapabilityAsync(null, PlatformCapabilities.Copy));
            Assert.True(platform.HasCapability(PlatformCapabilities.CrossEnvironment));
            Assert.False(platform.HasCapability(PlatformCapabilities.SupportsSameSiteMigrationJobs));

            var wrong = new CloudConnection { Platform = PlatformType.AzureStorage, ResourceUri = _azurite.ResourceUri, AccessToken = "not a key" };
            await Assert.ThrowsAsync<ApplicationException>(() => platform.ClaimAccessToken(null, null, null, wrong));
        }
    }
}
