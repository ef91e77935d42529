using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UpgradeObjects.Internal;
using UpgradeObjects.Lightweight;
using UpgradeObjects.Service;
using Xunit;

namespace Dorvetro.Tests
{
    /// <summary>
    /// An export service of an earlier version: it serves a backup set folder whose objects were saved in the
    /// older format (binary-serialized upgrade objects), only what the test calls.
    /// </summary>
    public class FolderExportService : MarshalByRefObject, IBackupSetExport
    {
        static object Load(string backupSetRoot, Guid backupSetGuid)
        {
            using (var stream = File.OpenRead(Path.Combine(backupSetRoot, backupSetGuid + ".bin")))
                return new BinaryFormatter().Deserialize(stream);
        }

        public Version GetVersion() { return new Version(3, 0); }
        public UpgradePartialBackupSetMetadata GetBackupSetMetadata(Guid backupSetGuid, string backupSetRoot) { return (UpgradePartialBackupSetMetadata)((object[])Load(backupSetRoot, backupSetGuid))[0]; }
        public Dictionary<Guid, UpgradePBSerializedObject> GetLightweightObjects(Guid backupSetGuid, string backupSetRoot) { return (Dictionary<Guid, UpgradePBSerializedObject>)((object[])Load(backupSetRoot, backupSetGuid))[1]; }
        public void EnableLogToDebugFile() { }
        public UpgradeInternalPBSerializedObject GetInternalObject(Guid backupSetGuid, string backupSetRoot, Guid objectId) { throw new NotSupportedException(); }
        public void ShutdownService() { }
        public List<UpgradePBWebApplication> GetBackupOperationUpgradeObjectTree(byte[] objectTree) { throw new NotSupportedException(); }
        public List<UpgradePBSerializedObject> GetRestoreOperationUpgradeObjectTree(byte[] objectTree) { throw new NotSupportedException(); }
        public Dictionary<string, object> GetBackupRequestUpgradeObjectTree(byte[] objectTree) { throw new NotSupportedException(); }
        public Dictionary<string, object> GetRestoreRequestUpgradeObjectTree(byte[] objectTree) { throw new NotSupportedException(); }
        public byte[] GetFileBinaryData(string backupSetRoot, Guid backupSetGuid, UpgradeIArchivableObject archivableObject) { throw new NotSupportedException(); }
    }

    /// <summary>Runs in its own AppDomain (each domain has its own remoting channels): publishes or reads.</summary>
    public class ExportHost : MarshalByRefObject
    {
        public void Publish(int port)
        {
            Broker.RegisterService(typeof(FolderExportService), new Uri(string.Format("tcp://127.0.0.1:{0}/", port)), typeof(IBackupSetExport).FullName);
        }

        public string[] Read(int port, Guid setGuid, string root, Guid webId)
        {
            var export = Broker.GetServiceInstance<IBackupSetExport>(new[] { new Uri(string.Format("tcp://127.0.0.1:{0}/", port)) });
            var metadata = export.GetBackupSetMetadata(setGuid, root);
            var web = (UpgradePBWeb)export.GetLightweightObjects(setGuid, root)[webId];
            return new[] { metadata.Name, metadata.StartDate.ToString("yyyy-MM-dd"), web.AbsoluteUrl };
        }
    }

    public class UpgradeObjectsTests
    {
        [Fact]
        public void OlderBackupSetIsReadThroughTheExportService()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(root);
            var setGuid = Guid.NewGuid();
            var web = new UpgradePBWeb { Id = Guid.NewGuid(), Name = "hr", Title = "HR", AbsoluteUrl = "http://intranet/hr", Webs = new List<UpgradePBWeb>() };
            using (var stream = File.Create(Path.Combine(root, setGuid + ".bin")))
                new BinaryFormatter().Serialize(stream, new object[]
                {
                    new UpgradePartialBackupSetMetadata { OperationGuid = setGuid, Name = "nightly", StartDate = new DateTime(2012, 5, 1) },
                    new Dictionary<Guid, UpgradePBSerializedObject> { { web.Id, web } },
                });

            int port = BrokerTests.FreePort();
            var server = BrokerTests.NewDomain("export-service");
            var client = BrokerTests.NewDomain("upgrading-service");
            try
            {
                ((ExportHost)server.CreateInstanceAndUnwrap(typeof(ExportHost).Assembly.FullName, typeof(ExportHost).FullName)).Publish(port);
                var reader = (ExportHost)client.CreateInstanceAndUnwrap(typeof(ExportHost).Assembly.FullName, typeof(ExportHost).FullName);

                Assert.Equal(new[] { "nightly", "2012-05-01", "http://intranet/hr" }, reader.Read(port, setGuid, root, web.Id));
            }
            finally
            {
                AppDomain.Unload(server);
                AppDomain.Unload(client);
            }
        }
    }
}
