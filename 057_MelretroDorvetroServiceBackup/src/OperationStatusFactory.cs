using Microsoft.SharePoint.Administration;

using Melretro.Dorvetro.Service.Backup.Database;
using Melretro.Dorvetro.Service.Backup.Partial;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Service.Backup
{
    /// <summary>
    /// Provides methods to construct instances of the OperationStatus class.
    /// </summary>
    internal static class OperationStatusFactory
    {
        // -----------------------------------------------------------------------------------------
        // Internal methods.
        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// Returns an instance of the correct type of <see cref="OperationStatus"/>.
        /// </summary>
        /// <param name="statusType">The type of status to construct.</param>
        /// <param name="operationConfig">The operation configuration from which to construct the specific type of operation status object.</param>
        /// <returns>
        /// An instance of the correct type of <see cref="OperationStatus"/>, such as DatabaseBackupOperationStatus.
        /// </returns>
        internal static OperationStatus Create(OperationStatusType statusType, InternalOperationConfig operationConfig)
        {
            if (operationConfig == null)
            {
                throw new PBException(Melretro.Dorvetro.Shared.SharedResources.Exception_NullObject);
            }

            if (operationConfig is InternalDatabaseOperationConfig)
            {
                return DatabaseOperationStatusFactory.Create(statusType, (InternalDatabaseOperationConfig)operationConfig);
            }

            if (operationConfig is InternalPartialOperationConfig)
            {
                return PartialOperationStatusFactory.Create(statusType, (InternalPartialOperationConfig)operationConfig);
            }

            throw new PBException("BUG: Operation config not recognized");
        }
    }
}
