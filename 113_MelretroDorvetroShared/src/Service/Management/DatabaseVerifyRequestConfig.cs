/*
 * Request config for database verification, derived from the restore request. It uses the
 * protected base constructor to set DatabaseVerify and Verify in place of the restore types.
 */
namespace Melretro.Dorvetro.Shared.Service.Management
{
    using System;
    using Melretro.Dorvetro.Shared;

    [Serializable]
    public class DatabaseVerifyRequestConfig : DatabaseRestoreRequestConfig
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DatabaseVerifyRequestConfig(
            string  requestBackupSetRoot,
            string  username
            )
            : base(
                RequestType.DatabaseVerify,
                OperationType.Verify,
                requestBackupSetRoot,
                username
                )
        {
        }
    }
}
