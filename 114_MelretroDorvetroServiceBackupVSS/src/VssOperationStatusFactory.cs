/*
 * Maps each operation status type to a new VSS status object built from the config's operation
 * GUID and counters, and throws on a null config or an unknown type.
 */
using System;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Service.Backup.VSS
{
    internal static class VssOperationStatusFactory
    {
        internal static OperationStatus Create(OperationStatusType statusType, InternalVssOperationConfig operationConfig)
        {
            // A null config is rejected before the switch, so every branch can read its fields.
            if (operationConfig == null)
                throw new PBException(SharedResources.Exception_NullObject);

            switch (statusType)
            {
                case OperationStatusType.Start:

                    // The start time is taken from the current UTC clock, not from the config.
                    return new VssStartOperationStatus(operationConfig.OperationGuid, DateTime.UtcNow, operationConfig.BackupSetDirectoryName);

                case OperationStatusType.Progress:

                    // Reports the total uncompressed byte count alongside the uncompressed and
                    // compressed counts reached so far.
                    return new VssProgressOperationStatus(operationConfig.OperationGuid, operationConfig.TotalUncompressedBytes, operationConfig.UncompressedBytes, operationConfig.CompressedBytes);

                case OperationStatusType.End:

                    EndOperationStatus endOperationStatus = new VssEndOperationStatus(operationConfig.OperationGuid, DateTime.UtcNow);
                    endOperationStatus.ChangesDuringBackup = operationConfig.ChangesDuringBackup;
                    // ResultText starts empty; VssOperation then sets it and the other result
                    // fields before submitting.
                    endOperationStatus.ResultText = string.Empty;
                    return endOperationStatus;

                case OperationStatusType.SubmitOperations:

                    return new VssSubmitOperationsOperationStatus(operationConfig.OperationGuid);

                default:
                    // Any other status type value throws instead of returning null.
                    throw new PBException(global::Melretro.Dorvetro.Service.Backup.LocalizedStrings.Exception_InvalidBackupStatusType);
            }
        }
    }
}
