/*
 * Base class for operation settings used inside the service. It copies every field of a received
 * OperationConfig, including those not passed to the base constructor, and adds storage and
 * version details. Subclasses decide through CanBeExecutedInParallel whether two operations may
 * run at the same time.
 */
using System;
using System.Configuration;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup
{
    /// <summary>Provides functionality to store operation configuration.</summary>
    public abstract class InternalOperationConfig : OperationConfig, IBackupSetInfo
    {
        /// <summary>
        /// The fields passed to the base constructor are copied there. The four fields assigned
        /// below are copied separately.
        /// </summary>
        protected InternalOperationConfig(OperationConfig operationConfig) 
            : base(operationConfig.OperationType, operationConfig.RequestExecutionGuid, 
            operationConfig.RequestBackupSetGuid, operationConfig.StorageOptions, operationConfig.RequestBackupSetRoot, operationConfig.BackupSetName, 
            operationConfig.BackupSetDescription, operationConfig.Username, operationConfig.RequestSource, operationConfig.IsAdhoc,
            operationConfig.EncryptionType, operationConfig.PrivateKey, operationConfig.CompressionLevel, 
            operationConfig.ManagementServiceName, operationConfig.ManagementServiceTcpPort, operationConfig.FarmId)
        {
            OperationGuid = operationConfig.OperationGuid;
            BackupSetDirectoryName = operationConfig.BackupSetDirectoryName;
            BackupServerId = operationConfig.BackupServerId;
            BackupServerName = operationConfig.BackupServerName;
            // Set through the property. Later code can overwrite it for the actual volume.
            this.BytesPerSector = 512; //default value for enterprise storage volumes
            // A missing writeBlockSize key makes int.Parse throw, and so does a non-number. Either
            // way the value falls back to 1,048,576 bytes; "65536" would give 65,536.
            try
            {
                writeBlockSize = int.Parse(ConfigurationManager.AppSettings["writeBlockSize"]);
            }
            catch
            {
                writeBlockSize = 1024 * 1024; //1MB
            }
        }

        #region Properties
        private System.Version backupSetAssemblyVersion;
        internal System.Version BackupSetAssemblyVersion
        {
            get { return this.backupSetAssemblyVersion; }
            set { backupSetAssemblyVersion = value; }
        }

        private int bytesPerSector;
        internal int BytesPerSector
        {
            get { return bytesPerSector; }
            set { bytesPerSector = value; }
        }

        private bool backupSetDirectoryIsNetwork;
        internal bool BackupSetDirectoryIsNetwork
        {
            get { return backupSetDirectoryIsNetwork; }
            set { backupSetDirectoryIsNetwork = value; }
        }

        private int writeBlockSize;
        internal int WriteBlockSize
        {
            get { return writeBlockSize; }
            set { writeBlockSize = value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Each subclass compares itself with another operation's config to decide whether the two
        /// may run at the same time.
        /// </summary>
        // OperationConfig (PBShared) declares it virtual, with the rule for configs that keep none of their
        // own (the VSS ones): operations of other requests may run side by side.
        // public abstract bool CanBeExecutedInParallel(OperationConfig anotherOp);
        #endregion
    }
}
