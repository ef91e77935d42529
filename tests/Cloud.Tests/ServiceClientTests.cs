using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Authorization.Client;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Licensing.Client;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Marshalling;
using Brabefen.Cloud.Marshalling.Compression;
using Brabefen.Cloud.Marshalling.Security;
using Brabefen.Cloud.Notification;
using Brabefen.Cloud.Valet;
using Brabefen.ContentAnalysis.ResultsService.Client;
using CloudCore.Tests;
using LicenseServer;
using Xunit;

namespace Cloud.Tests
{
    public class ServiceClientTests
    {
        class Tokens : ITokenProvider
        {
            public Task<IAccessToken> RetrieveTokenAsync(CancellationToken cancellationToken)
                => Task.FromResult<IAccessToken>(new AccessTokenValue { Token = "tok", Expiry = DateTime.UtcNow.AddHours(1) });
        }

        class AccessTokenValue : IAccessToken
        {
            public DateTime Expiry { get; set; }
            public string RefreshToken { get; set; }
            public string Token { get; set; }
            public string ClientId { get; set; }
        }

        class UserContext : IUserContextProvider
        {
            public string CorrelationId => "c1";
            public string CurrentTenant => "tenant1";
            public string Language => "en";
            public Guid SessionId { get; } = Guid.NewGuid();
            public Guid UserId { get; } = Guid.NewGuid();
            public string UserName => "user";
            public List<Guid> UserRoles => new List<Guid>();
            public string RefreshToken => null;
            public string ClientId => "client";
            public string AccessToken => "usertoken";
            public DateTime AccessTokenExpiryUtc => DateTime.UtcNow.AddHours(1);
            public bool ContextIsKnown() => true;
            public bool IsUserInRole(Guid roleId) => false;
        }

        static CancellationToken Ct => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

        [Fact]
        public void Zip_and_crypto_marshallers_write_then_read_give_the_input_back()
        {
            var streams = new TempStreamProvider();
            var pipeline = new MarshallingPipelineFactory(new MarshallingCatalog(new ZipMarshaller(streams),
                new AesCryptoMarshaller(streams, "0123456789abcdef0123456789abcdef"))).GetPipeline("zip;crypto");
            var input = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("some content ", 500)));

            var written = pipeline.WriteAsync(new MemoryStream(input), Ct).Result;
            var bytes = new MemoryStream();
            written.CopyTo(bytes);
            Assert.True(bytes.Length < input.Length);
            Assert.DoesNotContain("some content", Encoding.UTF8.GetString(bytes.ToArray()));

            var read = pipeline.ReadAsync(new MemoryStream(bytes.ToArray()), Ct).Result;
            Assert.Equal(input, new BinaryReader(read).ReadBytes(input.Length + 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => new AesCryptoMarshaller(streams, "short"));
        }

        [Fact]
        public void ResultsServiceClient_gets_the_retention_info_of_a_file()
        {
            string auth = null;
            using (var server = new TestHttpServer((req, body) => { auth = req.Headers["Authorization"]; return (200, "{\"FileId\":7,\"Tenant\":\"t1\",\"FileType\":\"docx\"}"); }))
            {
                var client = new ResultsServiceClient(new ResultsServiceClientOptions(server.Uri, new Tokens()));
                var info = client.GetRetentionInfoAsync(7, Ct).Result;
                Assert.Equal(new[] { "GET /api/v1.1/Retention(7)" }, server.Requests);
                Assert.Equal("Bearer tok", auth);
                Assert.Equal(7, info.FileId);
                Assert.Equal("t1", info.Tenant);
            }
        }

        [Fact]
        public void NotificationClient_raises_events_and_gets_and_registers_templates()
        {
            var appId = Guid.NewGuid();
            using (var server = new TestHttpServer((req, body) => (200, req.HttpMethod == "GET" ? "{\"Id\":\"welcome\",\"Subject\":\"Hello\"}" : "")))
            {
                var client = new NotificationClient(new NotificationClientOptions(server.Uri, new Tokens()));
                client.SendNotificationAsync(new NotificationEvent { Recipient = "a@b.c", EventType = "welcome", AppId = appId }, Ct).Wait();
                var template = client.GetNotificationTemplateAsync("welcome", appId, "en", Ct).Result;
                client.RegisterNotificationTemplateAsync(new NotificationTemplate { Id = "bye", AppId = appId, Subject = "Bye" }, Ct).Wait();

                var seen = server.Requests.ToArray();
                Assert.StartsWith("POST /api/v1.0/NotificationEvent.Raise { event: {", seen[0]);
                Assert.Contains("\"Recipient\":\"a@b.c\"", seen[0]);
                Assert.Equal($"GET /api/v1.0/NotificationTemplates(Id='welcome',AppId={appId},LanguageCode='en')", seen[1]);
                Assert.Equal("Hello", template.Subject);
                Assert.StartsWith("POST /api/v1.0/NotificationTemplates {", seen[2]);
                Assert.Contains("\"Subject\":\"Bye\"", seen[2]);
            }
        }

        class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] bytes) : base(bytes) { }
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 5));
        }

        [Fact]
        public void Crypto_marshaller_reads_content_that_arrives_a_few_bytes_at_a_time()
        {
            var crypto = new AesCryptoMarshaller(new TempStreamProvider(), "0123456789abcdef0123456789abcdef");
            var input = Encoding.UTF8.GetBytes("content that comes over the network in small pieces");
            var written = new MemoryStream();
            crypto.WriteAsync(new MemoryStream(input), Ct).Result.CopyTo(written);

            var read = crypto.ReadAsync(new TrickleStream(written.ToArray()), Ct).Result;
            Assert.Equal(input, new BinaryReader(read).ReadBytes(input.Length + 1));
        }

        [Fact]
        public void AuthorizationServiceClient_asks_for_tokens_under_the_path_of_the_service()
        {
            using (var server = new TestHttpServer((req, body) => (200, "{\"access_token\":\"a1\",\"refresh_token\":\"r1\",\"expires_in\":\"3600\"}")))
            {
                var client = new AuthorizationServiceClient(new AuthorizationClientOptions(new Uri(server.Uri, "identity"), "client1") { RetryCount = 0 });
                Assert.Equal("a1", client.GetTokenAsync("user", "pw", Ct).Result.Token);
                Assert.StartsWith("POST /identity/Token ", Assert.Single(server.Requests));
            }
        }

        [Fact]
        public void AuthorizationServiceClient_gets_refreshes_and_caches_tokens()
        {
            var expiresIn = "0";
            using (var server = new TestHttpServer((req, body) => body.Contains("password=bad")
                ? (400, "{\"error\":\"invalid_grant\"}")
                : (200, "{\"access_token\":\"a" + body.Length + "\",\"refresh_token\":\"r1\",\"expires_in\":\"" + expiresIn + "\"}")))
            {
                var client = new AuthorizationServiceClient(new AuthorizationClientOptions(server.Uri, "client1") { RetryCount = 0 });
                Assert.Throws<AuthorizationException>(() => { try { client.RetrieveTokenAsync(Ct).Wait(); } catch (AggregateException e) { throw e.InnerException; } });

                var first = client.GetTokenAsync("user", "pw", Ct).Result;
                expiresIn = "3600";
                var refreshed = client.RetrieveTokenAsync(Ct).Result;
                var cached = client.RetrieveTokenAsync(Ct).Result;
                var seen = server.Requests.ToArray();
                Assert.Equal(2, seen.Length);
                Assert.Contains("grant_type=password", seen[0]);
                Assert.Contains("username=user", seen[0]);
                Assert.Contains("grant_type=refresh_token", seen[1]);
                Assert.Contains("refresh_token=r1", seen[1]);
                Assert.NotEqual(first.Token, refreshed.Token);
                Assert.Same(refreshed, cached);

                Assert.Throws<AuthorizationException>(() => { try { client.GetTokenAsync("user", "bad", Ct).Wait(); } catch (AggregateException e) { throw e.InnerException; } });
            }
        }

        [Fact]
        public void Both_audit_clients_send_audit_events()
        {
            var metricId = Guid.NewGuid();
            using (var server = new TestHttpServer((req, body) => (201, "")))
            {
                new Brabefen.Cloud.Audit.Client.AuditServiceClient(new Brabefen.Cloud.Audit.Client.AuditClientOptions(server.Uri, new Tokens()))
                    .SendAuditEventAsync(new Brabefen.Cloud.Audit.Client.AuditEventDTO { MetricId = metricId, Action = "Redacted", Actor = "user" }, Ct).Wait();
                new Brabefen.Cloud.Audit.AuditFactory().CreateAppClient(server.Uri, Guid.NewGuid(), new RequestHandler())
                    .SendAuditEventAsync(Brabefen.Cloud.Audit.AuditServiceClient.CreateAuditEvent(metricId, "corr1", "user", "Deleted", "File", "42")).Wait();

                var seen = server.Requests.ToArray();
                Assert.All(seen, s => Assert.StartsWith("POST /api/v1.0/AuditEvents {", s));
                Assert.Contains("\"Action\":\"Redacted\"", seen[0]);
                Assert.Contains("\"Action\":\"Deleted\"", seen[1]);
                Assert.Contains("\"CorrelationId\":\"corr1\"", seen[1]);
                Assert.Contains(metricId.ToString(), seen[1]);
            }
        }

        [Fact]
        public void ValetClient_gets_bus_and_storage_tokens_and_checks_accounts()
        {
            using (var server = new TestHttpServer((req, body) =>
                req.Url.AbsolutePath.Contains("valet.new-token") && req.Url.AbsolutePath.Contains("buses") ? (200, "{\"value\":\"\\\"SharedAccessSignature sr=x&sig=y\\\"\"}")
                : req.Url.AbsolutePath.Contains("valet.new-token") ? (200, "{\"Signature\":\"BlobEndpoint=b;SharedAccessSignature=sv=1&sig=z\",\"Expiration\":\"2030-01-01T00:00:00Z\"}")
                : req.Url.AbsolutePath.Contains("acct2") ? (404, "")
                : (200, "{\"NameAvailable\":false}")))
            {
                var valet = new ValetClient(new ValetClientOptions(server.Uri, new Tokens()));
                Assert.Equal("SharedAccessSignature sr=x&sig=y", valet.GetSasTokenAsync("bus1", "sb://bus1/topic", TimeSpan.FromMinutes(5)).Result);
                var sas = valet.GetStorageAccountSasAsync("acct1", 3600, Ct).Result;
                Assert.Equal(2030, sas.Expiration.Year);
                Assert.True(valet.StorageAccountExistsAsync("acct1").Result);
                Assert.False(valet.StorageAccountExistsAsync("acct2").Result);

                var seen = server.Requests.ToArray();
                Assert.StartsWith("POST /api/v1.0/buses('bus1')/valet.new-token {tokenRequest: {forResourceUri:\"sb://bus1/topic\",lifespanInSeconds:300", seen[0]);
                Assert.Equal("POST /api/v1.0/storageaccounts('acct1')/valet.new-token {\"lifespanInSeconds\":3600}", seen[1]);
                Assert.Equal("POST /api/v1.0/storageaccounts('acct1')/valet.exists", seen[2]);
            }
        }

        [Fact]
        public void LicenseClient_against_the_refusing_licence_service_grants_nothing()
        {
            var port = TestHttpServer.FreePort();
            using (new RefusingLicenseServer($"http://127.0.0.1:{port}/"))
            {
                var client = new LicenseClient(new RequestConfig(new Uri($"http://127.0.0.1:{port}/")) { AccessToken = "tok" });
                var appId = Guid.NewGuid();
                Assert.False(client.HasApp(appId).Result);
                Assert.False(client.HasPermission(appId, Guid.NewGuid()).Result);
                Assert.False(client.HasFeature(appId, Guid.NewGuid()).Result);
                var ex = Assert.Throws<AggregateException>(() => client.GetTenancyLicenses("tenant1").Result);
                Assert.IsAssignableFrom<Brabefen.Cloud.Core.Server.Interfaces.ResponseException>(ex.InnerException);
            }
        }

        [Fact]
        public void LicenseClient_reads_app_manifests_into_their_interface_typed_parts()
        {
            var appId = Guid.NewGuid();
            var manifest = new Brabefen.Cloud.Core.Licensing.AppManifest { AppId = appId, AppName = "Redaction", AppVersion = new Version(1, 2) };
            manifest.Services.Add(new Brabefen.Cloud.Core.Licensing.App_Manifest.AppService { Name = "redact", RelativeUrl = "api/redact" });
            manifest.SecurableResources.Roles.Add(new Brabefen.Cloud.Core.Licensing.App_Manifest.AppRole { Name = "Admin" });
            var catalog = new[] { new Brabefen.Cloud.Core.Licensing.Client.Models.AppCatalogDTO { AppId = appId, AppVersion = manifest.AppVersion, AppName = "Redaction", AppManifest = manifest } };
            var json = Brabefen.Cloud.Core.Licensing.Client.Utilities.Serializer.ToJson(catalog);
            using (var server = new TestHttpServer((req, body) => (200, json)))
            {
                var read = new LicenseClient(new RequestConfig(server.Uri) { AccessToken = "tok" }).GetAvailableAppManifests().Result.Single();
                Assert.Equal(new[] { "GET /api/v1.0/AppCatalog" }, server.Requests);
                Assert.Equal(new Version(1, 2), read.AppVersion);
                Assert.Equal("api/redact", read.Services.Single().RelativeUrl);
                Assert.Equal("Admin", read.SecurableResources.Roles.Single().Name);
            }
        }

        [Fact]
        public void CreateLicenseClient_asks_for_the_user_context_tenant_and_is_refused()
        {
            var port = TestHttpServer.FreePort();
            var user = new UserContext();
            using (new RefusingLicenseServer($"http://127.0.0.1:{port}/"))
            {
                var client = new ClientBuilder().CreateLicenseClient(new Uri($"http://127.0.0.1:{port}/auth/"), new Uri($"http://127.0.0.1:{port}/"),
                    user, logger: new ComponentTraceEventProvider("LicenseTests"));
                var license = client.GetUserAppLicense(Guid.NewGuid()).Result;
                Assert.False(license.IsAllowed);
                Assert.Equal(Brabefen.Cloud.Core.Licensing.Client.Models.AppLicenseStatus.NoLicense, license.LicenseStatus);
            }
        }
    }
}
