using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.Google;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Platform.Contracts;
using Microsoft.Practices.Unity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Platforms.Tests
{
    [Collection("platforms")]
    public class GoogleTests
    {
        private readonly PlatformFixture _fx;
        public GoogleTests(PlatformFixture fx) { _fx = fx; }

        private static Task<ILocation> Upload(IPlatformSession session, string name, string parentId, string text)
            => session.UploadResourceContentAsync(new CloudFile { Name = name, Filename = name, ParentId = parentId }, new MemoryStream(Encoding.UTF8.GetBytes(text)), null, null);

        private static async Task<string> Download(IPlatformSession session, string id)
        {
            var file = (CloudFile)await session.RequestResourceAsync(id, PlatformResourceType.GoogleFile);
            var back = new MemoryStream();
            await session.DownloadResourceContentAsync(file, back, null, null);
            return Encoding.UTF8.GetString(back.ToArray());
        }

        [Fact]
        public async Task Google_DriveFoldersFilesPagingRenameDeleteSearchAndQuota()
        {
            var platform = (GooglePlatform)_fx.GetPlatform(PlatformType.GooglePlatform);
            var issuer = _fx.AddIssuer(PlatformType.GooglePlatform, "google/oauth2/v4/token");
            var session = await platform.CreateSessionAsync(await platform.ClaimAccessToken(issuer, "code1"));

            var folder = await session.CreateResourceAsync(new CloudFolder { Name = "Reports" }, null);
            Assert.Equal("Reports", folder.Name);
            var ids = new Dictionary<string, string>();
            foreach (var name in new[] { "a.txt", "b.txt", "c.txt" })
                ids[name] = (await Upload(session, name, folder.Id, "text of " + name)).Id;

            var page = await session.EnumerateResourceWithContinuationAsync(new CloudFolder { Id = folder.Id }, 2);
            Assert.Equal(new[] { "a.txt", "b.txt" }, page.Resources.Select(l => l.Name));
            var rest = await session.EnumerateResourceWithContinuationAsync(new CloudFolder { Id = folder.Id }, 2, page.ContinuationToken);
            Assert.Equal(new[] { "c.txt" }, rest.Resources.Select(l => l.Name));
            Assert.True(string.IsNullOrEmpty(rest.ContinuationToken));
            Assert.Equal("text of a.txt", await Download(session, ids["a.txt"]));

            var a = await session.RequestResourceAsync(ids["a.txt"], PlatformResourceType.GoogleFile);
            a.Name = "renamed.txt";
            Assert.Equal("renamed.txt", (await session.UpdateResourceAsync(a, folder)).Name);
            // a file of the same name in the folder is written over in place
            Assert.Equal(ids["a.txt"], (await Upload(session, "renamed.txt", folder.Id, "new text")).Id);
            Assert.Equal("new text", await Download(session, ids["a.txt"]));

            var found = await session.SearchResourceAsync("b.t");
            Assert.Equal(new[] { ids["b.txt"] }, found.Select(l => l.Id));
            Assert.Equal(new[] { folder.Id }, ((CloudFile)found[0]).ParentReference);

            Assert.True(await session.DeleteResourceAsync(new CloudFile { Id = ids["b.txt"] }, PlatformResourceDeletionType.SoftDelete));
            Assert.True(await session.DeleteResourceAsync(new CloudFile { Id = ids["c.txt"] }, PlatformResourceDeletionType.HardDelete));
            Assert.Equal(new[] { "renamed.txt" }, (await session.EnumerateResourceAsync(new CloudFolder { Id = folder.Id })).Select(l => l.Name));
            await Assert.ThrowsAsync<ResourceNotFoundException>(() => session.RequestResourceAsync(ids["b.txt"], PlatformResourceType.GoogleFile));

            var quota = (CloudUser)await session.RequestQuotaInfoAsync("me");
            Assert.Equal("standin@example.test", quota.Login);
            Assert.True(quota.UsedAllocation > 0 && quota.RemainingAllocation < quota.TotalAllocation);
        }

        [Fact]
        public async Task Google_BinaryFileUploadedNewAndInPlaceComesBackByteForByte()
        {
            var platform = (GooglePlatform)_fx.GetPlatform(PlatformType.GooglePlatform);
            var session = await platform.CreateSessionAsync(await platform.ClaimAccessToken(_fx.AddIssuer(PlatformType.GooglePlatform, "google/oauth2/v4/token"), "code5"));
            var folder = await session.CreateResourceAsync(new CloudFolder { Name = "Binary" }, null);
            var random = new Random(5);
            // a new file goes up in a resumable session, a second one of the same name in place; both hold bytes that are not UTF-8
            foreach (var size in new[] { 300 * 1024, 70 * 1024 + 3 })
            {
                var data = new byte[size];
                random.NextBytes(data);
                data[0] = 0xFF;
                var id = (await session.UploadResourceContentAsync(new CloudFile { Name = "blob.bin", Filename = "blob.bin", ParentId = folder.Id }, new MemoryStream(data), null, null)).Id;
                var back = new MemoryStream();
                await session.DownloadResourceContentAsync((CloudFile)await session.RequestResourceAsync(id, PlatformResourceType.GoogleFile), back, null, null);
                Assert.Equal(data, back.ToArray());
            }
        }

        private void AddUser(string email, string fullName, bool suspended)
            => File.WriteAllText(_fx.Apis.Store("google", "directory", email + ".json"), new JObject
            {
                ["kind"] = "admin#directory#user", ["id"] = email.GetHashCode().ToString(), ["primaryEmail"] = email, ["isAdmin"] = email.StartsWith("admin"),
                ["name"] = new JObject { ["givenName"] = fullName.Split(' ')[0], ["familyName"] = fullName.Split(' ')[1], ["fullName"] = fullName },
                ["isDelegatedAdmin"] = false, ["isMailboxSetup"] = true, ["suspended"] = suspended, ["creationTime"] = "2024-05-01T10:00:00.000Z",
            }.ToString());

        private void AddMessage(string user, string id, string subject, params string[] attachmentIds)
            => File.WriteAllText(_fx.Apis.Store("google", "gmail", user, id + ".json"), new JObject
            {
                ["id"] = id, ["threadId"] = id, ["labelIds"] = new JArray("INBOX", "UNREAD"), ["sizeEstimate"] = 2048,
                ["payload"] = new JObject
                {
                    ["headers"] = new JArray(new JObject { ["name"] = "Subject", ["value"] = subject }, new JObject { ["name"] = "From", ["value"] = "ann@example.test" },
                        new JObject { ["name"] = "Received", ["value"] = "by 10.0.0.1; Tue, 3 Dec 2024 10:15:00 +0000" }),
                    ["parts"] = new JArray(attachmentIds.Select(a => new JObject { ["body"] = new JObject { ["attachmentId"] = a, ["size"] = 1370 } })),
                },
            }.ToString());

        [Fact]
        public async Task Google_DirectoryUsersMailboxesLabelsAndMessagesWithContinuation()
        {
            AddUser("admin@example.test", "Ada Admin", false);
            AddUser("ann@example.test", "Ann Active", false);
            AddUser("sam@example.test", "Sam Suspended", true);
            AddUser("out@elsewhere.test", "Oda Outside", false);
            AddMessage("ann@example.test", "m1", "First", "att1");
            AddMessage("ann@example.test", "m2", "Second");

            var platform = (GooglePlatform)_fx.GetPlatform(PlatformType.GooglePlatform);
            var issuer = _fx.AddIssuer(PlatformType.GooglePlatform, "google/oauth2/v4/token");
            var cn = await platform.ClaimAccessToken(issuer, "code3");
            cn.TenantScoped = true;
            cn.Properties = new Dictionary<string, string> { { "AdminUser", "admin@example.test" } };
            var session = await platform.CreateSessionAsync(cn);

            Assert.Equal(new[] { "admin@example.test", "ann@example.test" }, (await session.EnumerateUsersAsync()).Select(u => ((CloudUser)u).Login));
            var mailboxes = await session.EnumerateResourceAsync(new CloudFolder { ResourceType = PlatformResourceType.GoogleUserRoot });
            Assert.Equal(new[] { "admin@example.test", "ann@example.test", "sam@example.test" }, mailboxes.Select(m => ((CloudMailbox)m).Email));
            var labels = await session.EnumerateResourceAsync(mailboxes[1]);
            var inbox = (CloudEWSFolder)labels.Single(l => l.Id == "INBOX");
            Assert.Equal(new[] { 2, 2 }, new[] { inbox.TotalCount, inbox.UnreadCount });

            var page = await session.EnumerateResourceWithContinuationAsync(inbox, 1);
            Assert.Equal(new[] { "m1", "att1" }, page.Resources.Select(l => l.Id));
            Assert.Equal("First", ((CloudEmailMessage)page.Resources[0]).Subject);
            Assert.Equal("m1", ((CloudAttachment)page.Resources[1]).ParentId);
            var rest = await session.EnumerateResourceWithContinuationAsync(inbox, 1, page.ContinuationToken);
            Assert.Equal(new[] { "m2" }, rest.Resources.Select(l => l.Id));
            Assert.True(string.IsNullOrEmpty(rest.ContinuationToken));
        }

        [Fact]
        public async Task Google_ImpersonatedSessionRefreshesTheTokenDeletesInABatchAndAnswersCapabilities()
        {
            var platform = (GooglePlatform)_fx.GetPlatform(PlatformType.GooglePlatform);
            var issuer = _fx.AddIssuer(PlatformType.GooglePlatform, "google/oauth2/v4/token");
            var cn = await platform.ClaimAccessToken(issuer, "code2");
            _fx.Factory.GetConnectionManager().AddConnection(cn);
            var claimed = cn.AccessToken;
            var session = await platform.CreateImpersonatedSessionAsync(cn, "user@example.test");
            Assert.NotEqual(claimed, _fx.Factory.GetConnectionManager().FindConnectionById(cn.Id).AccessToken);

            var folder = await session.CreateResourceAsync(new CloudFolder { Name = "Batch" }, null);
            var files = new List<ILocation> { await Upload(session, "x.txt", folder.Id, "x"), await Upload(session, "y.txt", folder.Id, "y") };
            var deleted = await session.DeleteResourceAsync(files);
            Assert.All(deleted, l => Assert.True(l.IsDeleted));
            Assert.Empty(await session.EnumerateResourceAsync(new CloudFolder { Id = folder.Id }));

            Assert.Equal(PlatformCapabilityStatus.Unsupported, await session.HasCapabilityAsync(null, PlatformCapabilities.SupportsGroups));
            Assert.True(platform.HasCapability(PlatformCapabilities.CanImpersonate));
            Assert.False(platform.HasCapability(PlatformCapabilities.CanSetSecurity));
        }

        [Fact]
        public async Task Google_SessionOnASuppliedHandlerRenewsItsTokenUploadsAndReadsResults()
        {
            var platform = (GooglePlatform)_fx.GetPlatform(PlatformType.GooglePlatform);
            var cn = await platform.ClaimAccessToken(_fx.AddIssuer(PlatformType.GooglePlatform, "google/oauth2/v4/token"), "code6");
            _fx.Factory.GetConnectionManager().AddConnection(cn);
            var session = new GooglePlatformSession(_fx.Factory, _fx.Container.Resolve<IMetricServiceClient>(), new RequestHandler());
            await session.OpenImpersonatedAsync(cn, "user@example.test");

            var folder = await session.CreateResourceAsync(new CloudFolder { Name = "Handed" }, null);
            await Upload(session, "h.txt", folder.Id, "h");
            Assert.Equal(new[] { "h.txt" }, (await session.EnumerateResourceAsync(new CloudFolder { Id = folder.Id })).Select(l => l.Name));
        }

        [Fact]
        public async Task Google_SessionOnAConnectionKeptInTheSqlServerStandIn()
        {
            // 012's schema on the stand-in; the core's own container keeps issuers and connections there (setting ConnectionsSqlStorage)
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            var db = Path.Combine(Path.GetTempPath(), "Platforms.Tests-" + Guid.NewGuid().ToString("N") + ".db");
            var sql = Process.Start(new ProcessStartInfo("mono", $"stubs/SqlServer/bin/Release/SqlServerStandIn.exe 47834 \"{db}\" 012_BrabefenCloudCoreServer/Schema/Connections.sql")
                { WorkingDirectory = root, UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                Assert.StartsWith("SQL Server stand-in on", sql.StandardOutput.ReadLine());
                var container = new UnityContainer();
                ContainerBootstrapper.ConfigureTestContainer(container, "ConnectionsSqlStorage");
                container.RegisterInstance<ITenantProvider>(new FauxTenantProvider("core"));
                var connections = container.Resolve<ICoreServiceFactory>().GetConnectionManager();
                var platform = (GooglePlatform)container.Resolve<IPlatformFactory>().GetPlatform(PlatformType.GooglePlatform);
                var issuer = connections.AddIssuer(new CloudConnectionIssuer { Id = Guid.NewGuid(), Name = "Google", Platform = (int)PlatformType.GooglePlatform,
                    RegisteredClientId = "client", RegisteredClientSecret = "secret", TokenUri = ConfigurationManager.AppSettings["PlatformApisUri"] + "google/oauth2/v4/token" });
                var cn = await platform.ClaimAccessToken(issuer, "code4");
                cn.ExpiryDate = DateTime.UtcNow.AddMinutes(-1);
                connections.AddConnection(cn);

                // the expired token is renewed at open: the session reads the connection and its issuer and writes the new token back
                var session = await platform.CreateSessionAsync(connections.FindConnectionById(cn.Id));
                var kept = connections.FindConnectionById(cn.Id);
                Assert.NotEqual(cn.AccessToken, kept.AccessToken);
                Assert.False(kept.IsExpired);
                Assert.Equal("kept", await Download(session, (await Upload(session, "kept.txt", null, "kept")).Id));
            }
            finally
            {
                sql.Kill();
                sql.WaitForExit();
                File.Delete(db);
            }
        }
    }
}
