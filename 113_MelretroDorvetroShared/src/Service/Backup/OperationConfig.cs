using System;
using Melretro.IO;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    /// <summary>
    /// What the backup service adds to an operation: the backup set's name and description, the backup server
    /// that runs it, its times and sizes, and a constructor taking each setting one by one (used to copy a received configuration).
    /// </summary>
    public abstract partial class OperationConfig
    {
        protected OperationConfig(OperationType operationType, Guid requestExecutionGuid, Guid requestBackupSetGuid,
            StorageOptions storageOptions, string requestBackupSetRoot, string backupSetName, string backupSetDescription,
            string username, RequestSourceType requestSource, bool isAdhoc, EncryptionType encryptionType, string privateKey,
            CompressionLevel compressionLevel, string managementServiceName, int managementServiceTcpPort, Guid farmId)
        {
            OperationGuid = Guid.NewGuid();
            OperationBackupSetGuid = OperationGuid;
            OperationType = operationType;
            RequestExecutionGuid = requestExecutionGuid;
            RequestBackupSetGuid = requestBackupSetGuid;
            StorageOptions = storageOptions;
            RequestBackupSetRoot = requestBackupSetRoot;
            BackupSetName = backupSetName;
            BackupSetDescription = backupSetDescription;
            Username = username;
            RequestSource = requestSource;
            IsAdhoc = isAdhoc;
            EncryptionType = encryptionType;
            PrivateKey = privateKey;
            CompressionLevel = compressionLevel;
            ManagementServiceName = managementServiceName;
            ManagementServiceTcpPort = managementServiceTcpPort;
            FarmId = farmId;
            StatusCode = OperationStatusCode.Initialized;
        }

        public string BackupSetName { get; set; }
        public string BackupSetDescription { get; set; }
        public Guid BackupServerId { get; set; }

        // What the operation did, as its backup set's metadata records it.
        public DateTime QueuedDate { get; set; }
        public DateTime EndDate { get; set; }
        public long CompressedBytes { get; set; }
        public long UncompressedBytes { get; set; }
        public long TotalUncompressedBytes { get; set; }
        public string ResultText { get; set; }
        public bool ChangesDuringBackup { get; set; }
    }
}
