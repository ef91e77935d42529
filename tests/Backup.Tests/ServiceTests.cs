using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.Dorvetro.Service.Backup;
using Melretro.Dorvetro.Service.Backup.Partial;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Service.Backup.Status;
using Melretro.Dorvetro.Service.Management;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Encryption;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.IO;
using Xunit;
using BackupServer = Melretro.Dorvetro.Service.Backup.BackupServer;

namespace Backup.Tests
{
    /// <summary>The service exe running in console mode, as README starts it, reporting to the management-service stand-in.</summary>
    public sealed class RunningService : IDisposable
    {
        internal static readonly int ManagementPort = ServiceHost.FreePort();

        static RunningService()
        {
            Broker.RegisterService<ManagementServiceAgent, IManagementServiceAgent>(new Uri(Broker.GetBaseAddressForProvider("127.0.0.1", ManagementPort)));
        }

        public RunningService()
        {
            // The host's part: the Windows VSS service's keys, which the VSS provider's start-up grants access under.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\VSS\VssAccessControl").Dispose();
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\VSS\Diag").Dispose();
            Host = new ServiceHost(ManagementPort);
            // The host's part: this server's SharePoint farm, which the SharePoint stand-in reads from beside the service.
            File.WriteAllText(Path.Combine(Host.Folder, "SharePointFarm.xml"), Farm);
            Host.StartConsole();
            // The providers start one after another once the service listens; the content database provider is the last.
            ServiceHost.WaitFor(() => { try { return ContentDatabaseServiceBroker.GetProxy(Host.Endpoint).GetVersion() != null; } catch (BrokerInstanceCreateException) { return false; } },
                90, "the protection providers did not start");
            Service = BackupServiceBroker.GetProxy(Host.Endpoint);
        }

        internal static readonly string FarmUrl = "http://127.0.0.1:" + ServiceHost.FreePort();
        internal static readonly string Farm = "<Farm BuildVersion='15.0.4569.1000'><WebApplication Url='" + FarmUrl + "/'>"
            + "<Site Url='" + FarmUrl + "/' Title='Home' /><Site Url='" + FarmUrl + "/sites/team' Title='Team' /></WebApplication></Farm>";

        internal ServiceHost Host { get; private set; }
        internal IBackupService Service { get; private set; }

        public void Dispose()
        {
            Host.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<RunningService> { }

    [Collection("service")]
    public class ServiceTests
    {
        private readonly RunningService running;

        public ServiceTests(RunningService running)
        {
            this.running = running;
        }

        /// <summary>A new full backup request into the service's folder, with a fresh id.</summary>
        private PartialBackupRequestConfig BackupRequest() => new PartialBackupRequestConfig(new PBSerializedObjectList<LivePBWebApplication>(),
            PartialBackupType.Full, new DiskStorageOptions(), running.Host.Folder, "backup", RequestSourceType.Management, Guid.NewGuid());

        /// <summary>In console mode the service serves IBackupService through the broker and sends heartbeats to the management service.</summary>
        [Fact]
        public void ConsoleModeServesIBackupServiceThroughTheBrokerAndHeartbeats()
        {
            Assert.Equal(running.Host.Port, running.Service.GetBackupServiceConfig().BackupServiceTcpPort);
            ServiceHost.WaitFor(() => ManagementServiceAgent.Heartbeats.Any(h => h.TcpPort == running.Host.Port), 60, "no heartbeat reached the management service");
        }

        /// <summary>The verbs, each in a process of its own.</summary>
        [Fact]
        public void VerbsConfigureTheServiceAndSuspendItAtTheManagementService()
        {
            using (var host = new ServiceHost(RunningService.ManagementPort))
            {
                host.Run("Configure", "-managementservice", "127.0.0.1", "-backupserviceport", "7601", "-maxnumworkflowhistorylistitems", "50");
                Assert.Equal("7601", host.Setting("backupServiceTcpPort"));
                Assert.Equal("50", host.Setting("maxNumWorkflowHistoryListItems"));
                // A port that is no number stops Configure before anything is written.
                host.Run("Configure", "-managementservice", "elsewhere", "-backupserviceport", "none");
                Assert.Equal("127.0.0.1", host.Setting("managementService"));

                host.Run("SuspendBackupService");
                Assert.Contains(Environment.MachineName, ManagementServiceAgent.SuspendedServers);

                Assert.Equal(0, host.Run("UninstallTimerJobs"));
            }
        }

        /// <summary>Install tooling creates each [RunInstaller(true)] installer of the exe through its public constructor.</summary>
        [Fact]
        public void InstallToolingCreatesTheServiceInstaller()
        {
            Type type = typeof(Melretro.Dorvetro.Service.Backup.PBBackupServiceInstaller);
            Assert.True(type.IsPublic);
            Assert.NotNull(Activator.CreateInstance(type));
        }

        /// <summary>IBackupService's operations, through the broker.</summary>
        [Fact]
        public void BackupServiceOperationsAnswerThroughTheBroker()
        {
            IBackupService service = running.Service;
            BackupServiceConfig config = service.GetBackupServiceConfig();
            config.MaxNumberConcurrentOperations = 2;
            service.SetBackupServiceConfig(config);
            Assert.Equal(2, service.GetBackupServiceConfig().MaxNumberConcurrentOperations);
            Assert.Equal("2", running.Host.Setting("maxNumberConcurrentOperations"));

            Guid farmId = Guid.NewGuid();
            service.UpdateFarmId(farmId);
            Assert.Equal(farmId, service.GetFarmId());
            Assert.False(service.IsServiceBusy());
            Assert.False(service.IsOperationExecuting(Guid.NewGuid()));
            Assert.Throws<PBException>(() => service.AbortOperation(Guid.NewGuid()));
            service.NotifyOperationCompletion(Guid.NewGuid(), true);

            ulong free, total, totalFree;
            service.GetDirectoryFreeSpace(new DiskStorageOptions(), running.Host.Folder, out free, out total, out totalFree);
            Assert.True(total > 0 && free <= total);
            service.GroomLogs(1);
            using (MemoryStream logs = service.ArchiveServiceDebugLogs())
                Assert.True(logs.Length > 0);
            // No SQL Server listens there: the service logs the failure and goes on.
            service.DeleteMountedDatabase(EncryptionHelper.QuickEncrypt("Data Source=127.0.0.1," + ServiceHost.FreePort() + ";User ID=sa;Password=x;Connect Timeout=2"), EncryptionHelper.QuickEncrypt("MountedCdb"));
        }

        /// <summary>Unlicensed (the management service holds no licence), the service takes no work.</summary>
        [Fact]
        public void SubmitOperationAndImportBackupSetsAnswerWithTheLicenceError()
        {
            var request = BackupRequest();
            var operation = new PartialBackupOperationConfig(request, "127.0.0.1", RunningService.ManagementPort);

            Assert.Throws<LicensingException>(() => running.Service.SubmitOperation(operation));
            Assert.Throws<LicensingException>(() => running.Service.ImportBackupSets(new DiskStorageOptions(), running.Host.Folder, "127.0.0.1", RunningService.ManagementPort));
        }

        /// <summary>An operation still waiting in the queue is aborted by taking it out of the queue.</summary>
        [Fact]
        public void AbortingAQueuedOperationTakesItOutOfTheQueue()
        {
            InProcessService.UseProvider(SPProtectionProviderType.Main, ContentSPProtectionProvider.Instance);
            var request = BackupRequest();
            var operation = new PartialBackupOperationConfig(request, "127.0.0.1", RunningService.ManagementPort);
            BackupServer.Instance.BackupOperationsQueue.Enqueue(operation);

            BackupService.Instance.AbortOperation(operation.OperationGuid);
            Assert.False(BackupServer.Instance.BackupOperationsQueue.Remove(operation.OperationGuid));
        }

        private sealed class OtherOperationConfig : OperationConfig
        {
            internal OtherOperationConfig(RequestConfigBase request) : base(request, "127.0.0.1", RunningService.ManagementPort) { }
        }

        /// <summary>An operation that fails the first time it is processed is queued again for a retry.</summary>
        [Fact]
        public void AnOperationThatFailsTheFirstTimeIsQueuedAgain()
        {
            InProcessService.UseProvider(SPProtectionProviderType.Main, ContentSPProtectionProvider.Instance);
            var request = BackupRequest();
            var operation = new OtherOperationConfig(request);
            var queue = new BackupOperationsQueue();

            Assert.Throws<NotImplementedException>(() => queue.processItemWorker(operation));
            Assert.Equal(OperationStatusCode.InProgress, operation.StatusCode);
            Assert.True(queue.Remove(operation.OperationGuid));
        }

        /// <summary>A flush of cached statuses reads on past a pass of records delivered earlier and sends the ones after it.</summary>
        [Fact]
        public void CachedStatusesAfterAPassOfDeliveredOnesAreSent()
        {
            InProcessService.UseProvider(SPProtectionProviderType.Main, ContentSPProtectionProvider.Instance);
            string folder = Path.Combine(running.Host.Folder, "statuscache-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var pending = new VssProgressOperationStatus(Guid.NewGuid(), 0, 0, 0);
            using (FileStream file = File.Create(Path.Combine(folder, "DorvetroStatusCache-127.0.0.1.tmp")))
            {
                // An earlier flush delivered and marked the first 100 records; the 101st is still to send.
                for (int i = 0; i < 100; i++)
                {
                    new BinaryFormatter().Serialize(file, true);
                    new BinaryFormatter().Serialize(file, new VssProgressOperationStatus(Guid.NewGuid(), 0, 0, 0));
                }
                new BinaryFormatter().Serialize(file, false);
                new BinaryFormatter().Serialize(file, pending);
            }
            var sender = new StatusSender(new ManagementServiceInfo("127.0.0.1", RunningService.ManagementPort, BackupServiceCapability.StorageManagement));
            typeof(StatusSender).GetField("statusCacher", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sender, new StatusCacher("127.0.0.1", RunningService.ManagementPort, folder));

            Assert.True(sender.FlushCachedStatuses());
            lock (ManagementServiceAgent.Statuses)
                Assert.Contains(ManagementServiceAgent.Statuses, s => s.OperationGuid == pending.OperationGuid);
        }
    }
}
