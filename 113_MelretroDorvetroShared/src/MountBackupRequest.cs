namespace Melretro.Dorvetro.Shared
{
    using System;
    using Melretro.IO;

    /// <summary>
    /// A content database mounted from a backup set, to be dropped: the SQL instance and database it was mounted
    /// as, and the staging folder its files were copied to.
    /// </summary>
    [Serializable]
    public sealed class MountBackupRequest : BackupSetRequest
    {
        public MountBackupRequest(Guid backupSetGuid, StorageOptions storageOptions, string backupSetRoot, string backupSetDirectoryName,
                                  string sqlConnectionString, string dbName, bool detachMountedDatabase, string stagingPath)
            : base(backupSetGuid, storageOptions, backupSetRoot, backupSetDirectoryName)
        {
            SqlConnectionString = sqlConnectionString;
            DbName = dbName;
            DetachMountedDatabase = detachMountedDatabase;
            StagingPath = stagingPath;
        }

        public string SqlConnectionString { get; private set; }

        public string DbName { get; private set; }

        /// <summary>True to detach the database (keeping its files), false to drop it.</summary>
        public bool DetachMountedDatabase { get; private set; }

        public string StagingPath { get; private set; }
    }
}
