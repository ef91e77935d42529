/*
 * Shared enums for storage device kinds, database backup types, recovery modes and major SQL
 * Server versions.
 */
using System;

namespace Melretro.Dorvetro.Shared
{
    [Serializable]
    public enum StorageDevice
    {
        Disk = 0,
        Tape = 1,
        RemoteFileSystem = 2,
        SharedFolder = 3,
        /// <summary>
        /// TAPE has the same value as Tape (1), so either name parses to the same value.
        /// </summary>
        TAPE = Tape,
        Tsm = 4,
        NetworkShare = 5,
        S3 = 6,
        Azure = 7
    }

    [Serializable]
    public enum DatabaseBackupType
    {
        Full = 0,
        Differential = 1
    }

    [Serializable]
    public enum DatabaseRecoveryMode
    {
        Recovery = 0,
        NoRecovery = 1,
        Standby = 2
    }

    [Serializable]
    public enum SqlServerVersionMajor
    {
        /// <summary>
        /// These values start at 8, not 0, so the default value 0 has no name.
        /// </summary>
        Sql2000 = 8,
        Sql2005 = 9,
        Sql2008 = 10
    }
}
