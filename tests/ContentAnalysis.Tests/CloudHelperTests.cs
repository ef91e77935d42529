using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Configuration;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using Brabefen.Cloud.Core.Server.Utilities;
using Brabefen.ContentAnalysis.CloudHelper;
using Microsoft.Practices.Unity;
using Xunit;

namespace ContentAnalysis.Tests
{
    public class CloudHelperTests
    {
        private readonly UnityContainer container = new UnityContainer();

        public CloudHelperTests()
        {
            Settings.Load();
            container.RegisterType<IConfigurationManager, LocalConfigurationManager>(new InjectionConstructor());
            container.RegisterType<ITraceEventProvider, Brabefen.Cloud.Core.Server.Instrumentation.ComponentTraceEventProvider>();
            container.RegisterType<ITraceManager, TraceManager>(new ContainerControlledLifetimeManager());
            container.RegisterType<IFileStorageProvider, FileSystemStorage>();
            container.RegisterType<ICoreServiceFactory, CoreServiceFactory>(new InjectionConstructor(container));
            CoreFactory.Instance.SetCoreFactory(container);
        }

        [Fact]
        public void StorageFilesGoIntoAnAesZipAndComeBackOut()
        {
            var tenant = "t" + Guid.NewGuid().ToString("N");
            var helper = new CloudCoreHelper();
            helper.WriteFileOnStorageLocation(Encoding.UTF8.GetBytes("first words"), Path.Combine("in", "a.txt"), tenant);
            helper.WriteFileOnStorageLocation(Encoding.UTF8.GetBytes("second words"), Path.Combine("in", "b.txt"), tenant);
            Assert.Equal(new[] { "a.txt", "b.txt" }, helper.GetAllFiles("in", tenant).Select(f => (string)f.GetName()).OrderBy(n => n));

            var archive = Path.Combine("out", "models.zip");
            helper.CreateArchiveFile(archive, "in", tenant, "secret");
            using (var zip = Ionic.Zip.ZipFile.Read(helper.GetMemoryStreamFromStorageLocation(tenant, archive)))
                Assert.All(zip, e => Assert.Equal(Ionic.Zip.EncryptionAlgorithm.WinZipAes256, e.Encryption));

            helper.ExtractArchiveFile(archive, tenant, "secret");
            using (var reader = new StreamReader(helper.GetMemoryStreamFromStorageLocation(tenant, Path.Combine("out", "b.txt"))))
                Assert.Equal("second words", reader.ReadToEnd());
            Assert.ThrowsAny<Exception>(() => helper.ExtractArchiveFile(archive, tenant, "wrong"));
        }
    
        /// <summary>File system storage whose folder deletion and creation end a moment after the call, as a remote store's do.</summary>
        public class DeferredFolderStorage : FileSystemStorage, IFileStorageProvider
        {
            public static readonly System.Collections.Concurrent.ConcurrentQueue<Task> Pending = new System.Collections.Concurrent.ConcurrentQueue<Task>();
            public DeferredFolderStorage(string storageScope, IConfigurationManager config, ITraceEventProvider logger) : base(storageScope, config, logger) { }
            Task IFileStorageProvider.DeleteFolderAsync(string path, CancellationToken cancellationToken) => Defer(() => DeleteFolder(path));
            Task IFileStorageProvider.CreateFolderAsync(string path, CancellationToken cancellationToken) => Defer(() => CreateFolder(path));
            private static Task Defer(Action action)
            {
                var task = Task.Delay(200).ContinueWith(_ => action());
                Pending.Enqueue(task);
                return task;
            }
        }

        [Fact]
        public void EnsureStorageFolderEmptiesAnExistingFolderAndKeepsIt()
        {
            container.RegisterType<IFileStorageProvider, DeferredFolderStorage>();
            var tenant = "t" + Guid.NewGuid().ToString("N");
            var helper = new CloudCoreHelper();
            helper.WriteFileOnStorageLocation(Encoding.UTF8.GetBytes("old words"), Path.Combine("Corpus", "a.txt"), tenant);

            helper.EnsureStorageFolder("Corpus", tenant, true);
            Task.WaitAll(DeferredFolderStorage.Pending.ToArray());

            Assert.True(CoreFactory.Instance.GetCoreFactory().GetFileStorageProvider(tenant).FolderExists("Corpus"));
            Assert.Empty(helper.GetAllFiles("Corpus", tenant));
        }

        [Fact]
        public void MailNotificationIsRaisedThroughTheNotificationClient()
        {
            using (var service = new CloudCore.Tests.TestHttpServer((req, body) => (200, "")))
            {
                var user = new FauxUserContextProvider { AccessToken = "token-1", AccessTokenExpiryUtc = DateTime.UtcNow.AddHours(1), ClientId = "ca" };
                var auth = new Brabefen.Cloud.Client.AuthenticationServiceClient("ca", service.Uri, user);
                container.RegisterInstance<Brabefen.Cloud.Notification.INotificationClient>(new Brabefen.Cloud.Notification.NotificationClient(
                    new Brabefen.Cloud.Notification.NotificationClientOptions(service.Uri, auth)));

                new CloudCoreHelper().SendMailNotification("ann@example.com", "JobCompleted",
                    new System.Collections.Generic.Dictionary<string, object> { { "JobName", "Nightly" } }).Wait();

                Assert.True(service.Requests.TryDequeue(out var request));
                Assert.StartsWith("POST /api/v1.0/NotificationEvent.Raise", request);
                Assert.Contains("ann@example.com", request);
                Assert.Contains("Nightly", request);
            }
        }
    }
}
