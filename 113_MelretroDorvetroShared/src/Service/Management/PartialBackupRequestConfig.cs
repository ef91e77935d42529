/*
 * Describes a partial backup request: the web application trees chosen for backup, an escalation
 * reason, separate lock types for full and differential runs, and a content-database snapshot
 * flag. The constructor fixes the request type PartialBackup and the operation Backup, then passes
 * the partial backup type, storage, root, user, source and farm to PartialRequestConfig and on to
 * RequestConfigBase. That base sets NoCompression for partial configs and uses "\" as the root for
 * tape storage. After that, the object trees are stored and a new backup set guid is made.
 */
using Melretro.Dorvetro.Shared.CrossProcess.Messages;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    /// <summary>
    /// AE config object in the distributed environment between the UI and Service
    /// </summary>
    [System.Serializable]
    public class PartialBackupRequestConfig : PartialRequestConfig
    {
        private BackupEscalationReason backupEscalationReason;
        /// <summary>
        /// Holds the enum's zero value until FullLockType is set; DiffLockType is kept separately
        /// in the next field.
        /// </summary>
        private SiteCollectionLockType fullLockType;
        private SiteCollectionLockType diffLockType;
        private bool useContentDatabaseSnapshots = false;
        /// <summary>
        /// List of root objects of the object tree
        /// </summary>
        public PBSerializedObjectList<LivePBWebApplication> ObjectTrees { get; set; }

        public BackupEscalationReason BackupEscalationReason
        {
            get { return this.backupEscalationReason; }
            set { this.backupEscalationReason = value; }
        }

        public SiteCollectionLockType FullLockType
        {
            get { return this.fullLockType; }
            set { this.fullLockType = value; }
        }

        public SiteCollectionLockType DiffLockType
        {
            get { return this.diffLockType; }
            set { this.diffLockType = value; }
        }

        public bool UseContentDatabaseSnapshots
        {
            get { return this.useContentDatabaseSnapshots; }
            set { this.useContentDatabaseSnapshots = value; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>        
        /// <param name="objectTrees"></param>
        /// <param name="partialBackupType"></param>
        /// <param name="fileSystemRoot"></param>
        /// <param name="username"></param>
        /// <param name="createNewMasterBackupSet"></param>
        /// <param name="settings"></param>
        public PartialBackupRequestConfig(PBSerializedObjectList<LivePBWebApplication> objectTrees, PartialBackupType partialBackupType,
            Melretro.IO.StorageOptions storageOptions, string requestBackupSetRoot, string username, RequestSourceType requestSource, System.Guid farmId)
            : base(RequestType.PartialBackup, OperationType.Backup, partialBackupType, storageOptions, requestBackupSetRoot, username, requestSource, farmId)
        {
            // Stored without a null check, so a null list stays null.
            ObjectTrees = objectTrees;

            // Each new backup request gets its own backup set guid.
            RequestBackupSetGuid = System.Guid.NewGuid();
        }

    }
}
