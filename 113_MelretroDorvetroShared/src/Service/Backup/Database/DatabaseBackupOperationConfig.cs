/*
 * Sets up a database backup operation. Its constructor gives every new config a fresh
 * OperationBackupSetGuid and sets three virtual devices by default. VerifyBackup starts as false.
 */
namespace Melretro.Dorvetro.Shared.Service.Backup.Database
{
    using System;
    using Melretro.Dorvetro.Shared.Helpers;
    using Melretro.Dorvetro.Shared.Service.Management;

    [Serializable]
    public sealed class DatabaseBackupOperationConfig : DatabaseOperationConfig
    {
        public bool VerifyBackup
        {
            get; set;
        }

        public int NumberOfVirtualDevices
        {
            get;
            set;
        }

        public DatabaseBackupOperationConfig(
                RequestConfigBase requestConfig ) : base ( requestConfig )
        {
            // A new GUID is generated for each backup, unlike the restore config, which takes its
            // GUID from the caller.
            OperationBackupSetGuid = Guid.NewGuid();
            NumberOfVirtualDevices = 3;
        }
    }
}
