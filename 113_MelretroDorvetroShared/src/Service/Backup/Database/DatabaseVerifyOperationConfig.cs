/*
 * Verify config that keeps all of the restore config's behavior, including the caller's GUID and
 * Recovery mode, and adds nothing to it.
 */
namespace Melretro.Dorvetro.Shared.Service.Backup.Database
{
    using System;
    using Melretro.Dorvetro.Shared.Service.Management;

    [Serializable]
    public sealed class DatabaseVerifyOperationConfig : DatabaseRestoreOperationConfig
    {
        public DatabaseVerifyOperationConfig(
                RequestConfigBase requestConfig,
                Guid operationBackupSetGuid )
            : base(requestConfig, operationBackupSetGuid )
        {
        }
    }
}
