/*
 * Holds the settings for one partial backup run, copied from the public
 * PartialBackupOperationConfig when constructed. The object trees and lock type are fixed from
 * then on, and only the snapshot flag can change afterwards. It also decides which other
 * operations may run alongside this one.
 */
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
    /// <summary>
    /// InternalPartialBackupOperationConfig is the internal version of PartialBackupOperationConfig
    /// </summary>
    internal sealed class InternalPartialBackupOperationConfig : InternalPartialOperationConfig
    {
        private readonly PBSerializedObjectList<LivePBWebApplication> objectTrees;
        private readonly SiteCollectionLockType lockType;
        /// <summary>
        /// Writable, unlike the other settings, so the snapshot choice can be changed after
        /// construction.
        /// </summary>
        private bool useContentDatabaseSnapshots;


        internal PBSerializedObjectList<LivePBWebApplication> ObjectTrees
        {
            get { return objectTrees; }
        }
        internal SiteCollectionLockType LockType
        {
            get { return lockType; }
        }
        internal bool UseContentDatabaseSnapshots
        {
            get { return useContentDatabaseSnapshots; }
            set { useContentDatabaseSnapshots = value; }
        }


        internal InternalPartialBackupOperationConfig(PartialBackupOperationConfig backupConfig)
            : base(backupConfig)
        {
            objectTrees = backupConfig.ObjectTrees;
            lockType = backupConfig.LockType;
            useContentDatabaseSnapshots = backupConfig.UseContentDatabaseSnapshots;
        }

        /// <summary>
        /// Refuses to run beside another partial backup or restore. Any other operation type, or
        /// null, returns true.
        /// </summary>
        public override bool CanBeExecutedInParallel(OperationConfig anotherOp)
        {
            return (!(anotherOp is PartialBackupOperationConfig || anotherOp is PartialRestoreOperationConfig));
        }
    }
}
