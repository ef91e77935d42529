/*
 * Turns a status type and an operation configuration into the matching CDB status object, with one
 * overload for the mount or backup configuration and one for the partial-restore configuration.
 * Both reject a null configuration and stamp Start and End with the current UTC time. Both take
 * progress from PercentComplete, and both give End statuses ChangesDuringBackup and an empty
 * ResultText that callers may overwrite. Any status type other than Start, Progress or End throws
 * PBException.
 */
using System;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using LocalizedStrings = Melretro.Dorvetro.Service.Backup.LocalizedStrings;
using PBException = Melretro.Dorvetro.Shared.PBException;
using SharedResources = Melretro.Dorvetro.Shared.SharedResources;
namespace Melretro.Dorvetro.Service.Backup.Partial
{
    internal static class CdbOperationStatusFactory
    {
        internal static OperationStatus Create(OperationStatusType statusType, InternalCdbOperationConfig operationConfig)
        {
            if (operationConfig == null)
            {
                throw new PBException(SharedResources.Exception_NullObject);
            }

            switch (statusType)
            {
                case OperationStatusType.Start:
                    // The third argument comes from CDBMountType here, whereas the restore
                    // overload passes BackupType in that position.
                    return new CdbStartOperationStatus(operationConfig.OperationGuid, DateTime.UtcNow,
                          operationConfig.CDBMountType,operationConfig.BackupSetDirectoryName);
                case OperationStatusType.Progress:
                    return new CdbProgressOperationStatus(operationConfig.OperationGuid, operationConfig.PercentComplete);
                case OperationStatusType.End:
                    // The timestamp is the creation time; CdbOperation later overwrites EndTime
                    // with its own OperationEndTime.
                    var endStatus = new CdbEndOperationStatus(operationConfig.OperationGuid, DateTime.UtcNow);
                    endStatus.ChangesDuringBackup = operationConfig.ChangesDuringBackup;
                    endStatus.ResultText = string.Empty;
                    return endStatus;
                default:
                    throw new PBException(LocalizedStrings.Exception_InvalidBackupStatusType);
            }
        }
        /// <summary>
        /// The provider's CreateStatus sets PercentComplete from the restore progress value before
        /// calling this overload, so Progress statuses report that value.
        /// </summary>
        internal static OperationStatus Create(OperationStatusType statusType, Restore.InternalCdbPartialOperationConfig operationConfig)
        {
            if (operationConfig == null)
            {
                throw new PBException(SharedResources.Exception_NullObject);
            }

            switch (statusType)
            {
                case OperationStatusType.Start:
                    return new CdbStartOperationStatus(operationConfig.OperationGuid, DateTime.UtcNow,
                          operationConfig.BackupType, operationConfig.BackupSetDirectoryName);
                case OperationStatusType.Progress:
                    return new CdbProgressOperationStatus(operationConfig.OperationGuid, operationConfig.PercentComplete);
                case OperationStatusType.End:
                    var endStatus = new CdbEndOperationStatus(operationConfig.OperationGuid, DateTime.UtcNow);
                    endStatus.ChangesDuringBackup = operationConfig.ChangesDuringBackup;
                    endStatus.ResultText = string.Empty;
                    return endStatus;
                default:
                    throw new PBException(LocalizedStrings.Exception_InvalidBackupStatusType);
            }
        }
    }
}
