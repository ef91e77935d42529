/*
 * Copies every setting from a CdbMountOperationConfig into private fields once, in the
 * constructor, after the base InternalCdbOperationConfig has been built from the same object. The
 * service then reads the settings through getters. Only the snapshot flag can change after
 * construction, and the parallel check accepts any other operation.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.SQL;

namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
    /// <summary>
    /// Sealed, so no subclass can override the parallel rule below.
    /// </summary>
    internal sealed class InternalCdbMountOperationConfig : InternalCdbOperationConfig
    {
        private readonly SQLBackupPreferences _sqlBackupPreferences;
        public SQLBackupPreferences SqlBackupPreferences { get { return _sqlBackupPreferences; } }

        private readonly PBSerializedObjectList<LivePBWebApplication> objectTrees;
        internal PBSerializedObjectList<LivePBWebApplication> ObjectTrees { get { return objectTrees; } }

        private readonly Melretro.Dorvetro.Shared.SiteCollectionLockType lockType;
        internal Melretro.Dorvetro.Shared.SiteCollectionLockType LockType { get { return lockType; } }

        /// <summary>
        /// String fields start empty, but the constructor overwrites each one with the source
        /// config's value, so a null there ends up stored here as null.
        /// </summary>
        private string _cdbBackupFiles = String.Empty;
        internal string CdbBackupFiles { get { return _cdbBackupFiles; } }

        private string _cdbServerName = String.Empty;
        internal string CdbServerName { get { return _cdbServerName; } }

        private string _cdbDbName = String.Empty;
        internal string CdbDbName { get { return _cdbDbName; } }

        private string _cdbDbUserName = String.Empty;
        internal string CdbDbUserName { get { return _cdbDbUserName; } }

        private string _cdbDbUserPassword = String.Empty;
        internal string CdbDbUserPassword { get { return _cdbDbUserPassword; } }

        private Melretro.Dorvetro.Shared.CdbRestoreSourceType _cdbSourceType;
        internal Melretro.Dorvetro.Shared.CdbRestoreSourceType CdbSouceType { get { return _cdbSourceType; } }

        private string _cdbRestoreStagingPath = String.Empty;
        internal string CdbRestoreStagingPath { get { return _cdbRestoreStagingPath; } }

        /// <summary>
        /// This is the only setting with a setter, so later code can switch snapshot use on or off
        /// after construction; the other fields have no setter.
        /// </summary>
        private bool useContentDatabaseSnapshots;

        internal bool UseContentDatabaseSnapshots
        {
            get { return useContentDatabaseSnapshots; }
            set { useContentDatabaseSnapshots = value; }
        }

        /// <summary>
        /// The base constructor runs first with the same object. Here, values are read from
        /// cdbConfig at this moment, and cdbConfig itself is not kept.
        /// </summary>
        internal InternalCdbMountOperationConfig(CdbMountOperationConfig cdbConfig)
            : base(cdbConfig)
        {
            objectTrees = cdbConfig.ObjectTrees;
            lockType = cdbConfig.LockType;            
            useContentDatabaseSnapshots = cdbConfig.UseContentDatabaseSnapshots;
            _cdbBackupFiles = cdbConfig.CdbBackupFiles;
            _cdbServerName = cdbConfig.CdbServerName;
            _cdbDbName = cdbConfig.CdbDbName;
            _cdbDbUserName = cdbConfig.CdbDbUserName;
            _cdbDbUserPassword = cdbConfig.CdbDbUserPassword;
            _cdbSourceType = cdbConfig.CdbSourceType;
            _cdbRestoreStagingPath = cdbConfig.CdbRestoreStagingPath;

            _sqlBackupPreferences = cdbConfig._SqlBackupPreferences;
        }

        /// <summary>
        /// Returns true whatever anotherOp is, null included, so this check never stops a mount job
        /// from running beside another operation.
        /// </summary>
        public override bool CanBeExecutedInParallel(Melretro.Dorvetro.Shared.Service.Backup.OperationConfig anotherOp)
        {
            return true;
        }
    }
}
