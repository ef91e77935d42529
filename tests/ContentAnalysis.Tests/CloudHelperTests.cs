using System;
using System.IO;
using System.Linq;
using System.Text;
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
        public CloudHelperTests()
        {
            Settings.Load();
            var container = new UnityContainer();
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
    }
}
