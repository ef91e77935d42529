/*
 * Immutable, serializable record of one SQL Server database's differential base LSN, keyed by
 * instance and database name; VssBackupSetMetadata keeps these in its DifferentialBaseLsnInfos
 * list.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.VSS.Backup
{
    [Serializable]
    public class VssBackupSetMetadataDifferentialLsnInfo
    {
        private readonly string sqlServerInstance;
        private readonly string databaseName;
        private readonly decimal differentialBaseLsn;

        public string SqlServerInstance
        {
            get{ return sqlServerInstance; }
        }

        public string DatabaseName
        {
            get{ return databaseName; }
        }

        public decimal DifferentialBaseLsn
        {
            get{ return differentialBaseLsn; }
        }

        /// <summary>
        /// Stores the three values exactly as given, with no checks on the names or the LSN.
        /// </summary>
        public VssBackupSetMetadataDifferentialLsnInfo( string sqlServerInstance, string databaseName, decimal differentialBaseLsn )
        {
            this.sqlServerInstance = sqlServerInstance ;
            this.databaseName = databaseName ;
            this.differentialBaseLsn = differentialBaseLsn ;
        }
    }
}
