using System;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    /// <summary>
    /// Partial AE config objects
    /// </summary>
    [Serializable()]
    public abstract class PartialRequestConfig : RequestConfigBase
    {
        private PartialBackupType partialBackupType;
        private Guid lastFullBackupSetId;
        private DateTime lastFullBackupSetDateTime;

        private int backupEscalationPercentage;
        private bool useCustomGrooming;
        private int daysUntilBackupSetExpires;
        private int numberOfGoodBackupsToRetain;

        /// <summary>
        /// Indicates the type of partial backup (full, diff, etc.)
        /// </summary>
        public PartialBackupType PartialBackupType
        {
            get { return partialBackupType; }
            set { partialBackupType = value; }
        }

        /// <summary>
        /// Id of last full backup set (only required for differentials)
        /// </summary>
        public Guid LastFullBackupSetId
        {
            get { return lastFullBackupSetId; }
            set { lastFullBackupSetId = value; }
        }

        /// <summary>
        /// Date of last full backupset (only for differentials)
        /// </summary>
        public DateTime LastFullBackupSetDateTime
        {
            get { return lastFullBackupSetDateTime; }
            set { lastFullBackupSetDateTime = value; }
        }

        /// <summary>
        /// This is optional.  Container process will figure out what to do with a 0!
        /// </summary>
        public int BackupEscalationSizePercentage
        {
            get { return backupEscalationPercentage; }
            set { backupEscalationPercentage = value; }
        }

        /// <summary>
        /// Indicates whether to allow enough disk space for grooming to take place
        /// </summary>
        public bool UseCustomGrooming
        {
            get { return useCustomGrooming; }
            set { useCustomGrooming = value; }
        }

        /// <summary>
        /// Tell how long to keep backup sets
        /// </summary>
        public int DaysUntilBackupSetExpires
        {
            get { return daysUntilBackupSetExpires; }
            set { daysUntilBackupSetExpires = value; }
        }

        /// <summary>
        /// Indicate how many backup sets to keep
        /// </summary>
        public int NumberOfGoodBackupsToRetain
        {
            get { return numberOfGoodBackupsToRetain; }
            set { numberOfGoodBackupsToRetain = value; }
        }

        protected PartialRequestConfig(RequestType requestType, OperationType operationType, PartialBackupType partialBackupType, Melretro.IO.StorageOptions storageOptions, string requestBackupSetRoot, string username, RequestSourceType requestSource, Guid farmId) : base(requestType, operationType, storageOptions, requestBackupSetRoot, username, requestSource, farmId)
		{
			this.partialBackupType = partialBackupType;
		}

        [OnDeserializing]
        private void SetOptionalFields(StreamingContext sc)
        {
            backupEscalationPercentage = 0;
            useCustomGrooming = false;
            daysUntilBackupSetExpires = 0;
            numberOfGoodBackupsToRetain = 0;
        }
    }
}
