using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Alphaleonis.Win32.Vss;
using Melretro.Dorvetro.Service.Backup;
using Melretro.Dorvetro.Service.Backup.VSS;
using Melretro.Dorvetro.Service.Backup.VSS.Backup;
using Melretro.Dorvetro.Service.Backup.VSS.Restore;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.IO;
using Xunit;
using BackupServer = Melretro.Dorvetro.Service.Backup.BackupServer;
using VssBackupType = Melretro.Dorvetro.Shared.VssBackupType;
using VssRestoreType = Melretro.Dorvetro.Shared.VssRestoreType;
using VssComponentType = Melretro.Dorvetro.Shared.VssComponentType;

namespace Backup.Tests
{
    [Collection("service")]
    public class VssTests : IDisposable
    {
        private readonly RunningService running;
        private readonly List<string> backupRoots = new List<string>();

        public VssTests(RunningService running)
        {
            this.running = running;
        }

        public void Dispose()
        {
            foreach (string root in backupRoots)
                Directory.Delete(root, true);
        }

        /// <summary>The service loaded PBVSSBackup.dll by file name and started it, which serves IVssBackupService.</summary>
        [Fact]
        public void VssProviderLoadedByFileNameServesIVssBackupService()
        {
            IVssBackupService vss = VssBackupServiceBroker.GetProxy(running.Host.Endpoint);
            Assert.Empty(vss.GetVssBackupSets(new List<VssBackupSetRequest>()));
        }

        /// <summary>A VSS backup of a writer's component snapshots it through VSS and the service lists the set.</summary>
        [Fact]
        public void VssBackupSnapshotsTheComponentAndTheServiceListsTheBackupSet()
        {
            SharePointWriter.AddComponent("FARMSQL", "WSS_Content_Farm");
            InternalVssBackupOperationConfig config = BackupConfig("WSS_Content_Farm");
            int snapshots = VssHost.SnapshotSetCount;

            FullBackup(config);

            Assert.Equal(snapshots + 1, VssHost.SnapshotSetCount);
            var request = new VssBackupSetRequest(config.OperationBackupSetGuid, new DiskStorageOptions(), config.RequestBackupSetRoot, config.BackupSetDirectoryName);
            VssBackupSet set = VssBackupServiceBroker.GetProxy(running.Host.Endpoint).GetVssBackupSets(new List<VssBackupSetRequest> { request }).Single();
            Assert.Equal("WSS_Content_Farm", set.VssComponents.Single().Name);
        }

        /// <summary>An in-place VSS restore of a backed-up component goes through VSS to the component's writer.</summary>
        [Fact]
        public void VssRestoreBringsTheComponentBackThroughItsWriter()
        {
            VssHostWriter writer = SharePointWriter.AddComponent("FARMSQL", "WSS_Content_Restored");
            InternalVssBackupOperationConfig backup = BackupConfig("WSS_Content_Restored");
            FullBackup(backup);

            Restore(InPlaceRestore(backup));

            Assert.Contains("WSS_Content_Restored", writer.RestoredComponents);
        }

        /// <summary>
        /// The restore a server runs for another server's restore (a dependent operation) with a file component (no writer)
        /// among the remote dependencies goes on through VSS to the writer's components.
        /// </summary>
        [Fact]
        public void VssDependentRestoreWithAFileComponentDependencyRestoresTheWriterComponent()
        {
            VssHostWriter writer = SharePointWriter.AddComponent("FARMSQL", "WSS_Content_Dependent");
            InternalVssBackupOperationConfig backup = BackupConfig("WSS_Content_Dependent");
            FullBackup(backup);
            string server = Environment.MachineName.ToUpper();
            File.Copy(Path.Combine(backup.BackupSetDirectory, "VssBackupMetadata_Full.pb"), Path.Combine(backup.BackupSetDirectory, server + ".VssBackupMetadata_Full.pb"));

            VssRestoreOperationConfig dependent = InPlaceRestore(backup);
            dependent.IsDependentOperation = true;
            dependent.BackupServerName = server;
            dependent.RemoteDependencies.Add(new VssNonWriterComponentDependency(server, "Certificate_Store_" + server));
            Restore(dependent);

            Assert.Contains("WSS_Content_Dependent", writer.RestoredComponents);
        }

        /// <summary>A differential backup of file components only (no content database or service selected) is not escalated to a full one.</summary>
        [Fact]
        public void EscalationWithNoContentDatabaseOrServiceSelectedForcesNoFullBackup()
        {
            var gac = new VssNonWriterComponent("Global_Assembly_Cache_FARMSQL", "Global Assembly Cache", false, false) { Selected = true, Category = VssComponentCategory.DataStore };
            IList<VssComponent> components = new List<VssComponent> { gac };

            bool escalated = new Melretro.Dorvetro.Service.Backup.VSS.Service.VssBackupService().DefineEscalationStatus(Guid.NewGuid(),
                new Dictionary<string, FullBackupSet>(), ref components, new Dictionary<Guid, StorageOptions>());

            Assert.False(escalated);
            Assert.Equal(VssBackupType.NotNeeded, gac.LastFullBackupConfig.VssBackupTypeToDo);
        }

        /// <summary>A selected component that no writer reports any more stops the backup before a snapshot is taken.</summary>
        [Fact]
        public void VssBackupOfAComponentNoWriterReportsFailsBeforeTheSnapshot()
        {
            InternalVssBackupOperationConfig config = BackupConfig("WSS_Content_Gone");
            int snapshots = VssHost.SnapshotSetCount;

            using (var engine = new VssBackupEngine(new VssBackupOperation(config)))
                Assert.Throws<PBException>(() => engine.Backup());

            Assert.Equal(snapshots, VssHost.SnapshotSetCount);
        }

        /// <summary>This server's .NET Framework configuration component takes the v4 framework folder that SharePoint 2013 and later run on.</summary>
        [Fact]
        public void NetFrameworkConfigurationComponentTakesTheV4FrameworkFolder()
        {
            InProcessService.UseProvider(SPProtectionProviderType.Vss, VssSPProtectionProvider.Instance);
            string windows = Path.Combine(Path.GetTempPath(), "windir-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(windows, "Microsoft.NET", "Framework", "v4.0.30319"));
            backupRoots.Add(windows);
            string windir = Environment.GetEnvironmentVariable("windir");
            Environment.SetEnvironmentVariable("windir", windows);
            const string server = "FARMWEB";
            Melretro.Dorvetro.Service.Backup.Service.ServerIdentifierManager.Instance.AddServerIdentifier(server);
            try
            {
                VssComponent component = Melretro.Dorvetro.Service.Backup.VSS.Helpers.VssNonWriterComponentFactory.BuildNonWriterComponent("NET_Framework_Configuration_" + server, server);

                Assert.Equal(Path.Combine(windows, @"Microsoft.NET\Framework\v4.0.30319"), component.Files.Single().Path);
            }
            finally
            {
                Melretro.Dorvetro.Service.Backup.Service.ServerIdentifierManager.Instance.RemoveServerIdentifier(server);
                Environment.SetEnvironmentVariable("windir", windir);
            }
        }

        /// <summary>The SharePoint VSS writer registered on this machine.</summary>
        private static readonly VssHostWriter SharePointWriter = VssHost.AddWriter(SharedConstants.WriterIdSPVSSWriter, "SharePoint Services Writer");

        /// <summary>The host's part: the service's settings, and the VSS provider loaded as the service loads it.</summary>
        private InternalVssBackupOperationConfig BackupConfig(string componentName)
        {
            InProcessService.UseProvider(SPProtectionProviderType.Vss, VssSPProtectionProvider.Instance);

            string root = Path.Combine(Path.GetTempPath(), "vss-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            backupRoots.Add(root);
            var request = new VssBackupRequestConfig(new DiskStorageOptions(), root, "backup", RequestSourceType.Management, VssBackupType.Full, null, Guid.Empty);
            request.Components.Add(new VssWriterComponent("FARMSQL", SharedConstants.WriterIdSPVSSWriter, componentName, "Content database",
                VssComponentType.ContentDB, true, true) { Selected = true });
            return new InternalVssBackupOperationConfig(new VssBackupOperationConfig(request, "127.0.0.1", RunningService.ManagementPort)) { BackupSetName = "farm" };
        }

        /// <summary>A full VSS backup of the config's components, with the backup set's metadata written.</summary>
        private static void FullBackup(InternalVssBackupOperationConfig config)
        {
            using (var engine = new VssBackupEngine(new VssBackupOperation(config)))
            {
                engine.CurrentBackupType = VssBackupType.Full;
                engine.Backup();
                engine.WriteVssBackupSetMetadata();
            }
        }

        /// <summary>An in-place full restore of every component of the backup.</summary>
        private static VssRestoreOperationConfig InPlaceRestore(InternalVssBackupOperationConfig backup)
        {
            var request = new VssRestoreRequestConfig(VssBackupType.Full, VssRestoreType.InPlaceFull, new DiskStorageOptions(), backup.RequestBackupSetRoot,
                backup.BackupSetDirectoryName, backup.OperationBackupSetGuid, "restore", RequestSourceType.Management, true, Guid.Empty);
            foreach (VssComponent component in backup.Components)
                request.Components.Add(component);
            return new VssRestoreOperationConfig(request, "127.0.0.1", RunningService.ManagementPort);
        }

        /// <summary>Runs the restore operation through the restore engine.</summary>
        private static void Restore(VssRestoreOperationConfig config)
        {
            var restore = new InternalVssRestoreOperationConfig(config);
            using (var engine = new Melretro.Dorvetro.Service.Backup.VSS.Restore.VssRestoreEngine(new Melretro.Dorvetro.Service.Backup.VSS.Restore.VssRestoreOperation(restore)))
                engine.Restore();
        }
    }
}
