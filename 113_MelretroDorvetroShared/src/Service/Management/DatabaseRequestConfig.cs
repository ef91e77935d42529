/*
 * Abstract base for database request configs. Its protected constructor passes the request type,
 * operation type, backup set root and username unchanged to RequestConfigBase.
 */
namespace Melretro.Dorvetro.Shared.Service.Management
{
    using System;
    using Melretro.Dorvetro.Shared;

    [ Serializable ]
    public abstract class DatabaseRequestConfig : RequestConfigBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        protected
        DatabaseRequestConfig(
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
        { }
    }
}
