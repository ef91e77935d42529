namespace Melretro.Dorvetro.Shared.Service.Management
{
    using Melretro.Dorvetro.Shared;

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
