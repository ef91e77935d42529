using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.Box;

using Brabefen.Cloud.Platform.Box.Contracts;
using Brabefen.Cloud.Platform.Kernel;
using Xunit;

namespace Platforms.Tests
{
    [Collection("platforms")]
    public class BoxTests
    {
        private readonly PlatformFixture _fx;
        public BoxTests(PlatformFixture fx) { _fx = fx; }

        private Brabefen.Cloud.Core.Server.CloudConnectionIssuer AddIssuer()
        {
            var issuer = _fx.AddIssuer(PlatformType.Box, "box/oauth2/token");
            issuer.AuthorizeUri = System.Configuration.ConfigurationManager.AppSettings["BoxApiUri"] + "oauth2/authorize";
            issuer.RegisteredRedirectUri = "http://127.0.0.1/redirect";
            _fx.Factory.GetConnectionManager().UpdateIssuer(issuer);
            return issuer;
        }

        private async Task<(BoxPlatform, ICloudConnection)> ConnectAsync(string code)
        {
            var platform = (BoxPlatform)_fx.GetPlatform(PlatformType.Box);
            var issuer = AddIssuer();
            var cn = new CloudConnection { Id = Guid.NewGuid(), Issuer = issuer.Id, Platform = PlatformType.Box, Name = code, Tenant = "core" };
            _fx.Factory.GetConnectionManager().AddConnection(cn);
            return (platform, await platform.ClaimAccessToken(issuer, code, null, cn));
        }

        [Fact]
        public async Task Box_RolesMapToThePlatformAndBack()
        {
            var (platform, cn) = await ConnectAsync("code-roles");
            var session = (BoxPlatformSession)await platform.CreateSessionAsync(cn);
            foreach (var role in new[] { CloudRoleType.uploader, CloudRoleType.viewer_uploader, CloudRoleType.viewer })
                Assert.Equal(role, session.MapToCloudRole(session.MapToPlatformRole(role)));
        }

        [Fact]
        public async Task Box_FoldersFilesPagingRenameCopyDeleteSearchQuotaAndEvents()
        {
            var (platform, cn) = await ConnectAsync("code1");
            var session = await platform.CreateSessionAsync(cn);
            var events = (IBoxUserEvents)session;
            var position = (await events.GetUserEventsAsync(null, CancellationToken.None)).NextStreamPosition;

            var folder = (CloudFolder)await session.CreateResourceAsync(new CloudFolder { Filename = "Reports" }, new CloudFolder { Id = "0" });
            Assert.Equal("Reports", folder.Name);
            foreach (var name in new[] { "a.txt", "b.txt", "c.txt" })
                await session.UploadResourceContentAsync(new CloudFile { Name = name, ParentId = folder.Id }, new MemoryStream(Encoding.UTF8.GetBytes("text of " + name)), null, null);

            var page = await session.EnumerateResourceWithContinuationAsync(folder, 2);
            Assert.Equal(new[] { "a.txt", "b.txt" }, page.Resources.Select(l => l.Name));
            var rest = await session.EnumerateResourceWithContinuationAsync(folder, 2, page.ContinuationToken);
            Assert.Equal(new[] { "c.txt" }, rest.Resources.Select(l => l.Name));
            Assert.True(string.IsNullOrEmpty(rest.ContinuationToken));

            var a = (CloudFile)await session.RequestResourceAsync(page.Resources[0].Id, PlatformResourceType.File);
            Assert.Equal(new[] { "0", folder.Id }, a.ParentReference);
            var back = new MemoryStream();
            await session.DownloadResourceContentAsync(a, back, null, null);
            Assert.Equal("text of a.txt", Encoding.UTF8.GetString(back.ToArray()));

            a.Name = "renamed.txt";
            Assert.Equal("renamed.txt", (await session.UpdateResourceAsync(a, folder)).Name);
            var b = page.Resources[1];
            Assert.True(await session.CopyResourceAsync(b, new CloudFolder { Id = "0" }));
            Assert.Equal(new[] { "0", folder.Id }, (await session.SearchResourceAsync("b.txt")).Select(l => ((CloudFile)l).ParentId).OrderBy(x => x));

            Assert.True(await session.DeleteResourceAsync(b, PlatformResourceDeletionType.Soft));
            Assert.True(await session.DeleteResourceAsync(rest.Resources[0], PlatformResourceDeletionType.Hard));
            Assert.Equal(new[] { "renamed.txt" }, (await session.EnumerateResourceAsync(folder)).Select(l => l.Name));
            Assert.Equal(new[] { "b.txt" }, (await ((BoxPlatformSession)session).EnumerateTrashedItemsAsync(CancellationToken.None)).Resources.Select(l => l.Name));

            var quota = (CloudUser)await session.RequestQuotaInfoAsync("standin@example.test");
            Assert.Equal("standin@example.test", quota.Login);
            Assert.True(quota.UsedAllocation > 0 && quota.RemainingAllocation < quota.TotalAllocation);

            var stream = await events.GetUserEventsAsync(position, CancellationToken.None);
            Assert.Equal("ITEM_CREATE ITEM_UPLOAD ITEM_UPLOAD ITEM_UPLOAD ITEM_RENAME ITEM_UPLOAD ITEM_TRASH ITEM_TRASH", string.Join(" ", stream.UserEvents.Select(e => e.EventType)));
            Assert.Equal("Reports", stream.UserEvents[0].Source.Name);
            Assert.Empty((await events.GetUserEventsAsync(stream.NextStreamPosition, CancellationToken.None)).UserEvents);
        }

        [Fact]
        public async Task Box_RefreshesAnExpiredTokenAndOpensAnImpersonatedSession()
        {
            var (platform, cn) = await ConnectAsync("code2");
            var connections = _fx.Factory.GetConnectionManager();
            var claimed = cn.AccessToken;
            cn.ExpiryDate = DateTime.UtcNow.AddMinutes(-1);
            connections.UpdateConnection(cn);

            var session = await platform.CreateImpersonatedSessionAsync(cn, "2");
            var stored = connections.FindConnectionById(cn.Id);
            Assert.NotEqual(claimed, stored.AccessToken);
            Assert.True(stored.ExpiryDate > DateTime.UtcNow.AddMinutes(30));
            Assert.NotNull(await session.EnumerateResourceAsync());
        }

        [Fact]
        public async Task Box_ClaimsATenantTokenOfAnAdminAndAnswersCapabilitiesFromItsTable()
        {
            var platform = (BoxPlatform)_fx.GetPlatform(PlatformType.Box);
            var issuer = AddIssuer();
            var cn = new CloudConnection { Id = Guid.NewGuid(), Issuer = issuer.Id, Platform = PlatformType.Box, Name = "tenant", Tenant = "core", TenantScoped = true };
            _fx.Factory.GetConnectionManager().AddConnection(cn);
            Assert.Same(cn, await platform.ClaimAccessToken(issuer, "code3", null, cn));
            await Assert.ThrowsAsync<ArgumentNullException>(() => platform.ClaimAccessToken(issuer, "code4"));

            Assert.True(platform.HasCapability(PlatformCapabilities.SupportsFolders));
            Assert.False(platform.HasCapability(PlatformCapabilities.SupportsVersioning));
            Assert.False(platform.HasCapability(PlatformCapabilities.CanMigrateFiles));
            var session = await platform.CreateSessionAsync(cn);
            var readWrite = PlatformCapabilities.HasRead | PlatformCapabilities.HasWrite;
            Assert.Equal(PlatformCapabilityStatus.Yes, await session.HasCapabilityAsync(new CloudFolder { Id = "0", ResourceType = PlatformResourceType.Folder }, readWrite));
            Assert.Equal(PlatformCapabilityStatus.No, await session.HasCapabilityAsync(new CloudUser(), readWrite));
            Assert.Equal(PlatformCapabilityStatus.Unknown, await session.HasCapabilityAsync(new CloudFolder { Id = "0" }, PlatformCapabilities.HasRead));
        }
    }
}
