/*
 * Implements IBackupService as a client-side forwarder. Every method looks up a service instance
 * through Shared.Service.Broker.GetServiceInstance using the stored URI array, calls the same
 * method on it with the same arguments, and returns its result unchanged. The lookup is repeated
 * on each call, and a finally block passes the instance to Broker.CleanUpRemoteChannel whether the
 * call returns or throws, so no instance is kept for reuse. Exceptions from the lookup or the
 * remote call reach the caller after cleanup has run. Brokers can only be created through the
 * GetProxy factories.
 */
using System;
using System.IO;
using Melretro.IO;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Melretro.Dorvetro.Shared.SQL;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    public class BackupServiceBroker : IBackupService
    {
        /// <summary>
        /// Endpoint list passed to every GetServiceInstance call. The caller's array reference is
        /// stored, not copied, and this class never checks it for null or emptiness.
        /// </summary>
        private readonly System.Uri[] uris;
        /// <summary>
        /// Holds the instance from the most recent call only, so that each method's finally block
        /// can hand it to CleanUpRemoteChannel. Every method overwrites it before use. Cleanup
        /// receives whatever the field holds at the moment the finally block runs.
        /// </summary>
        private IBackupService service;

        /// <summary>
        /// Factory for several endpoints. The constructor is private, so this and the single-URI
        /// overload are the only ways to get a broker. It returns the interface type, so callers
        /// see the same contract as the remote service.
        /// </summary>
        public static Shared.Service.Backup.IBackupService GetProxy(System.Uri[] uris)
        {
            return new BackupServiceBroker(uris);
        }

        /// <summary>
        /// Wraps the single URI in a one-element array and delegates to the array overload, so
        /// GetProxy(u) behaves like GetProxy(new Uri[] { u }). A null uri is not rejected; it
        /// simply becomes the array's only element.
        /// </summary>
        public static IBackupService GetProxy(System.Uri uri)
        {
            return GetProxy(new Uri[] { uri });
        }

        private BackupServiceBroker(System.Uri[] uris)
        {
            this.uris = uris;
        }

        public BackupServiceConfig GetBackupServiceConfig()
        {
            // The return expression is evaluated inside try, so the remote result is already in
            // hand before the finally block runs cleanup. Every value-returning method here
            // follows the same order.
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                return this.service.GetBackupServiceConfig();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// numberOfLogsToRetain is forwarded without validation, so zero or negative values reach
        /// the service exactly as given.
        /// </summary>
        public void GroomLogs(int numberOfLogsToRetain)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                this.service.GroomLogs( numberOfLogsToRetain);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public void DeleteMountedDatabase(string encryptedSqlConnection, string encryptedSqlDatabaseName)
{
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                this.service.DeleteMountedDatabase(encryptedSqlConnection, encryptedSqlDatabaseName);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public Guid GetFarmId()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                return this.service.GetFarmId();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public bool SetBackupServiceConfig(BackupServiceConfig serviceConfig)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                return this.service.SetBackupServiceConfig( serviceConfig);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public void UpdateFarmId(Guid farmId)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                this.service.UpdateFarmId( farmId);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public bool IsBackupServiceRegisteredWithMultipleFarms()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                return this.service.IsBackupServiceRegisteredWithMultipleFarms();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public bool IsServiceBusy()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                return this.service.IsServiceBusy();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public bool IsAllowedForMultipleExecutions(Guid requestId)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                return this.service.IsAllowedForMultipleExecutions(requestId);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public bool IsOperationExecuting(Guid operationGuid)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                return this.service.IsOperationExecuting(operationGuid);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public void AbortOperation(Guid operationGuid)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                this.service.AbortOperation(operationGuid);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public void NotifyOperationCompletion(Guid operationGuid, bool successful)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                this.service.NotifyOperationCompletion( operationGuid, successful);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// The three out parameters are assigned only by the forwarded call. If that call throws,
        /// the exception propagates after cleanup and the caller never reads them. That is why the
        /// compiler accepts passing them straight through.
        /// </summary>
        public void GetDirectoryFreeSpace(StorageOptions storageOptions,  string path, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                this.service.GetDirectoryFreeSpace(storageOptions,  path, out freeBytesAvailable, out totalBytes, out totalFreeBytes);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public void SubmitOperation(OperationConfig operationConfig)
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                this.service.SubmitOperation(operationConfig);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public int ImportBackupSets(StorageOptions storageOptions, string backupSetRoot, string managementServiceName, int managementServiceTcpPort)
        {
            try
            {
                // Unlike the other methods, this one passes
                // SharedConstants.ImportBackupSetTimeoutSeconds as a second argument to
                // GetServiceInstance. Only the import call uses that setting instead of the
                // one-argument overload. It reads the field as service rather than this.service,
                // which is the same field.
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris, SharedConstants.ImportBackupSetTimeoutSeconds);
                return service.ImportBackupSets( storageOptions, backupSetRoot, managementServiceName, managementServiceTcpPort);
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        public System.Version GetVersion()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                return this.service.GetVersion();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

        /// <summary>
        /// The MemoryStream comes straight from the remote call and is returned after cleanup has
        /// run. The broker neither disposes nor rewinds it.
        /// </summary>
        public MemoryStream ArchiveServiceDebugLogs()
        {
            try
            {
                this.service = Shared.Service.Broker.GetServiceInstance<IBackupService>(uris);
                return this.service.ArchiveServiceDebugLogs();
            }
            finally
            {
                Shared.Service.Broker.CleanUpRemoteChannel(service);
            }
        }

    }
}
