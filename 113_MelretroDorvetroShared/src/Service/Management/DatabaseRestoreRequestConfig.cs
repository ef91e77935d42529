/*
 * Request config for a database restore. The public constructor fixes the request type to
 * DatabaseRestore and the operation type to Restore. The protected constructor lets subclasses
 * such as the verify request use their own types while keeping this class's place in the
 * hierarchy.
 */
namespace Melretro.Dorvetro.Shared.Service.Management
{
    using System;
    using Melretro.Dorvetro.Shared;

    [ Serializable ]
    public class DatabaseRestoreRequestConfig : DatabaseRequestConfig
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DatabaseRestoreRequestConfig(
            string  requestBackupSetRoot,
            string  username
            )
            : base(
                RequestType.DatabaseRestore,
                OperationType.Restore,
                requestBackupSetRoot,
                username
                )
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected
        DatabaseRestoreRequestConfig(
            RequestType     requestType,
            OperationType   operationType,
            string          requestBackupSetRoot,
            string          username
            )
            : base(
                requestType,
                operationType,
                requestBackupSetRoot,
                username
                )
        {
        }
    }
}
