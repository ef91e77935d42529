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
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Platform.OneDrive;
using Brabefen.Cloud.Core.Server.Platform.SharePoint;
using Brabefen.Cloud.Core.Server.Platform.SharePoint.Common;
using Xunit;

namespace Platforms.Tests
{
    [Collection("platforms")]
    public class OneDriveSharePointTests
    {
        private const string Site = "sharepoint/personal/standin_example_test";
        private const string Docs = "/" + Site + "/Documents";
        private readonly PlatformFixture _fx;
        public OneDriveSharePointTests(PlatformFixture fx) { _fx = fx; }

        private static string Setting(string key) => System.Configuration.ConfigurationManager.AppSettings[key];

        /// <summary>A connection to the site, authorized through the consent redirect of the Office 365 sign-in stand-in.</summary>
        private async Task<CloudConnection> ConnectAsync(SharePointCommonPlatform platform, PlatformType type, string site, bool tenant = false)
        {
            var issuer = _fx.AddIssuer(type, "adfs/oauth2/token");
            issuer.AuthorizeUri = Setting("PlatformApisTlsUri") + "adfs/oauth2/authorize";
            issuer.RegisteredRedirectUri = "http://127.0.0.1/redirect";
            issuer.DefaultTokenScope = "openid";
            _fx.Factory.GetConnectionManager().UpdateIssuer(issuer);
            var cn = new CloudConnection { Id = Guid.NewGuid(), Issuer = issuer.Id, Platform = (int)type, Name = type + " " + site, Tenant = "core", ResourceUri = Setting("PlatformApisUri") + site, TenantScoped = tenant };
            _fx.Factory.GetConnectionManager().AddConnection(cn);
            string code;
            using (var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }))
            using (var consent = await http.GetAsync(platform.BuildOAuthRequestUri(issuer, "state-" + cn.Id)))
                code = System.Text.RegularExpressions.Regex.Match(consent.Headers.Location.Query, "code=([^&]+)").Groups[1].Value;
            cn = (CloudConnection)await platform.ClaimAccessToken(issuer, code, null, cn);
            _fx.Factory.GetConnectionManager().UpdateConnection(cn);
            return cn;
        }

        private static MemoryStream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        [Fact]
        public async Task OneDrive_FoldersFilesChunkedUploadPagingRenameSearchDeleteTrashAndQuota()
        {
            var platform = (OneDrivePlatform)_fx.GetPlatform(PlatformType.OneDrive);
            var cn = await ConnectAsync(platform, PlatformType.OneDrive, Site);
            Assert.False(string.IsNullOrEmpty(cn.RefreshToken));
            Assert.All(new[] { "CSOMToken", "GraphToken", "AdminCSOMToken" }, k => Assert.False(string.IsNullOrEmpty(cn.Properties[k])));
            var session = await platform.CreateSessionAsync(cn);

            var reports = await session.CreateResourceAsync(new CloudFolder { Name = "Reports" }, new CloudFolder { Id = Docs });
            Assert.Equal(Docs + "/Reports", reports.Id);
            await Assert.ThrowsAsync<AlreadyExistsConflictException>(() => session.CreateResourceAsync(new CloudFolder { Name = "Reports" }, new CloudFolder { Id = Docs }));
            foreach (var name in new[] { "a.txt", "b.txt", "c.txt" })
                Assert.Equal(reports.Id + "/" + name, (await session.UploadResourceContentAsync(new CloudFile { Name = name, ParentId = reports.Id }, Text("text of " + name), null, null)).Id);
            // over the 1 MB OneDriveUploadFileChunkSize: started, continued and finished in chunks
            var big = Enumerable.Range(0, 2600 * 1024).Select(i => (byte)(i * 7)).ToArray();
            var uploaded = (CloudFile)await session.UploadResourceContentAsync(new CloudFile { Name = "big.bin", ParentId = reports.Id }, new MemoryStream(big), null, null);
            Assert.Equal(big.Length, uploaded.Size);

            var page = await session.EnumerateResourceWithContinuationAsync(reports, 2);
            Assert.Equal(new[] { "a.txt", "b.txt" }, page.Resources.Select(l => l.Name));
            var rest = await session.EnumerateResourceWithContinuationAsync(reports, 2, page.ContinuationToken);
            Assert.Equal(new[] { "big.bin", "c.txt" }, rest.Resources.Select(l => l.Name));
            Assert.True(string.IsNullOrEmpty(rest.ContinuationToken));
            Assert.Equal(new[] { "Reports" }, (await session.EnumerateResourceAsync()).Select(l => l.Name));

            var a = (CloudFile)await session.RequestResourceAsync(reports.Id + "/a.txt", PlatformResourceType.File);
            Assert.Equal(reports.Id, a.ParentId);
            var back = new MemoryStream();
            await session.DownloadResourceContentAsync(a, back, null, null);
            Assert.Equal("text of a.txt", Encoding.UTF8.GetString(back.ToArray()));
            back = new MemoryStream();
            await session.DownloadResourceContentAsync(uploaded, back, null, null);
            Assert.Equal(big, back.ToArray());

            Assert.Equal(reports.Id + "/renamed.txt", (await session.UpdateResourceAsync(new CloudFile { Id = a.Id, Name = "renamed.txt" }, reports)).Id);
            Assert.Equal(new[] { reports.Id + "/b.txt" }, (await session.SearchResourceAsync("b.t")).Select(l => l.Id));

            Assert.True(await session.DeleteResourceAsync(new CloudFile { Id = reports.Id + "/b.txt" }, PlatformResourceDeletionType.Soft));
            var trash = await session.EnumerateTrashedItemsAsync(CancellationToken.None);
            Assert.Equal(new[] { "b.txt" }, trash.Resources.Select(l => l.Name));
            Assert.True(await session.DeleteResourceAsync(new CloudFile { Id = reports.Id + "/c.txt" }, PlatformResourceDeletionType.Hard));
            Assert.Equal(new[] { "big.bin", "renamed.txt" }, (await session.EnumerateResourceAsync(reports)).Select(l => l.Name));
            Assert.Single((await session.EnumerateTrashedItemsAsync(CancellationToken.None)).Resources);

            var quota = (CloudUser)await session.RequestQuotaInfoAsync("standin@example.test");
            Assert.Equal("standin@example.test", quota.Email);
            Assert.True(quota.UsedAllocation >= big.Length && quota.RemainingAllocation == quota.TotalAllocation - quota.UsedAllocation);

            Assert.Equal(PlatformCapabilityStatus.NotSupported, await session.HasCapabilityAsync(reports, PlatformCapabilities.GetSecurityDescriptorForContainer));
            Assert.True(platform.HasCapability(PlatformCapabilities.Rename));
            Assert.False(platform.HasCapability(PlatformCapabilities.GetContainers));
        }

        [Fact]
        public async Task OneDrive_TenantConnectionListsActiveUsersPageByPageAndWorksInAUsersDrive()
        {
            foreach (var (upn, enabled) in new[] { ("ann@example.test", true), ("bob@example.test", false) })
                File.WriteAllText(_fx.Apis.Store("sharepoint", "users", upn + ".json"), "{\"id\":\"" + Guid.NewGuid() + "\",\"displayName\":\"" + upn + "\",\"mail\":\"" + upn +
                    "\",\"userPrincipalName\":\"" + upn + "\",\"accountEnabled\":" + (enabled ? "true" : "false") + ",\"assignedPlans\":[{\"service\":\"SharePoint\",\"capabilityStatus\":\"Enabled\"}]}");
            var platform = (OneDrivePlatform)_fx.GetPlatform(PlatformType.OneDrive);
            var cn = await ConnectAsync(platform, PlatformType.OneDrive, "sharepoint", tenant: true);
            var session = await platform.CreateImpersonatedSessionAsync(cn, "ann@example.test");

            Assert.Equal(new[] { "standin@example.test", "ann@example.test" }, (await session.EnumerateUsersAsync(1)).Select(u => ((CloudUser)u).Email));
            var shared = await session.CreateResourceAsync(new CloudFolder { Name = "Shared" }, new CloudFolder { Id = "/sharepoint/personal/ann_example_test/Documents" });
            Assert.Equal("/sharepoint/personal/ann_example_test/Documents/Shared", shared.Id);
            Assert.Equal(new[] { "Shared" }, (await session.EnumerateResourceAsync()).Select(l => l.Name));
            Assert.Equal(PlatformCapabilityStatus.Supported, await session.HasCapabilityAsync(shared, PlatformCapabilities.GetSecurityDescriptorForContainer));
            // the quota of a user leaves the session on ann's drive
            Assert.NotNull(await session.RequestQuotaInfoAsync("ann@example.test"));
            Assert.Equal(new[] { "Shared" }, (await session.EnumerateResourceAsync()).Select(l => l.Name));
        }

        [Fact]
        public async Task OneDrive_RenewsAnExpiredTokenWhenTheSessionOpens_SharePointListsTheSiteLibraries()
        {
            var platform = (OneDrivePlatform)_fx.GetPlatform(PlatformType.OneDrive);
            var cn = await ConnectAsync(platform, PlatformType.OneDrive, "sharepoint/personal/renew_example_test");
            var expired = cn.Properties["CSOMToken"];
            cn.ExpiryDate = DateTime.UtcNow.AddMinutes(-1);
            _fx.Factory.GetConnectionManager().UpdateConnection(cn);
            var session = await platform.CreateSessionAsync(cn);
            var renewed = _fx.Factory.GetConnectionManager().FindConnectionById(cn.Id);
            Assert.NotEqual(expired, renewed.Properties["CSOMToken"]);
            Assert.True(renewed.ExpiryDate > DateTime.UtcNow);
            Assert.Empty(await session.EnumerateResourceAsync());

            var sharePoint = (SharePointPlatform)_fx.GetPlatform(PlatformType.SharePointOnline);
            var spcn = await ConnectAsync(sharePoint, PlatformType.SharePointOnline, "sharepoint/sites/team");
            var spSession = await sharePoint.CreateSessionAsync(spcn);
            var libraries = await spSession.EnumerateResourceAsync();
            Assert.Equal(new[] { "/sharepoint/sites/team/Documents" }, libraries.Select(l => l.Id));
            Assert.True(sharePoint.HasCapability(PlatformCapabilities.CanGetLists));
            Assert.False(sharePoint.HasCapability(PlatformCapabilities.CanGetSites));
        }
    }
}
