using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Configuration;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Infrastructure;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Services;
using Brabefen.Cloud.HierarchicalStorage.DataLayer.Repositories;
using Brabefen.Cloud.Marshalling;
using Brabefen.Cloud.Client;
using Microsoft.Practices.Unity;
using Xunit;

namespace WebServices.Tests
{
    public class HierarchicalStorageTests
    {
        internal class Tenant : IUserContextProvider
        {
            public bool ContextIsKnown() => true;
            public string CurrentTenant => "TestTenant";
            public string Language => "English";
            public string UserName => "tester";
            public Guid UserId => Guid.Empty;
            public Guid SessionId => Guid.Empty;
            public System.Collections.Generic.List<Guid> UserRoles => new System.Collections.Generic.List<Guid>();
            public string CorrelationId => null;
            public bool IsUserInRole(Guid roleId) => false;
            public string ClientId => null;
            public string RefreshToken => null;
            public string AccessToken => null;
            public DateTime AccessTokenExpiryUtc => DateTime.MaxValue;
        }

        internal class StaticToken : ITokenProvider, IAccessToken
        {
            public DateTime Expiry { get; set; } = DateTime.MaxValue;
            public string RefreshToken { get; set; }
            public string Token { get; set; } = "token";
            public string ClientId { get; set; }
            public Task<IAccessToken> RetrieveTokenAsync(CancellationToken cancellationToken) => Task.FromResult<IAccessToken>(this);
        }

        [Fact]
        public async Task SavedFile_IsStoredZippedAndEncrypted_AndReadBackUnchanged()
        {
            var container = new UnityContainer();
            container.AddNewExtension<BusinessLayerModule>();
            var config = new LocalConfigurationManager();
            var logger = new ComponentTraceEventProvider("FileStorageComponent");
            var files = new FileStorageFactory(config, logger);
            var mapper = new MapperConfiguration(c => c.AddProfile(container.Resolve<Profile>("BusinessLayerAutoMapperProfile"))).CreateMapper();
            var service = new HierarchicalStorageService(new HierarchicalStorageRepositoryFactory(logger, new Brabefen.Cloud.Core.Web.NoRetryPolicy(), config, mapper),
                mapper, new Tenant(), files, container.Resolve<IMarshallingPipelineFactory>());
            var content = Enumerable.Range(0, 20000).Select(i => (byte)(i % 7)).ToArray();
            var path = Path.Combine("Jobs", "2026", "1", "2", Guid.NewGuid().ToString());

            await service.SaveFileAsync(path, new MemoryStream(content), CancellationToken.None);

            var stored = File.ReadAllBytes(Path.Combine(config.GetSetting("FileSystemStorageRoot"), "TestTenant", path));
            Assert.NotEqual(content.Take(64), stored.Take(64));
            Assert.True(stored.Length < content.Length);
            var read = new MemoryStream();
            (await service.GetFileAsync(path, CancellationToken.None)).CopyTo(read);
            Assert.Equal(content, read.ToArray());
        }

        [Fact]
        public void WindowsUser_IsInTheRolesOfItsContextOnly()
        {
            var user = new Brabefen.Cloud.HierarchicalStorage.Service.WinUserContextProvider();

            Assert.True(user.IsUserInRole(Brabefen.Cloud.Core.Server.Constants.SystemRoles.TenantAdmins));
            Assert.False(user.IsUserInRole(Brabefen.Cloud.Core.Server.Constants.SystemRoles.Operators));
        }

        internal static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
