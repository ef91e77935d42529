/*
 * Reports the start of a database operation with details about storage, the server instance and
 * the database. The backup filename, instance name, database name and database owner are stored in
 * full. Their getters shorten them to the repository's maximum lengths each time they are read,
 * through SharedHelper.TruncateToMaxLength. ServerName, StorageOptions and InstanceVersion have no
 * length limit and are returned as stored. The numeric state and size fields are plain values that
 * this class does not check.
 */
namespace Melretro.Dorvetro.Shared.Service.Backup.Database
{
    using System;
    using Melretro.Dorvetro.Shared.Service.Status;
    using Melretro.Dorvetro.Shared.Helpers;

    [Serializable]
    public class DatabaseStartOperationStatus :
            StartOperationStatus
    {
        #region Members

        /// <summary>
        /// Holds the full filename; only the getter shortens it.
        /// </summary>
        private string backupFilename;
        #endregion

        #region Properties

        public string BackupFilename 
        {
            get 
            {
                // Truncation happens on every read, so the stored value can be longer than what
                // callers receive.
                return SharedHelper.TruncateToMaxLength( backupFilename, SharedConstants.Repository_BackupFilenameMaxLength );
            }
            set
            {
                backupFilename = value;
            } 
        }

        public StorageDevice Storage
        {
            get; set;
        }

        public string StorageOptions
        {
            get; set;
        }

        //SQL Server Instance Info
        public string ServerName
        {
            get; set;
        }
        /// <summary>
        /// Holds the full instance name; the getter limits it to the instance name maximum.
        /// </summary>
        private string instanceName;


        public string InstanceName
        {
            get 
            {
                return SharedHelper.TruncateToMaxLength( instanceName, SharedConstants.Repository_InstanceNameMaxLength );
            } 
            set  
            {
                instanceName = value;
            }
        }

        public int InstanceState
        {
            get; set;
        }
        
        public string InstanceVersion
        {
            get; set;
        }

        /// <summary>
        /// Database Info
        /// </summary>
        private string databaseName; // SQL Server max string size

        /// <summary>
        /// Holds the full database name; the getter limits it to the database name maximum.
        /// </summary>
        public string DatabaseName 
        { 
            get 
            {
                return SharedHelper.TruncateToMaxLength( databaseName, SharedConstants.Repository_DatabaseNameMaxLength );
            }
            set
            {
                databaseName = value;
            } 
        }

        public long DatabaseSize
        {
            get; set;
        }

        private string databaseOwner;

        /// <summary>
        /// The owner is limited to the username maximum, not a separate owner limit.
        /// </summary>
        public string DatabaseOwner 
        {
            get
            {
                return SharedHelper.TruncateToMaxLength( databaseOwner, SharedConstants.Repository_UsernameMaxLength );
            }
            set
            {
                databaseOwner = value;
            } 
        }
        
        public int DatabaseState
        {
            get; set;
        }

        public DatabaseBackupType DatabaseBackupType
        {
            get; set;
        }

        #endregion
    }
}
