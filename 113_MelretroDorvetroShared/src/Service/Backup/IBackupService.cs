using System;
using Melretro.IO;
using System.ServiceModel;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using System.Transactions;
using System.ServiceModel.Channels;


namespace Melretro.Dorvetro.Shared.Service.Backup
{
    /// <summary>
    /// Backup operations WCF service API
    /// </summary>
    [ServiceContract]
    [ServiceKnownType(typeof(VssComponent))]
    [ServiceKnownType(typeof(VssWriterComponent))]
    [ServiceKnownType(typeof(VssNonWriterComponent))]
    [ServiceKnownType(typeof(VssAppServiceNonWriterComponent))]
    [ServiceKnownType(typeof(VssComponentDependency))]
    [ServiceKnownType(typeof(VssWriterComponentDependency))]
    [ServiceKnownType(typeof(VssNonWriterComponentDependency))]
    public interface IBackupService : IServiceBase
    {
        /// <summary>
        /// Retrieves the newest service configuration (from database). This may be different from serviceConfig.
        /// </summary>
        [OperationContract]
        BackupServiceConfig GetBackupServiceConfig();

        /// <summary>
        /// Sets service configration.  Updates newest service config in database if necessary.
        /// </summary>
        /// <returns>True if newest config should be used, false otherwise</returns>
        [OperationContract]
        bool SetBackupServiceConfig(BackupServiceConfig serviceConfig);
        
        /// <summary>
        /// Checks whether this farm id is already associated with another backup service.
        /// </summary>
        /// <returns>False if no other backup service is registred to this farm.</returns>
        [OperationContract]
        bool IsBackupServiceRegisteredWithMultipleFarms();

        /// <summary>
        /// Update the currently registered farm id so that the farm backup service is running on can change. If the farm no longer exists in the registry or farms list then this will return false. This is due to the farm may have been uninstalled or changed. If the farm is empty, it will put a default guid in place.
        /// </summary>
        /// <param name="farmId"></param>
        [OperationContract]
        void UpdateFarmId(Guid farmId);

        /// <summary>
        /// Determines if service is busy.
        /// </summary>
        [OperationContract]
        bool IsServiceBusy();
        
        /// <summary>
        /// Determines if operation can be submitted even when this service is busy with another operation.
        /// (i.e. inside a grooming operation.)
        /// </summary>
        [OperationContract]
        bool IsAllowedForMultipleExecutions(Guid requestId);

        /// <summary>
        /// Determines if the operation with the given guid is currently executing.
        /// </summary>
        /// <param name="operationGuid">Guid of the operation to check if it is executing.</param>
        /// <returns>True if the operation is currently executing, false otherwise.</returns>
        [OperationContract]
        bool IsOperationExecuting(Guid operationGuid);
        
        /// <summary>
        /// Aborts the operation with the given guid.
        /// </summary>
        /// <param name="operationGuid">Guid of the operation to abort.</param>
        [OperationContract]
        void AbortOperation(Guid operationGuid);

        /// <summary>
        /// Notifies the management service that the operation with the given guid has completed.
        /// </summary>
        /// <param name="operationGuid">Guid of the completed operation.</param>
        /// <param name="successful">True if the operation completed successfully, false otherwise.</param>
        [OperationContract]
        void NotifyOperationCompletion(Guid operationGuid, bool successful);

        /// <summary>
        /// Gets the free space and capacity of the given path.
        /// </summary>
        /// <param name="path">Path to query.</param>
        /// <param name="freeBytesAvailable">The number of bytes of free space available at the given path.</param>
        /// <param name="totalBytes">The total number of bytes at the given path.</param>
        /// <param name="totalFreeBytes">The number of free bytes available at the given path.</param>
        [OperationContract]
        void GetDirectoryFreeSpace(StorageOptions storageOptions, string path, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);

        /// <summary>
        /// Operations such as backup or restore must be submitted to the service with this call.
        /// </summary>
        [OperationContract]
        void SubmitOperation(OperationConfig operationConfig);

        /// <summary>
        /// Imports the backup sets found under the given backup set root and reports them to the management service.
        /// </summary>
        [OperationContract]
        int ImportBackupSets(StorageOptions storageOptions, string backupSetRoot, string managementServiceName, int managementServiceTcpPort);

        /// <summary>
        /// Retrieves all backup service log files in a single zip file.
        /// </summary>
        /// <returns>Zip file as a memory stream</returns>
        [OperationContract]
        System.IO.MemoryStream ArchiveServiceDebugLogs();

        /// <summary>
        /// After a backup operation has finished, this task will begin to delete backups that fall outside of the service configured policy.
        /// </summary>
        /// <param name="numberOfLogsToRetain">Number of logs to keep.</param>
        [OperationContract]
        void GroomLogs(int numberOfLogsToRetain);

        [OperationContract]
        void DeleteMountedDatabase(string encryptedSqlConnection, string encryptedSqlDatabaseName);

        /// <summary>
        /// Gets the FarmId using the SPFarm.LocalServerId 
        /// </summary>
        [OperationContract]
        System.Guid GetFarmId();
    }
}
