using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Platform.ExchangeOnline;
using Brabefen.Cloud.Platform.Kernel;
using Xunit;

namespace Platforms.Tests
{
    [Collection("platforms")]
    public class ExchangeTests
    {
        private readonly PlatformFixture _fx;
        public ExchangeTests(PlatformFixture fx) { _fx = fx; }

        private static MemoryStream Mime(string subject, string to = "bob@contoso.test")
            => new MemoryStream(Encoding.UTF8.GetBytes("From: Ann <ann@contoso.test>\r\nTo: " + to + "\r\nSubject: " + subject + "\r\nDate: Fri, 18 Dec 2026 10:00:00 +0000\r\n\r\nText of " + subject + "\r\n"));

        private async Task<(ExchangeOnlinePlatform, ICloudConnection)> ConnectAsync(string name, bool tenant)
        {
            var platform = (ExchangeOnlinePlatform)_fx.GetPlatform(PlatformType.ExchangeOnline);
            var issuer = _fx.AddIssuer(PlatformType.ExchangeOnline, "exchange/oauth2/token");
            issuer.AuthorizeUri = System.Configuration.ConfigurationManager.AppSettings["PlatformApisTlsUri"] + "adfs/oauth2/authorize";
            issuer.RegisteredRedirectUri = "http://127.0.0.1/redirect";
            issuer.DefaultTokenScope = "openid";
            _fx.Factory.GetConnectionManager().UpdateIssuer(issuer);
            var cn = new CloudConnection { Id = Guid.NewGuid(), Issuer = issuer.Id, Platform = PlatformType.ExchangeOnline, Name = name, Tenant = "core", ResourceUri = "https://outlook.office365.com", TenantScoped = tenant };
            _fx.Factory.GetConnectionManager().AddConnection(cn);
            string code;
            using (var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }))
            using (var consent = await http.GetAsync(platform.BuildOAuthRequestUri(issuer, "state-" + name, null, cn.ResourceUri)))
                code = System.Text.RegularExpressions.Regex.Match(consent.Headers.Location.Query, "code=([^&]+)").Groups[1].Value;
            cn = (CloudConnection)await platform.ClaimAccessToken(issuer, code, null, cn);
            _fx.Factory.GetConnectionManager().UpdateConnection(cn);
            return (platform, cn);
        }

        [Fact]
        public async Task Exchange_ClaimsTokensAndWorksFoldersAndMessagesOfTheMailbox()
        {
            var (platform, cn) = await ConnectAsync("code-me", false);
            Assert.False(string.IsNullOrEmpty(cn.RefreshToken));
            Assert.True(cn.Properties.ContainsKey("GraphToken") && cn.Properties.ContainsKey("OutlookToken"));
            var session = await platform.CreateSessionAsync(cn);

            Assert.Equal(new[] { "Inbox", "Drafts", "Deleted Items" }, (await session.EnumerateResourceAsync()).Select(l => l.Name));
            var reports = await session.CreateResourceAsync(new CloudFolder { Name = "Reports" }, null);
            Assert.Equal("Reports", reports.Name);
            var conflict = await Assert.ThrowsAsync<AlreadyExistsConflictException>(() => session.CreateResourceAsync(new CloudFolder { Name = "Reports" }, null));
            Assert.Equal(reports.Id, conflict.ExistingLocationId);

            foreach (var name in new[] { "s1", "s2", "s3" })
                await session.CreateResourceAsync(new CloudFolder { Name = name }, reports);
            var read = new CloudFile { ParentId = reports.Id };
            read.AddProperty("PidTagMessageFlags", 1);
            var a = (CloudFile)await session.UploadResourceContentAsync(read, Mime("a"), null, null);
            await session.UploadResourceContentAsync(new CloudFile { ParentId = reports.Id }, Mime("b"), null, null);
            Assert.Equal("a.eml", a.Name);
            Assert.True((bool)a.Properties["IsRead"]);

            var page = await session.EnumerateResourceWithContinuationAsync(reports, 2);
            Assert.Equal(new[] { "s1", "s2", "a.eml", "b.eml" }, page.Resources.Select(l => l.Name));
            var rest = await session.EnumerateResourceWithContinuationAsync(reports, 2, page.ContinuationToken);
            Assert.Equal("s3", rest.Resources.First().Name);

            var back = new MemoryStream();
            await session.DownloadResourceContentAsync(a, back, null, null);
            Assert.Equal(Mime("a").ToArray(), back.ToArray());
            var fetched = (CloudFile)await session.RequestResourceAsync(a.Id, PlatformResourceType.ExchangeOnlineMessage);
            Assert.Equal("bob@contoso.test", fetched.Properties["To"]);

            var s1 = page.Resources.First();
            s1.Name = "renamed";
            await session.UpdateResourceAsync(s1, reports);
            Assert.Equal("renamed", (await session.RequestResourceAsync(s1.Id, PlatformResourceType.ExchangeOnlineFolder)).Name);
            s1.Name = "s2";
            await Assert.ThrowsAsync<AlreadyExistsConflictException>(() => session.UpdateResourceAsync(s1, reports));
            Assert.Throws<NotSupportedException>(() => session.UpdateResourceAsync(a, reports).GetAwaiter().GetResult());

            var since = FilterBuilder.And(FilterBuilder.IsGreaterThanOrEqual("ModifiedAt", DateTime.UtcNow.AddDays(-1).ToString("o")), FilterBuilder.IsLessThan("ModifiedAt", DateTime.UtcNow.AddDays(1).ToString("o")));
            Assert.Equal(new[] { "a.eml", "b.eml" }, (await session.SearchResourceAsync(FilterBuilder.QueryOptions(since))).Select(l => l.Name));

            // Complete moves a message to Deleted Items (a new id), Recycle deletes it for good
            Assert.True(await session.DeleteResourceAsync(a));
            Assert.Equal("a.eml", (await session.RequestResourceAsync((string)a.Properties["DeletedItemId"], PlatformResourceType.ExchangeOnlineMessage)).Name);
            var b = (await session.EnumerateResourceAsync(reports)).Single(l => l.Name == "b.eml");
            Assert.True(await session.DeleteResourceAsync(b, PlatformResourceDeletionType.Recycle));
            await Assert.ThrowsAsync<ResourceNotFoundException>(() => session.RequestResourceAsync(b.Id, PlatformResourceType.ExchangeOnlineMessage));
            Assert.True(await session.DeleteResourceAsync(reports, PlatformResourceDeletionType.Recycle));
            Assert.DoesNotContain("Reports", (await session.EnumerateResourceAsync()).Select(l => l.Name));

            Assert.Equal(PlatformCapabilityStatus.Supported, await session.HasCapabilityAsync(null, PlatformCapabilities.Impersonation));
            Assert.Equal(PlatformCapabilityStatus.NotSupported, await session.HasCapabilityAsync(null, PlatformCapabilities.Copy));
            Assert.True(platform.HasCapability(PlatformCapabilities.ExternalOAuthClient));
            Assert.False(platform.HasCapability(PlatformCapabilities.Impersonate));
        }

        [Fact]
        public void Exchange_FilterKeepsAnOrGroupInsideAnAndGroup()
        {
            var visitor = new ExchangeOnlineFilterVisitor();
            Assert.True(visitor.ParseWhereString(FilterBuilder.And(FilterBuilder.IsEqual("subject", "a"), FilterBuilder.Or(FilterBuilder.IsEqual("subject", "b"), FilterBuilder.IsEqual("subject", "c")))));
            Assert.Equal("subject Eq a And (subject Eq b Or subject Eq c)", visitor.FilterWhereClause);
        }

        [Fact]
        public async Task Exchange_TenantSessionRenewsItsTokenListsUsersAndImpersonatesMailboxes()
        {
            var users = Path.Combine(_fx.Apis.DataFolder, "exchange", "users");
            Directory.CreateDirectory(users);
            foreach (var (id, enabled) in new[] { ("ann", true), ("bob", false) })
                File.WriteAllText(Path.Combine(users, id + ".json"), "{\"id\":\"" + id + "\",\"displayName\":\"" + id + "\",\"mail\":\"" + id + "@contoso.test\",\"userPrincipalName\":\"" + id + "@contoso.test\"," +
                    "\"accountEnabled\":" + enabled.ToString().ToLower() + ",\"assignedPlans\":[{\"service\":\"exchange\",\"capabilityStatus\":\"Enabled\"}]}");
            var (platform, cn) = await ConnectAsync("code-tenant", true);
            cn.ExpiryDate = DateTime.UtcNow.AddMinutes(-1);
            _fx.Factory.GetConnectionManager().UpdateConnection(cn);
            var token = cn.AccessToken;

            var session = await platform.CreateImpersonatedSessionAsync(cn, "ann@contoso.test");
            Assert.NotEqual(token, _fx.Factory.GetConnectionManager().FindConnectionById(cn.Id).AccessToken);
            Assert.Equal(new[] { "ann@contoso.test" }, (await session.EnumerateUsersAsync()).Cast<CloudUser>().Select(u => u.Login));

            var inbox = (await session.EnumerateResourceAsync()).Single(l => l.Name == "Inbox");
            var mail = (CloudFile)await session.UploadResourceContentAsync(new CloudFile { ParentId = inbox.Id }, Mime("for ann"), null, null);
            Assert.Equal(new[] { "for ann.eml" }, (await session.EnumerateResourceAsync(inbox)).Select(l => l.Name));
            var back = new MemoryStream();
            await session.DownloadResourceContentAsync(mail, back, null, null);
            Assert.Equal(Mime("for ann").ToArray(), back.ToArray());

            var stranger = await platform.CreateImpersonatedSessionAsync(cn, "eve@contoso.test");
            await Assert.ThrowsAsync<ApplicationImpersonationException>(() => stranger.UploadResourceContentAsync(new CloudFile(), Mime("x"), null, null));
        }
    }
}
