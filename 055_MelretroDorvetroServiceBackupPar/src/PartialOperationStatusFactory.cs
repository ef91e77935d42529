/*
 * Builds the status objects that a partial operation reports, reading values from the config at
 * the moment of the call. A start status carries the operation ID, the current UTC time, the
 * partial backup type and the backup set directory name. A progress status carries web counts and
 * byte totals. An end status holds only the ID, the time and the changes-during-backup flag, and
 * its result text is blank. Callers cast the result to the concrete type and fill in the rest of
 * an end status themselves, as PartialOperation does.
 */
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Status;
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    internal static class PartialOperationStatusFactory
    {
        /// <summary>
        /// Creates a status object based on a specific type of status
        /// </summary>
        /// <remarks>
        /// Start status have only the unique operation ID and the date with which the operation started.
        /// Progress status have the unique operation ID, the total webs to process, the webs already processed, the bytes written and the compressed bytes written.
        /// End status have the unique operation ID, the status code, the date with which the operation finished, the total uncompressed and compressed bytes written and operation output
        /// </remarks>
        /// <param name="statusType">Type of status to be generated.</param>
        /// <param name="operationConfig">The operation config.</param>
        /// <returns>
        /// An <see cref="OperationStatus"/> object containing the status information 
        /// </returns>
        /// <exception cref="PBException">If the type of operation status provided is not one of those specified(or null) or if the operation config is null</exception>        
        internal static OperationStatus Create(OperationStatusType statusType, InternalPartialOperationConfig operationConfig)
        {
            // A null config throws before the status type is examined, so a null config with an
            // invalid type still reports the null object.
            if (operationConfig == null)
            {
                throw new PBException(Shared.SharedResources.Exception_NullObject);
            }

            switch (statusType)
            {
                case OperationStatusType.Start:
                    return new PartialStartOperationStatus(operationConfig.OperationGuid, DateTime.UtcNow, operationConfig.PartialBackupType, operationConfig.BackupSetDirectoryName);
                case OperationStatusType.Progress:
                    // Each progress status is a snapshot of the config at call time. For example,
                    // after 3 of 10 webs it reports 10 total and 3 processed, and it does not
                    // change as processing continues.
                    return new PartialProgressOperationStatus(operationConfig.OperationGuid, operationConfig.TotalWebs,
                                                              operationConfig.ProcessedWebs,
                                                              operationConfig.UncompressedBytes, operationConfig.CompressedBytes);
                case OperationStatusType.End:
                    var endPartialStatus = new PartialEndOperationStatus(operationConfig.OperationGuid, DateTime.UtcNow);
                    endPartialStatus.ChangesDuringBackup = operationConfig.ChangesDuringBackup;

                    // This is meant to be empty since the status is sent upon completion of the operation
                    endPartialStatus.ResultText = string.Empty;

                    return endPartialStatus;

                // Any value other than Start, Progress and End throws, including one cast from an
                // integer.
                default:
                    throw new PBException(LocalizedStrings.Exception_InvalidBackupStatusType);
            }
        }
    }
}
