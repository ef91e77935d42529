using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Brabefen.Cloud.AppInsights;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Repositories;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.Utilities.ExternalOAuthClient;
using Brabefen.Cloud.Messaging;
using Brabefen.Cloud.Messaging.AzureServiceBus;
using Brabefen.Cloud.Platform.Contracts;
using Brabefen.Cloud.Valet.Contracts;
using Microsoft.Practices.Unity;
using Xunit;

namespace CloudCore.Tests
{
    /// <summary>A connector as the platform plug-ins are: PlatformBase plus the platform's own half.</summary>
    public class TestPlatform : PlatformBase
    {
        public TestPlatform(ITraceEventProvider logger, ICloudConnectionRepository connections, ICloudConnectionIssuerRepository issuers)
            : base(logger, connections, issuers) { }

        public override PlatformType PlatformType => PlatformType.Box;
        public override IReadOnlyDictionary<PlatformCapabilities, bool> Capabilities => new Dictionary<PlatformCapabilities, bool>();
        public override Task<IPlatformSession> CreateSessionAsync(ICloudConnection cn) => throw new NotSupportedException();
        public Task<ICloudConnection> RefreshAsync(ICloudConnection cn) => RefreshAccessTokenImplAsync(cn);
    }

    class RecordingValet : IValetClient
    {
        public readonly List<string> Calls = new List<string>();
        public Task<string> GetSasTokenAsync(string busId, string appliesTo, TimeSpan timeout)
        {
            Calls.Add("sas " + busId);
            var expiry = DateTimeOffset.UtcNow.Add(timeout).ToUnixTimeSeconds();
            return Task.FromResult($"SharedAccessSignature sr={Uri.EscapeDataString(appliesTo)}&sig=x&se={expiry}&skn=send");
        }
        public Task<string> ProvisionServiceBusNamespaceAsync(string busId) { Calls.Add("provision " + busId); return Task.FromResult(busId); }
        public Task DeprovisionServiceBusNamespaceAsync(string busId) { Calls.Add("deprovision " + busId); return Task.CompletedTask; }
        public Task<string> EnsureServiceBusNamespaceAsync(string busId, bool forceRemoteCheck) { Calls.Add("ensure " + busId); return Task.FromResult(busId); }
        public Task<bool> ServiceBusNamespaceExistsAsync(string busId, bool forceRemoteCheck) { Calls.Add("exists " + busId); return Task.FromResult(true); }
        public Task<SasDTO> GetStorageAccountSasAsync(string accountName, long lifespanInSeconds, System.Threading.CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    class SmtpSettings : IMailSettings
    {
        public string SmtpServer => "127.0.0.1";
        public int SmtpPort { get; set; }
        public string SmtpUsername => "";
        public string SmtpPwd => "";
        public bool SmtpUseSsl => false;
        public bool SmtpRequireAuthentication => false;
    }

    [Collection("core")]
    public class ServiceTests
    {
        private readonly CoreFixture _core;
        private static ITraceEventProvider Log => new AppInsightTraceEventProvider("tests", new AppInsightsClient());

        public ServiceTests(CoreFixture core) { _core = core; }

        /// <summary>A one-mail SMTP server on 127.0.0.1 that returns what it was sent.</summary>
        private static Task<string> AcceptOneMail(TcpListener listener)
        {
            return Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream))
                using (var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" })
                {
                    var mail = new List<string>();
                    writer.WriteLine("220 localhost ESMTP");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        mail.Add(line);
                        var verb = line.Split(' ')[0].ToUpperInvariant();
                        if (verb == "DATA")
                        {
                            writer.WriteLine("354 go ahead");
                            while ((line = reader.ReadLine()) != null && line != ".") mail.Add(line);
                            writer.WriteLine("250 queued");
                        }
                        else if (verb == "QUIT") { writer.WriteLine("221 bye"); break; }
                        else writer.WriteLine("250 ok");
                    }
                    return string.Join("\n", mail);
                }
            });
        }

        [Fact]
        public async Task EmailManager_SendsOverSmtp()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var received = AcceptOneMail(listener);
                var email = new Email(new List<string> { "ann@example.test" }, "core@example.test", "Job done", "Your copy finished.", false, null);

                new EmailManager(_core.Factory).SendEmail(email, new SmtpSettings { SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port });

                Assert.Same(received, await Task.WhenAny(received, Task.Delay(15000)));
                Assert.Contains("RCPT TO:<ann@example.test>", received.Result);
                Assert.Contains("Subject: Job done", received.Result);
                Assert.Contains("Your copy finished.", received.Result);
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public async Task PlatformFactory_ResolvesByName_AndPlatformBaseClaimsAndRefreshesTokens()
        {
            var issuerId = Guid.NewGuid();
            using (var tokens = new TestHttpServer((req, body) => body.Contains("grant_type=authorization_code") && body.Contains("code=abc")
                ? (200, "{\"access_token\":\"at1\",\"refresh_token\":\"rt1\",\"expires_in\":\"3600\"}")
                : body.Contains("grant_type=refresh_token") && body.Contains("refresh_token=rt1")
                    ? (200, "{\"access_token\":\"at2\",\"expires_in\":\"60\"}")
                    : (400, "{\"error\":\"invalid_grant\",\"error_description\":\"bad code\"}")))
            {
                var issuers = new CloudConnectionIssuerRepository(new SimpleEntityRepository<CloudConnectionIssuer>(new MemoryStorage<CloudConnectionIssuer>(), Log));
                var issuer = new CloudConnectionIssuer { Id = issuerId, Name = "box", TokenUri = tokens.Uri + "token", RegisteredClientId = "cid", RegisteredClientSecret = "secret", Platform = (int)PlatformType.Box };
                issuers.AddIssuer(issuer);
                var child = _core.Container.CreateChildContainer();
                child.RegisterInstance<ICloudConnectionIssuerRepository>(issuers);
                child.RegisterInstance<ICloudConnectionRepository>(new CloudConnectionRepository(new SimpleEntityRepository<CloudConnection>(new MemoryStorage<CloudConnection>(), Log)));
                child.RegisterType<IPlatform, TestPlatform>("Box");

                var platform = (TestPlatform)new PlatformFactory(child).GetPlatform(PlatformType.Box);

                var connection = await platform.ClaimAccessToken(issuer, "abc");
                Assert.Equal("at1", connection.AccessToken);
                Assert.Equal(issuerId, connection.Issuer);
                Assert.True(connection.ExpiryDate > DateTime.UtcNow.AddMinutes(50));
                await Assert.ThrowsAsync<PlatformException>(() => platform.ClaimAccessToken(issuer, "wrong"));

                var stored = new CloudConnection { Id = Guid.NewGuid(), Issuer = issuerId, RefreshToken = "rt1", Owner = "ann" };
                var refreshed = await platform.RefreshAsync(stored);
                Assert.Equal("at2", refreshed.AccessToken);
                Assert.Equal("rt1", refreshed.RefreshToken);
                Assert.Throws<ResolutionFailedException>(() => new PlatformFactory(child).GetPlatform(PlatformType.Google));
            }
        }

        [Fact]
        public void CloudConnectionRepository_KeepsSharedConnectionsToTheCallersTenant()
        {
            var owner = "ann-" + Guid.NewGuid().ToString("N");
            var repository = new CloudConnectionRepository(new SimpleEntityRepository<CloudConnection>(new MemoryStorage<CloudConnection>(), Log));
            repository.AddConnection(new CloudConnection { Id = Guid.NewGuid(), Owner = owner, Tenant = "contoso", Name = "mine" });
            repository.AddConnection(new CloudConnection { Id = Guid.NewGuid(), Owner = owner, Tenant = "fabrikam", Name = "other tenant" });

            var all = repository.GetUserConnectionsIncludeShared(owner, "contoso", new List<Guid>(), includeInactive: true, includeIncomplete: true);

            Assert.Equal(new[] { "mine" }, all.Select(c => c.Name));
        }

        [Fact]
        public async Task AzureBusProvider_ProvisionsNamespacesThroughTheValet()
        {
            var valet = new RecordingValet();
            var provider = new AzureBusProvider(valet, "Test");

            await provider.ProvisionBusAsync(WellKnownBusNames.BrabefenCloudServices, BusLayer.Domain);
            Assert.True(await provider.BusExistsAsync("MCS", BusLayer.Domain, true));
            await provider.DeprovisionBusAsync("mcs", BusLayer.Enterprise);

            Assert.Equal(new[] { "provision domain-mcs-test", "exists domain-mcs-test", "deprovision enterprise-mcs-test" }, valet.Calls);
        }

        public class OrderPlaced { public string Number { get; set; } }

        class Collect : IAsyncMessageHandler<OrderPlaced>
        {
            public readonly BlockingCollection<string> Got = new BlockingCollection<string>();
            public Task HandleAsync(OrderPlaced payload) { Got.Add(payload.Number); return Task.CompletedTask; }
        }

        [Fact]
        public async Task AzureBusSession_PublishesToTheTenantsSubscriptions()
        {
            var valet = new RecordingValet();
            var provider = new AzureBusProvider(valet, "test");
            var contoso = await provider.GetBusSessionAsync("mcs", BusLayer.Domain, "contoso");
            var fabrikam = await provider.GetBusSessionAsync("mcs", BusLayer.Domain, "fabrikam");
            var handler = new Collect();

            await ((IConsumeMessages)contoso).SubscribeAsync(new SubscriptionDescriptor<OrderPlaced> { Name = "billing", Tenant = "contoso" }, handler);
            Assert.True(await ((IConsumeMessages)contoso).HasSubscriptionAsync<OrderPlaced>("billing"));
            await ((IPublishMessages)fabrikam).PublishMessageAsync(new OrderPlaced { Number = "F-1" });   // other tenant: filtered out
            await ((IPublishMessages)contoso).PublishMessageAsync(new OrderPlaced { Number = "C-1" });

            Assert.True(handler.Got.TryTake(out var number, 10000));
            Assert.Equal("C-1", number);
            Assert.False(handler.Got.TryTake(out _, 300));
            Assert.Contains("sas domain-mcs-test", valet.Calls);
            var subscription = (await ((IConsumeMessages)contoso).EnumerateSubscriptionsAsync<OrderPlaced>()).Single();
            Assert.Equal("contoso", subscription.Tenant);
            await ((IConsumeMessages)contoso).UnsubscribeAsync<OrderPlaced>("billing");
            Assert.False(await ((IConsumeMessages)contoso).HasSubscriptionAsync<OrderPlaced>("billing"));
        }

        public class AccountOpened { }

        class Ignore : IAsyncMessageHandler<AccountOpened>
        {
            public Task HandleAsync(AccountOpened payload) => Task.CompletedTask;
        }

        [Fact]
        public async Task AzureBusSession_EnumeratesATenantWithAnApostrophe()
        {
            var provider = new AzureBusProvider(new RecordingValet(), "test");
            var session = (IConsumeMessages)await provider.GetBusSessionAsync("mcs", BusLayer.Domain, "o'neil");

            await session.SubscribeAsync(new SubscriptionDescriptor<AccountOpened> { Name = "audit", Tenant = "o'neil" }, new Ignore());
            Assert.Equal("o'neil", (await session.EnumerateSubscriptionsAsync<AccountOpened>()).Single().Tenant);
            await session.UnsubscribeAsync<AccountOpened>("audit");
        }
    }
}
