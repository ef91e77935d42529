using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Brabefen.Cloud.Audit.Client;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Instrumentation;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.Cloud.HierarchicalStorage.Client.Contracts;
using Brabefen.Cloud.RedactionService.App_Start;
using Brabefen.ContentAnalysis.ResultsService.Client.Contracts;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.WebApi;
using Xunit;

namespace Redaction.Tests
{
    /// <summary>The Redaction service's routes (WebApiConfig) and controller in memory, with the storage and results services faked.</summary>
    public class ServiceTests : IDisposable
    {
        private static readonly Guid StorageId = Guid.NewGuid();
        private readonly HttpServer _server;

        private class Storage : IHierarchicalStorageServiceClient
        {
            public Task<HierarchicalStorageDto> SaveFileAsync(SavedFile savedFile, CancellationToken cancellationToken) => throw new NotSupportedException();
            public Task<Stream> GetFileAsync(Guid storageId, CancellationToken cancellationToken)
                => Task.FromResult<Stream>(storageId == StorageId ? new MemoryStream(Documents.Make("docx", "Top SECRET plan")) : null);
            public void Dispose() { }
        }

        private class Results : IResultsServiceClient
        {
            public Task<FileRetentionDto> GetRetentionInfoAsync(int fileId, CancellationToken cancellationToken)
                => Task.FromResult(new FileRetentionDto { FileId = fileId, StorageId = StorageId, FileType = fileId == 8 ? ".exe" : "docx" });
            public void Dispose() { }
        }

        private class Audit : IAuditServiceClient
        {
            public Task SendAuditEventAsync(AuditEventDTO dto, CancellationToken cancellationToken) => Task.CompletedTask;
        }

        public ServiceTests()
        {
            var container = new UnityContainer();
            container.RegisterType<ITraceEventProvider, ComponentTraceEventProvider>();
            container.RegisterInstance<ITraceManager>(new TraceManager(new CoreServiceFactory(container)));
            container.RegisterInstance<IUserContextProvider>(new ClaimsUserContextProvider());
            container.RegisterInstance<IHierarchicalStorageServiceClient>(new Storage());
            container.RegisterInstance<IResultsServiceClient>(new Results());
            container.RegisterInstance<IAuditServiceClient>(new Audit());
            var config = new HttpConfiguration { DependencyResolver = new UnityDependencyResolver(container) };
            WebApiConfig.Register(config);
            _server = new HttpServer(config);
        }

        public void Dispose() => _server.Dispose();

        private HttpResponseMessage Post(string json)
        {
            using (var client = new HttpClient(_server, false))
                return client.PostAsync("http://127.0.0.1/api/v1.0/Redaction", new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        [Fact]
        public void Post_ReturnsTheStoredFile_WithTheWishlistMasked()
        {
            var response = Post("{\"FileId\":7,\"Wishlist\":[\"secret\"],\"Character\":\"#\"}");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var text = Documents.Read("docx", response.Content.ReadAsByteArrayAsync().Result);
            Assert.Contains("Top ##### plan", text);
            Assert.DoesNotContain("SECRET", text);
        }

        [Theory]
        [InlineData("{\"FileId\":7,\"Wishlist\":[]}", "Wishlist should not be empty")]
        [InlineData("{\"FileId\":7,\"Wishlist\":[\"a\"],\"Color\":\"NoSuchColour\"}", "Unsupported color")]
        [InlineData("{\"FileId\":7,\"Wishlist\":[\"a\"],\"Character\":\"x\"}", "Unsupported character")]
        [InlineData("{\"FileId\":8,\"Wishlist\":[\"a\"]}", "Unsupported file type 'exe'")]
        public void Post_BadOptions_AnswersBadRequest(string json, string message)
        {
            var response = Post(json);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains(message, response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void UnknownRoute_AnswersNotFound()
        {
            using (var client = new HttpClient(_server, false))
            {
                var response = client.GetAsync("http://127.0.0.1/api/nothing").Result;
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.Contains("No resource found at GET /api/nothing", response.Content.ReadAsStringAsync().Result);
            }
        }
    }
}
