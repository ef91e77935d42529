using System.Security.Principal;
using System.Threading;
using System;
using System.IO;
using System.Linq;
using System.Timers;
using Melretro.Dorvetro.Framework.Clr;
using Melretro.Dorvetro.Framework.ContentDB;
using Melretro.Dorvetro.Framework.Restore;
using Melretro.Dorvetro.Service.Backup;
using Melretro.Dorvetro.Service.Backup.Events;
using Melretro.Dorvetro.Service.Backup.Partial.Providers;
using Melretro.Dorvetro.Service.Backup.Partial.Restore;
using Melretro.Dorvetro.Service.Backup.Partial.Service;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Service.Backup.Status;
using Melretro.Dorvetro.Service.Backup.VSS;
using Melretro.Dorvetro.Service.Backup.VSS.Vssapi;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SPWrappers.XML;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.IO;
using IoStorageSession = Melretro.IO.StorageSession;
using Melretro.Dorvetro.Shared.SPWrappers.Live.Admin;
using Melretro.Dorvetro.Framework.Utilities;
using InternalConfigurationStrings = Melretro.Dorvetro.Service.Backup.Properties.InternalConfigurationStrings;
using LocalizedStrings = Melretro.Dorvetro.Service.Backup.LocalizedStrings;
using PBException = Melretro.Dorvetro.Shared.PBException;
using Logger = Melretro.Dorvetro.Shared.Logger;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    public partial class CdbSPProtectionProvider : ISPProtectionProvider
    {
        #region Singleton

        private static readonly CdbSPProtectionProvider instance = new CdbSPProtectionProvider();

        public static CdbSPProtectionProvider Instance
        {
            get { return instance; }
        }

        #endregion

        #region Events

        public event EventHandler<OperationEventArgs> OperationCompleted;
        public event EventHandler<OperationConfigEventArgs> OperationConfigImported;
        public event EventHandler<StatusSubmittedEventArgs> StatusSubmitted;

        #endregion

        #region Start/Stop

        public void Start(ManualResetEvent initialStartAttemptedSignal)
        {
            // Register services
            Broker.RegisterService<ContentDatabaseService, IContentDatabaseService>(providerConfig.ServiceConfig.BackupServiceEndpoint);

            // Register this management service's content protection capability with FarmDB.
            var thread = new Thread(RegisterCdbProtectionCapability)
                             {
                                 Name = "Register CDB Protection capability",
                                 IsBackground = true
                             };
            thread.Start(initialStartAttemptedSignal);

            // Front-load the functions for powershell and ssl capabilities
            // on startup
            SpObjectLoader.Instance.ExcutePowerShellCommand = SPProtectionProviderManager.ExcutePowerShell;
            SpObjectLoader.Instance.CheckSSLCapabilities = CheckHostNamedSCSSLCapabilities;
        }

        public void Stop()
        {
            // Stop any running operations on the list item cache monitor
            StopListItemCacheMonitor();
        }

        #endregion

        #region Configuration

        private CdbSPProtectionProvider()
        { }

        public static SPProtectionProviderConfig ProviderConfig
        {
            get { return providerConfig; }
        }

        private static SPProtectionProviderConfig providerConfig;

        // ReSharper disable RedundantNameQualifier
        public void SetProviderConfiguration(Melretro.Dorvetro.Shared.Service.Backup.BackupServiceConfig serviceConfig, string serviceUsername)
        // ReSharper restore RedundantNameQualifier
        {
            providerConfig = new SPProtectionProviderConfig
                                 {
                                     ServiceConfig = serviceConfig,
                                     ServiceUsername = serviceUsername
                                 };

        }

        #endregion

        #region Status

        public Melretro.Dorvetro.Shared.Service.Status.OperationStatus CreateStatus(OperationStatusType statusType, OperationConfig operationConfig)
        {
            if (operationConfig is InternalCdbOperationConfig)
                return CdbOperationStatusFactory.Create(statusType, operationConfig as InternalCdbOperationConfig);
            var partialConfig = (InternalCdbPartialOperationConfig)operationConfig;
            partialConfig.PercentComplete = CdbRestoreProgress.progress;
            return CdbOperationStatusFactory.Create(statusType, partialConfig);
        }

        #endregion

        #region Operations

        public Operation CreateOperation(OperationConfig operationConfig)
        {
            if (operationConfig is CdbMountOperationConfig)
            {
                if (operationConfig.OperationType == OperationType.Mount || operationConfig.OperationType == OperationType.Backup )
                    return new Backup.CdbMountOperation(new Backup.InternalCdbMountOperationConfig(operationConfig as CdbMountOperationConfig));
            }
            if (operationConfig is CdbPartialRestoreOperationConfig)
                return new Restore.CdbPartialRestoreOperation(new InternalCdbPartialOperationConfig(operationConfig as CdbPartialRestoreOperationConfig));

            throw new PBException("This operation config is not valid for batch operation submission.");
        }

        #endregion

        #region CDB-specific methods

        // Continually try to find a management service in the farm
        // with which to advertise content protection capability.
        // When we find one, enable the CDB content protection
        // capability for that management service.
        // (The strange thing here is that the content protection
        // capability must be enabled in the same process from
        // which we contact our WCF service.  So we can't, for
        // example, use PowerShell to set this since that
        // would spawn another process under which the WCF
        // service would not recognize the capability.)
        private void RegisterCdbProtectionCapability(object initialStartAttemptedSignal)
        {
            try
            {
                ManagementServiceInfo machineMgmtService = null;
                while (true)
                {
                    // Find the first management service that is
                    // initialized and is in our farm.
                    var services = ManagementServiceManager.Instance.GetAllServices();
                    machineMgmtService = services.FirstOrDefault
                        (i => i.IsInitialized && i.IsWfeServerInFarm);

                    // If we found one, add the capability and quit loop.
                    if (machineMgmtService != null)
                    {
                        ManagementServiceManager.Instance.AddCapabilityToService(
                            machineMgmtService.Name, BackupServiceCapability.VssAwareContentProtection);

                        break;
                    }

                    // The initial start has been attempted: the service's start-up need not wait for a management service.
                    (initialStartAttemptedSignal as ManualResetEvent).Set();

                    // Otherwise, take a brief rest.  If all management
                    // services are already initialized, rest longer.
                    var restTime = 10;
                    if (services.All(i => i.IsInitialized))
                        restTime = (int)TimeSpan.FromMinutes(1).TotalSeconds;
                    Thread.Sleep(TimeSpan.FromSeconds(restTime));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error
                    ("Failed to register content protection capability.  " +
                    "Content protection will not be advertised to the Mgmt Service.", ex);
            }
            finally
            {
                (initialStartAttemptedSignal as ManualResetEvent).Set();
            }
        }

        // This event is called directly by a content database operation.
        public void OnOperationCompleted(Operation operation)
        {
            if (OperationCompleted != null)
                OperationCompleted(this, new OperationEventArgs(operation));
        }

        // This event is called directly by a content database operation.
        public void OnStatusSubmitted(OperationStatus status, string managementServiceName)
        {
            if (StatusSubmitted != null)
                StatusSubmitted(this, new StatusSubmittedEventArgs(status, managementServiceName));
        }

        #endregion

        public void GrantFullControlToWebApplications()
        {
        }

        public HostNamedSSLCapabilities CheckHostNamedSCSSLCapabilities(string hostNamedRootSCUrl)
        {
            var provider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.Sql);
            if (provider != null)
                return provider.CheckHostNamedSCSSLCapabilities(hostNamedRootSCUrl);
            return new HostNamedSSLCapabilities();
        }
    }
}
