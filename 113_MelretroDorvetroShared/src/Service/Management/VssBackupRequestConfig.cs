/*
 * Backup request settings for a VSS operation. The constructor fixes the request and operation
 * types for backup, gives the request a fresh backup set GUID and keeps the mount data. It rejects
 * a non-UNC backup set root when storage is a remote file system. The remaining members are plain
 * settable options for component selection, farm configuration, escalation, grooming and content
 * database inclusion.
 */
using System;
using System.Runtime.Serialization;
using Melretro.IO;
using Melretro.Dorvetro.Shared.Exceptions;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class VssBackupRequestConfig : VssRequestConfig
    {
        private bool backupAllComponents;
        private bool backupFarmConfiguration;
        private int backupEscalationPercentage;
        private BackupEscalationReason backupEscalationReason;
        private bool useCustomGrooming;
        private int daysUntilBackupSetExpires;
        private int numberOfGoodBackupsToRetain;

        public string DifferentialBackupEscalationInfo { get; set; }

        public MountOperationData MountOperationData { get; set; }

        public bool BackupAllComponents
        {
            get { return backupAllComponents; }
            set { backupAllComponents = value; }
        }

        public bool BackupFarmConfiguration
        {
            get { return backupFarmConfiguration; }
            set { backupFarmConfiguration = value; }
        }

        public int BackupEscalationSizePercentage
        {
            get { return backupEscalationPercentage; }
            set { backupEscalationPercentage = value; }
        }

        public BackupEscalationReason BackupEscalationReason
        {
            get { return backupEscalationReason; }
            set { backupEscalationReason = value; }
        } 

        public bool UseCustomGrooming
        {
            get { return useCustomGrooming; }
            set { useCustomGrooming = value; }
        }

        public int DaysUntilBackupSetExpires
        {
            get { return daysUntilBackupSetExpires; }
            set { daysUntilBackupSetExpires = value; }
        }

        public int NumberOfGoodBackupsToRetain
        {
            get { return numberOfGoodBackupsToRetain; }
            set { numberOfGoodBackupsToRetain = value; }
        }
        public bool AutoIncludeContentDBs { get; set; }

        public VssBackupRequestConfig(StorageOptions storageOptions, string requestBackupSetRoot, string username,
            RequestSourceType requestSource, VssBackupType vssBackupType, MountOperationData mountOperationData, Guid farmId)
            : base(RequestType.VssBackup, OperationType.Backup, storageOptions, requestBackupSetRoot, username, requestSource, vssBackupType, farmId)
        {
            // Each new backup config gets its own GUID, unlike the restore config, which takes one
            // from its caller.
            RequestBackupSetGuid = Guid.NewGuid();
            MountOperationData = mountOperationData;
            // Runs after the base constructor has stored the storage options; for any other
            // storage type the root path is not checked.
            if (this.StorageOptions.StorageType == StorageDevice.RemoteFileSystem && !SharedHelper.PathIsUNC(requestBackupSetRoot))
            {
                throw new PBException(string.Format("The backup set root for this operation must be a UNC path; cannot use local path or mapped network drive {0}", requestBackupSetRoot));
            }
        }

        /// <summary>
        /// Sets the three grooming fields to off and zero before stored values are applied, so
        /// these are their values when the stream carries none.
        /// </summary>
        [OnDeserializing]
        private void SetOptionalFields(StreamingContext sc)
        {
            useCustomGrooming = false;
            daysUntilBackupSetExpires = 0;
            numberOfGoodBackupsToRetain = 0;
        }
    }
}
