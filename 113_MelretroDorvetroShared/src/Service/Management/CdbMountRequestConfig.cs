/*
 * Carries the settings for a content-database mount request: where the backup files are, how to
 * reach the database server, the restore source type, a staging path, grooming and retention
 * values, and SQL backup preferences. The constructor passes the fixed request type CdbMount and
 * operation Mount to the base class and gives the request a fresh backup set guid. An
 * OnDeserializing hook puts the grooming fields back to false or zero before stream data is
 * applied, so an older stream without them still gives defined values.
 */
using Melretro.Dorvetro.Shared.SQL;
namespace Melretro.Dorvetro.Shared.Service.Management
{
    /// <summary>
    /// AE config object in the distributed environment between the UI and Service
    /// </summary>
    [System.Serializable]
    public class CdbMountRequestConfig : CdbRequestConfig
    {
        /// <summary>
        /// Starts as an empty string, which per BackupFiles means the local file system until a
        /// caller sets a foreign root.
        /// </summary>
        private string backupFiles = System.String.Empty;        
        private string dbServerName = System.String.Empty;
        private string dbName = System.String.Empty;
        private string dbUserName = System.String.Empty;
        private string dbUserPassword = System.String.Empty;
        /// <summary>
        /// Holds the enum's zero value until DbSourceType is assigned.
        /// </summary>
        private CdbRestoreSourceType _dbSourceType;
        private string _stagingPath = System.String.Empty;
        private bool useCustomGrooming;
        /// <summary>
        /// Zero until set, and put back to zero by SetOptionalFields when no value is in the
        /// stream.
        /// </summary>
        private int daysUntilBackupSetExpires;
        private int numberOfGoodBackupsToRetain;
        /// <summary>
        /// Stays null until assigned, and SetOptionalFields does not reset it.
        /// </summary>
        private Melretro.Dorvetro.Shared.SQL.SQLBackupPreferences m_SqlBackupPreferences;
        /// <summary>
        /// In the UI, empty string for local file system, nonempty for foreign backup set files root
        /// </summary>
        public string BackupFiles
        {
            get { return backupFiles; }
            set { backupFiles = value; }
        }



        /// <summary>
        /// DB Backup Server Name.
        /// </summary>
        public string DBServerName
        {
            get { return dbServerName; }
            set { dbServerName = value; }
        }        
        /// <summary>
        /// DB Backup Name.
        /// </summary>
        public string DBName
        {
            get { return dbName; }
            set { dbName = value; }
        }
       
        /// <summary>
        /// DB Server User Name.
        /// </summary>
        public string DBUserName
        {
            get { return dbUserName; }
            set { dbUserName = value; }
        }

        /// <summary>
        /// DB Server User Password.
        /// </summary>
        public string DbUserPassword
        {
            get { return dbUserPassword; }
            set { dbUserPassword = value; }
        }

        /// <summary>
        /// Storage Device Type(Device or File).
        /// </summary>
        public CdbRestoreSourceType DbSourceType
        {
            get { return _dbSourceType; }
            set { _dbSourceType = value; }
        }

       
        public string RestoreStagingPath
        {
            get { return _stagingPath; }
            set { _stagingPath = value; }
        }

        public bool UseCustomGrooming
        {
            get { return useCustomGrooming; }
            set { useCustomGrooming = value; }
        }

        public int DaysUntilBackupSetExpires
        {
            get
            {
                return daysUntilBackupSetExpires;
            }
            set
            {
                daysUntilBackupSetExpires = value;
            }
        }

        public int NumberOfGoodBackupsToRetain
        {
            get
            {
                return numberOfGoodBackupsToRetain;
            }
            set
            {
                numberOfGoodBackupsToRetain = value;
            }
        }
        /// <summary>
        /// SQL Backup software preferences.
        /// </summary>        
        public Melretro.Dorvetro.Shared.SQL.SQLBackupPreferences SqlBackupPreferences
        {
            get
            {
                return m_SqlBackupPreferences;
            }
            set
            {
                m_SqlBackupPreferences = value;
            }
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="storageOptions"></param>
        /// <param name="requestBackupSetRoot"></param>
        /// <param name="username"></param>
        /// <param name="requestSource"></param>
        public CdbMountRequestConfig(Melretro.IO.StorageOptions storageOptions, string requestBackupSetRoot, string username, RequestSourceType requestSource, CdbMountType cdbBackupType, System.Guid farmId)
            : base(RequestType.CdbMount, OperationType.Mount, storageOptions, requestBackupSetRoot,  username, requestSource,cdbBackupType,farmId)
        {
            // Each construction makes a new guid, so two configs built from the same arguments
            // still get different backup set ids.
            RequestBackupSetGuid = System.Guid.NewGuid();
        }

        /// <summary>
        /// OnDeserializing runs before values are read from the stream, so fields that are in the
        /// stream overwrite these defaults and missing fields keep them.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializing]
        private void SetOptionalFields(System.Runtime.Serialization.StreamingContext sc)
        {
            useCustomGrooming = false;
            daysUntilBackupSetExpires = 0;
            numberOfGoodBackupsToRetain = 0;
        }
    }
}
