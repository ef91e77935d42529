/*
 * Serializable settings for a partial backup, built from a PartialBackupRequestConfig, with the
 * service name and port passed to the base. The constructor chooses the site collection lock type
 * from the backup type and copies the object trees and snapshot flag. The lock type is fixed after
 * construction, while the object trees, the snapshot flag and the last backup set time can still
 * be set.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [Serializable()]
    public sealed class PartialBackupOperationConfig : PartialOperationConfig
    {
        #region private, protected, internal, readonly variables
        private readonly SiteCollectionLockType lockType;
        private bool useContentDatabaseSnapshots;
        #endregion

        #region public variables
        public PBSerializedObjectList<LivePBWebApplication> ObjectTrees { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays at DateTime.MinValue until assigned.
        /// </summary>
        public DateTime LastBackupSetDateTime { get; set; }
        public SiteCollectionLockType LockType
        {
            get { return lockType; }
        }

        public bool UseContentDatabaseSnapshots
        {
            get { return useContentDatabaseSnapshots; }
            set { useContentDatabaseSnapshots = value; }
        }
        #endregion

        #region public constructors
        public PartialBackupOperationConfig(PartialBackupRequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort)
            : base(requestConfig, managementServiceName, managementServiceTcpPort)
        {
            //note:  if the backup is to be full, then we want the lock type to match
            //for the full lock type.
            if(requestConfig.PartialBackupType == PartialBackupType.Full)
            {
                lockType = requestConfig.FullLockType;
            }
            else
            {
                // Any backup type other than Full, including the enum's zero value, takes the
                // differential lock type.
                lockType = requestConfig.DiffLockType;
            }
            ObjectTrees = requestConfig.ObjectTrees;
            UseContentDatabaseSnapshots = requestConfig.UseContentDatabaseSnapshots;
        }
        #endregion
    }
}
