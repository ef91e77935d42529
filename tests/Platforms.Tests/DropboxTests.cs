using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.DropBox;
using Xunit;

namespace Platforms.Tests
{
    [Collection("platforms")]
    public class DropboxTests
    {
        private readonly PlatformFixture _fx;
        public DropboxTests(PlatformFixture fx) { _fx = fx; }

        [Fact]
        public async Task Dropbox_FoldersFilesPagingRenameCopyDeleteSearchAndQuota()
        {
            var platform = (DropBoxPlatform)_fx.GetPlatform(PlatformType.DropBox);
            var issuer = _fx.AddIssuer(PlatformType.DropBox, "dropbox/oauth2/token");
            var cn = await platform.ClaimAccessToken(issuer, "code1");
            var session = await platform.CreateSessionAsync(cn);

            var folder = await session.CreateResourceAsync(new CloudFolder { Filename = "Reports" }, new CloudFolder());
            Assert.Equal("/Reports", folder.Id);
            foreach (var name in new[] { "a.txt", "b.txt", "c.txt" })
                await session.UploadResourceContentAsync(new CloudFile { Name = name, ParentId = folder.Id }, new MemoryStream(Encoding.UTF8.GetBytes("text of " + name)), null, null);

            var page = await session.EnumerateResourceWithContinuationAsync(folder, 2);
            Assert.Equal(new[] { "a.txt", "b.txt" }, page.Resources.Select(l => l.Name));
            var rest = await session.EnumerateResourceWithContinuationAsync(folder, 2, page.ContinuationToken);
            Assert.Equal(new[] { "c.txt" }, rest.Resources.Select(l => l.Name));
            Assert.True(string.IsNullOrEmpty(rest.ContinuationToken));

            var a = (CloudFile)await session.RequestResourceAsync("/Reports/a.txt", PlatformResourceType.File);
            var back = new MemoryStream();
            await session.DownloadResourceContentAsync(a, back, null, null);
            Assert.Equal("text of a.txt", Encoding.UTF8.GetString(back.ToArray()));

            a.Name = "renamed.txt";
            var renamed = await session.UpdateResourceAsync(a, folder);
            Assert.Equal("/Reports/renamed.txt", renamed.Id);
            Assert.IsType<CloudFile>(renamed);
            Assert.False(renamed.IsContainer);
            Assert.True(await session.CopyResourceAsync(new CloudFile { Id = "/Reports/b.txt" }, new CloudFile { Id = "/b-copy.txt" }));
            Assert.Equal(new[] { "/Reports/b.txt", "/b-copy.txt" }.OrderBy(x => x), (await session.SearchResourceAsync("b")).Select(l => l.Id).OrderBy(x => x));

            Assert.True(await session.DeleteResourceAsync(new CloudFile { Id = "/Reports/b.txt" }, PlatformResourceDeletionType.Soft));
            Assert.True(await session.DeleteResourceAsync(new CloudFile { Id = "/Reports/b.txt" }, PlatformResourceDeletionType.Hard));
            Assert.True(await session.DeleteResourceAsync(new CloudFile { Id = "/Reports/c.txt" }, PlatformResourceDeletionType.Hard));
            Assert.Equal(new[] { "renamed.txt" }, (await session.EnumerateResourceAsync(folder)).Select(l => l.Name));

            var quota = (CloudUser)await session.RequestQuotaInfoAsync("dbid:stand-in");
            Assert.Equal("standin@example.test", quota.Email);
            Assert.True(quota.UsedAllocation > 0 && quota.RemainingAllocation < quota.TotalAllocation);
        }

        [Fact]
        public async Task Dropbox_AFileWithoutExtensionInADottedFolderHasNone()
        {
            var platform = (DropBoxPlatform)_fx.GetPlatform(PlatformType.DropBox);
            var session = await platform.CreateSessionAsync(await platform.ClaimAccessToken(_fx.AddIssuer(PlatformType.DropBox, "dropbox/oauth2/token"), "code3"));
            var folder = await session.CreateResourceAsync(new CloudFolder { Filename = "v1.2" }, new CloudFolder());
            await session.UploadResourceContentAsync(new CloudFile { Name = "README", ParentId = folder.Id }, new MemoryStream(Encoding.UTF8.GetBytes("read me")), null, null);
            Assert.Equal("", ((CloudFile)await session.RequestResourceAsync("/v1.2/README", PlatformResourceType.File)).Extension);
        }

        [Fact]
        public async Task Dropbox_OpensAnImpersonatedSessionAndAnswersCapabilities()
        {
            var platform = (DropBoxPlatform)_fx.GetPlatform(PlatformType.DropBox);
            var issuer = _fx.AddIssuer(PlatformType.DropBox, "dropbox/oauth2/token");
            var cn = await platform.ClaimAccessToken(issuer, "code2");
            var session = await platform.CreateImpersonatedSessionAsync(cn, "dbmid:member1");
            Assert.NotNull(await session.EnumerateResourceAsync());
            Assert.Equal(PlatformCapabilityStatus.Supported, await session.HasCapabilityAsync(null, PlatformCapabilities.Container));
            Assert.Equal(PlatformCapabilityStatus.NotSupported, await session.HasCapabilityAsync(null, PlatformCapabilities.Copy));
            Assert.True(platform.HasCapability(PlatformCapabilities.CanMigrateFiles));
        }
    }
}
