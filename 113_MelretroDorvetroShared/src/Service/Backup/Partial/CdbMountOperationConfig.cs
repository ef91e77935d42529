/*
 * Serializable settings for a Cdb mount operation, built from a CdbMountRequestConfig together
 * with the management service name and TCP port, which go to the base class. The constructor
 * copies the request's backup files, server and database names, credentials, source type, staging
 * path and SQL backup preferences. After construction only the server name, the snapshot flag, the
 * object trees and the last backup set time can be changed. Mount type and the last full backup
 * set details come from the same request through CdbOperationConfig.
 */
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SQL;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [System.Serializable()]
    public sealed class CdbMountOperationConfig : CdbOperationConfig
    {
        #region private, protected, internal, readonly variables
        private readonly SiteCollectionLockType lockType;
        private bool useContentDatabaseSnapshots;
        #endregion

        #region public variables
        public PBSerializedObjectList<LivePBWebApplication> ObjectTrees { get; set; }

        /// <summary>
        /// The constructor does not set this, so it stays at DateTime.MinValue until a caller
        /// assigns it.
        /// </summary>
        public System.DateTime LastBackupSetDateTime { get; set; }
        public SiteCollectionLockType LockType
        {
            get { return lockType; }
        }
        #endregion

        #region public properties
        public string CdbBackupFiles
	    {
            get { return _cdbBackupFiles; }
	    }

        public string CdbServerName
	    {
            get { return _cdbServerName; }
            // This is the only request-derived value with a setter, so the server can be changed
            // after construction.
            set { _cdbServerName = value; }
	    }

        public string CdbDbName
	    {
            get { return _cdbDbName; }
	    }

        public string CdbDbUserName
	    {
            get { return _cdbDbUserName; }
	    }

        public string CdbDbUserPassword
	    {
            get { return _cdbDbUserPassword; }
	    }

        public CdbRestoreSourceType CdbSourceType
	    {
            get { return _cdbSourceType;}
	    }

        public string CdbRestoreStagingPath
	    {
            get { return _cdbRestoreStagingPath; }
	    }

        public bool UseContentDatabaseSnapshots
        {
            get { return useContentDatabaseSnapshots; }
            set { useContentDatabaseSnapshots = value; }
        }
        #endregion

        #region private members
        private string _cdbBackupFiles = string.Empty;
        private string _cdbServerName = string.Empty;
        private string _cdbDbName = string.Empty;
        private string _cdbDbUserName = string.Empty;
        private string _cdbDbUserPassword = string.Empty;
        /// <summary>
        /// This has no initializer; it holds the enum's zero value only until the constructor
        /// copies the request's source type.
        /// </summary>
        private CdbRestoreSourceType _cdbSourceType ;
        private string _cdbRestoreStagingPath = string.Empty;
        #endregion

        #region public readonly members
        /// <summary>
        /// This is a public readonly field rather than a property, assigned once in the constructor
        /// from the request.
        /// </summary>
        public readonly SQLBackupPreferences _SqlBackupPreferences;
        #endregion

        #region public constructors
        public CdbMountOperationConfig(CdbMountRequestConfig requestConfig, string managementServiceName, int managementServiceTcpPort)
            : base(requestConfig, managementServiceName, managementServiceTcpPort)
        {
            // The object trees start as null and are not taken from the request; callers must
            // assign them before reading.
            ObjectTrees = null;

            _cdbBackupFiles = requestConfig.BackupFiles;
            _cdbServerName = requestConfig.DBServerName;
            _cdbDbName = requestConfig.DBName;
            _cdbDbUserName = requestConfig.DBUserName;
            _cdbDbUserPassword = requestConfig.DbUserPassword;
            _cdbSourceType = requestConfig.DbSourceType;
            _cdbRestoreStagingPath = requestConfig.RestoreStagingPath;
            _SqlBackupPreferences = requestConfig.SqlBackupPreferences;
        }
        #endregion
    }
}
