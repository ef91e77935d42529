using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.Core.Server.Repositories;
using Brabefen.Cloud.Platform.Contracts;
using Microsoft.Practices.Unity;
using PlatformApis;
using Xunit;

namespace Platforms.Tests
{
    /// <summary>The core as a service starts it (ContainerBootstrapper, which loads the platform registrations of
    /// platforms.unity.config), its discovery service, and the platform API stand-in at PlatformApisUri, both on 127.0.0.1;
    /// connections and issuers are kept in memory.</summary>
    public sealed class PlatformFixture : IDisposable
    {
        public readonly IUnityContainer Container = new UnityContainer();
        public readonly PlatformApiServer Apis;
        private readonly HttpListener _discovery = new HttpListener();

        public PlatformFixture()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            if (Directory.Exists("apidata")) Directory.Delete("apidata", true);
            var discovery = ConfigurationManager.AppSettings["DiscoveryServiceUrl"];
            _discovery.Prefixes.Add(discovery);
            _discovery.Start();
            Task.Run(() => AnswerDiscovery(discovery));
            Apis = new PlatformApiServer(ConfigurationManager.AppSettings["PlatformApisUri"], "apidata");
            Apis.AddTlsPrefix(ConfigurationManager.AppSettings["PlatformApisTlsUri"]);
            Apis.Start();

            ContainerBootstrapper.ConfigureTestContainer(Container);
            // the connectors' metrics are sent for this tenant
            Container.RegisterInstance<ITenantProvider>(new FauxTenantProvider("core"));
            var log = Factory.GetTraceManager().EntityStorageComponent;
            var connections = new CloudConnectionManager(Factory,
                new CloudConnectionIssuerRepository(new SimpleEntityRepository<CloudConnectionIssuer>(new CloudCore.Tests.MemoryStorage<CloudConnectionIssuer>(), log)),
                new CloudConnectionRepository(new SimpleEntityRepository<CloudConnection>(new CloudCore.Tests.MemoryStorage<CloudConnection>(), log)));
            Container.RegisterInstance<ICloudConnectionManager>(connections);
            Container.RegisterInstance<ICloudConnectionRepository>(connections);
            Container.RegisterInstance<ICloudConnectionIssuerRepository>(connections);
        }

        public ICoreServiceFactory Factory => Container.Resolve<ICoreServiceFactory>();

        public IPlatform GetPlatform(PlatformType type) => Container.Resolve<IPlatformFactory>().GetPlatform(type);

        /// <summary>An issuer of the platform whose token endpoint is the stand-in's.</summary>
        public CloudConnectionIssuer AddIssuer(PlatformType type, string tokenPath)
        {
            var issuer = new CloudConnectionIssuer
            {
                Id = Guid.NewGuid(), Name = type.ToString(), Platform = (int)type, RegisteredClientId = "client", RegisteredClientSecret = "secret",
                TokenUri = ConfigurationManager.AppSettings["PlatformApisUri"] + tokenPath, Tenant = "core",
            };
            Factory.GetConnectionManager().AddIssuer(issuer);
            return issuer;
        }

        private async Task AnswerDiscovery(string discovery)
        {
            var body = Encoding.UTF8.GetBytes("{\"value\":[{\"Name\":\"IdentityService\",\"Url\":\"" + discovery + "identity\",\"IsActive\":true}," +
                "{\"Name\":\"MetricService\",\"Url\":\"" + discovery + "metrics\",\"IsActive\":true}]}");
            while (_discovery.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _discovery.GetContextAsync(); } catch { return; }
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            Apis.Dispose();
            try { _discovery.Stop(); _discovery.Close(); } catch { }
            try { Directory.Delete(Apis.DataFolder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("platforms")]
    public class PlatformCollection : ICollectionFixture<PlatformFixture> { }
}
