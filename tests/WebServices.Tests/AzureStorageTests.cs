using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Brabefen.Cloud.Core.Server.Configuration;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.FileStorage.Azure;
using Brabefen.Cloud.FileStorage.Azure.Interfaces;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Infrastructure;
using Brabefen.Cloud.HierarchicalStorage.BusinessLayer.Services;
using Brabefen.Cloud.HierarchicalStorage.DataLayer.Repositories;
using Brabefen.Cloud.Marshalling;
using Microsoft.Practices.Unity;
using Xunit;

namespace WebServices.Tests
{
    /// <summary>The cloud mode's storage: 062's file methods over 011's Azure blob storage, against Azurite's blob service
    /// on 127.0.0.1:48732 (App.config's AzureBlobEndpointFormat), installed by `npm ci --prefix tests/Cloud.Tests/azurite`.</summary>
    public class AzureStorageTests : IClassFixture<AzureStorageTests.Azurite>
    {
        public sealed class Azurite : Cloud.Tests.AzuriteFixture { public Azurite() : base(48732) { } }

        private const string Account = "devstoreaccount1";

        // Azurite's well-known development account: an account SAS, as the valet hands one out.
        private class AccountSas : IAzureStorageTokenProvider, ITenancyStorageResolver, IRetryFactory
        {
            public Task<string> GetTokenAsync(string storageAccount, CancellationToken cancellationToken)
            {
                var expiry = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
                var toSign = string.Join("\n", Account, "rwdlac", "b", "sco", "", expiry, "", "https,http", "2016-05-31", "");
                var key = Convert.FromBase64String("Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==");
                var sig = Convert.ToBase64String(new HMACSHA256(key).ComputeHash(Encoding.UTF8.GetBytes(toSign)));
                return Task.FromResult($"?sv=2016-05-31&ss=b&srt=sco&sp=rwdlac&se={Uri.EscapeDataString(expiry)}&spr=https,http&sig={Uri.EscapeDataString(sig)}");
            }

            public Task<string> GetStorageAccountFromTenantAsync(string tenantName, CancellationToken cancellationToken) => Task.FromResult(Account);

            public IRetryPolicy GetRetryPolicy(string name, int retryCount, TimeSpan a, TimeSpan b, TimeSpan c, TimeSpan d, TimeSpan e) => new NoRetryPolicy();
        }

        [Fact]
        public async Task CloudMode_SavedFileGoesEncodedToTheTenantsBlobStorage_AndReadsBackUnchanged()
        {
            var container = new UnityContainer();
            container.AddNewExtension<BusinessLayerModule>();
            var sas = new AccountSas();
            var blobs = new AzureFileStorageFactory(sas, sas, sas);
            var config = new LocalConfigurationManager();
            var logger = new ComponentTraceEventProvider("FileStorageComponent");
            var mapper = new MapperConfiguration(c => c.AddProfile(container.Resolve<Profile>("BusinessLayerAutoMapperProfile"))).CreateMapper();
            var service = new HierarchicalStorageService(new HierarchicalStorageRepositoryFactory(logger, new NoRetryPolicy(), config, mapper),
                mapper, new HierarchicalStorageTests.Tenant(), blobs, container.Resolve<IMarshallingPipelineFactory>());
            var content = Enumerable.Range(0, 30000).Select(i => (byte)(i % 11)).ToArray();
            var path = "Jobs/2026/1/2/" + Guid.NewGuid();

            await service.SaveFileAsync(path, new MemoryStream(content), CancellationToken.None);

            var stored = await blobs.GetFileStorageProvider("TestTenant").GetFileAsync(path, CancellationToken.None);
            Assert.True(stored.GetSize() < content.Length);
            var read = new MemoryStream();
            (await service.GetFileAsync(path, CancellationToken.None)).CopyTo(read);
            Assert.Equal(content, read.ToArray());
        }
    }
}
