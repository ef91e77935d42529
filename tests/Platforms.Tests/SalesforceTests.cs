using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.Salesforce;
using Xunit;

namespace Platforms.Tests
{
    [Collection("platforms")]
    public class SalesforceTests
    {
        private readonly PlatformFixture _fx;
        public SalesforceTests(PlatformFixture fx) { _fx = fx; }

        private async Task<IPlatformSession> OpenAsync()
        {
            var platform = (SalesforcePlatform)_fx.GetPlatform(PlatformType.Salesforce);
            var issuer = _fx.AddIssuer(PlatformType.Salesforce, "salesforce/services/oauth2/token");
            var cn = await platform.ClaimAccessToken(issuer, "code1");
            _fx.Factory.GetConnectionManager().AddConnection(cn);
            return await platform.CreateSessionAsync(cn);
        }

        [Fact]
        public async Task Salesforce_CreatesFoldersUploadsDownloadsSearchesAndDeletes()
        {
            var session = await OpenAsync();
            var roots = await session.EnumerateResourceAsync();
            Assert.Equal(new[] { "Files", "Documents" }, roots.Cast<CloudFolder>().Select(f => f.Filename));

            var folder = (CloudFolder)await session.CreateResourceAsync(new CloudFolder { Filename = "Quarterly Reports" }, roots[1]);
            Assert.Equal("Quarterly Reports", folder.Filename);
            Assert.Equal(PlatformResourceType.Folder, folder.ResourceType);

            var uploaded = await session.UploadResourceContentAsync(new CloudFile { Name = "q1.txt", ParentId = folder.Id }, new MemoryStream(Encoding.UTF8.GetBytes("first quarter")), null, null);
            var document = (CloudFile)await session.RequestResourceAsync(uploaded.Id, PlatformResourceType.Document);
            Assert.Equal("q1.txt", document.Name);
            Assert.Equal(13, document.Size);
            Assert.Equal(new[] { uploaded.Id }, (await session.EnumerateResourceAsync(folder)).Select(l => l.Id));
            var back = new MemoryStream();
            await session.DownloadResourceContentAsync(document, back, null, null);
            Assert.Equal("first quarter", Encoding.UTF8.GetString(back.ToArray()));

            await session.UploadResourceContentAsync(new CloudFile { Name = "notes.md" }, new MemoryStream(Encoding.UTF8.GetBytes("# notes")), null, null);
            var file = (CloudFile)(await session.EnumerateResourceAsync(roots[0])).Single(l => l.Name == "notes.md");
            back = new MemoryStream();
            await session.DownloadResourceContentAsync(file, back, null, null);
            Assert.Equal("# notes", Encoding.UTF8.GetString(back.ToArray()));

            Assert.Equal(new[] { "Quarterly Reports" }, (await session.SearchResourceAsync("quarterly")).Select(l => l.Name));
            var quota = (CloudUser)await session.RequestResourceAsync("0", PlatformResourceType.User);
            Assert.True(quota.TotalAllocation > quota.RemainingAllocation);

            Assert.True(await session.DeleteResourceAsync(document, PlatformResourceDeletionType.Soft));
            await Assert.ThrowsAsync<ResourceNotFoundException>(() => session.RequestResourceAsync(document.Id, PlatformResourceType.Document));
            var batch = await session.DeleteResourceAsync(new System.Collections.Generic.List<ILocation> { file, document });
            Assert.Equal(new[] { true, false }, batch.Select(l => l.IsDeleted));
            Assert.Empty(await session.EnumerateResourceAsync(roots[0]));
        }

        [Fact]
        public async Task Salesforce_RefreshesAnExpiredTokenWhenTheSessionOpens()
        {
            var platform = (SalesforcePlatform)_fx.GetPlatform(PlatformType.Salesforce);
            var issuer = _fx.AddIssuer(PlatformType.Salesforce, "salesforce/services/oauth2/token");
            var cn = await platform.ClaimAccessToken(issuer, "code2");
            cn.AccessToken = "expired";
            _fx.Factory.GetConnectionManager().AddConnection(cn);

            var session = await platform.CreateSessionAsync(cn);

            Assert.NotEqual("expired", _fx.Factory.GetConnectionManager().FindConnectionById(cn.Id).AccessToken);
            Assert.Equal(2, (await session.EnumerateResourceAsync()).Count);
            Assert.Equal(PlatformCapabilityStatus.Supported, await session.HasCapabilityAsync(null, PlatformCapabilities.CreateFolder));
        }
    }
}
