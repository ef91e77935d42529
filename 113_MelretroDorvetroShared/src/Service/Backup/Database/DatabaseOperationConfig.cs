/*
 * Abstract base holding the database settings shared by the backup, restore and verify operation
 * configs, and passes the request config on to OperationConfig. Only the instance name has custom
 * logic: the setter stores it in upper case.
 */
namespace Melretro.Dorvetro.Shared.Service.Backup.Database
{
    using System;
    using Melretro.Dorvetro.Shared.Helpers;
    using Melretro.Dorvetro.Shared.Service.Management;

    [Serializable]
    public abstract class DatabaseOperationConfig: OperationConfig
    {
        /// <summary>
        /// Backing field for the upper-cased instance name.
        /// </summary>
        private string sqlServerInstanceName;

        public string BackupFilename
        {
            get; set;
        }

        public string SqlServerInstanceName 
        { 
            get { return sqlServerInstanceName; } 
            // Assigning null is ignored and keeps the previous name. "sql01\inst" is stored as
            // "SQL01\INST", using current-culture casing rules.
            set  { if( value != null ) sqlServerInstanceName = value.ToUpper(); } 
        }

        public string DatabaseName
        {
            get; set;
        }

        public DatabaseBackupType DatabaseBackupType
        {
            get; set;
        }

        public DatabaseRecoveryMode RecoveryMode
        {
            get; set;
        }

        public string UndoFilename
        {
            get; set;
        }

        protected DatabaseOperationConfig( RequestConfigBase requestConfig )
            : base( requestConfig ) { }
    }
}
