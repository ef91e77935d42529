/*
 * Sets up a database restore from an existing backup set. The caller passes in the backup set GUID
 * instead of having one generated. RecoveryMode starts as Recovery, and RestoreReplace starts as
 * false.
 */
namespace Melretro.Dorvetro.Shared.Service.Backup.Database
{
    using System;
    using Melretro.Dorvetro.Shared.Service.Management;

    [Serializable]
    public class DatabaseRestoreOperationConfig : DatabaseOperationConfig
    {
        public bool RestoreReplace 
        {
            get; set;
        }

        public DatabaseRestoreOperationConfig( RequestConfigBase requestConfig, Guid operationBackupSetGuid )
            : base(requestConfig )
        {
            OperationBackupSetGuid = operationBackupSetGuid;
            RecoveryMode = DatabaseRecoveryMode.Recovery;
        }
    }
}
