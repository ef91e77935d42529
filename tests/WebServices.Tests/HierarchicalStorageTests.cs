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
using Brabefen.Cloud.HierarchicalStorage.Client;
using Brabefen.Cloud.HierarchicalStorage.Client.Contracts;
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

        private class StaticToken : ITokenProvider, IAccessToken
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
        /// <summary>098 against a listener that reads the request as the service's controller does (form fields by name,
        /// one file) and answers as it does.</summary>
        [Fact]
        public async Task Client_SavesFileAsMultipartForm_AndGetsItBack()
        {
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            byte[] stored = null;
            System.Collections.Generic.Dictionary<string, string> form = null;
            var server = Task.Run(async () =>
            {
                for (int i = 0; i < 2; i++)
                {
                    var context = await listener.GetContextAsync();
                    var response = context.Response;
                    byte[] body;
                    Assert.Equal("Bearer token", context.Request.Headers["Authorization"]);
                    if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/api/v1.0/HierarchicalStorage")
                    {
                        var content = new StreamContent(context.Request.InputStream);
                        content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType);
                        var parts = await content.ReadAsMultipartAsync();
                        form = parts.Contents.Where(p => p.Headers.ContentDisposition.FileName == null)
                            .ToDictionary(p => p.Headers.ContentDisposition.Name.Trim('"'), p => p.ReadAsStringAsync().Result);
                        stored = await parts.Contents.Single(p => p.Headers.ContentDisposition.FileName != null).ReadAsByteArrayAsync();
                        body = System.Text.Encoding.UTF8.GetBytes("{\"@odata.context\":\"x\",\"Id\":\"" + form["StorageId"] + "\",\"FileSize\":" + stored.Length + "}");
                        response.ContentType = "application/json";
                    }
                    else
                        body = context.Request.Url.AbsolutePath.EndsWith("(" + form?["StorageId"] + ")") ? stored : new byte[0];
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                }
            });
            try
            {
                var client = new HierarchicalStorageServiceClient(new HierarchicalStorageServiceClientOptions(new Uri($"http://127.0.0.1:{port}"), new StaticToken()) { DefaultFolderName = "Jobs" });
                var content = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
                var id = Guid.NewGuid();
                var jobId = Guid.NewGuid();

                var saved = await client.SaveFileAsync(new SavedFile("a.bin", new MemoryStream(content)) { StorageId = id, JobId = jobId }, CancellationToken.None);
                var read = new MemoryStream();
                (await client.GetFileAsync(id, CancellationToken.None)).CopyTo(read);

                Assert.Equal(id, saved.Id);
                Assert.Equal(content.Length, saved.FileSize);
                Assert.Equal("Jobs", form["DefaultFolderName"]);
                Assert.Equal(jobId.ToString(), form["JobId"]);
                Assert.Equal(content, read.ToArray());
                await server;
            }
            finally
            {
                listener.Close();
            }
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
