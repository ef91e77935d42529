/*
 * Runs one partial restore from start to finish and reports on it. Execute validates the config,
 * logs and reports the start, then runs a progress monitor while a PartialRestoreEngine restores
 * the selected objects. After that it sets the status, builds the output text, logs success and
 * reports the end. Any exception goes to HandleOperationException, and the finally block stops the
 * monitor and notifies ContentSPProtectionProvider on both paths. Every log and output text is
 * picked by restore type and Overwrite, and is filled from EventLogArgs, whose array order must
 * match each template's placeholders.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Text;

using Melretro.Dorvetro.Service.Interfaces;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Backup;

using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    /// <summary>
    /// Partial-restore operation whose engine is handed this instance, so the engine shares its
    /// config, message list and checked-out-files flag.
    /// </summary>
    internal sealed class PartialRestoreOperation : PartialOperation
    {
        #region Readonly Fields
        /// <summary>
        /// Same object passed to the base constructor, kept here with its restore type so
        /// restore-only settings can be read.
        /// </summary>
        private readonly InternalPartialRestoreOperationConfig restoreConfig;
        #endregion

        #region Instance Fields
        /// <summary>
        /// Starts false; when true, BuildOperationSuccessOutput adds one extra line to the output.
        /// </summary>
        private bool restoredCheckedOutFiles;
        #endregion

        #region Properties
        /// <summary>
        /// Public setter lets any code holding the operation raise the flag; it is only read when
        /// the success output is built.
        /// </summary>
        public bool RestoredCheckedOutFiles
        {
            get { return restoredCheckedOutFiles; }
            set { restoredCheckedOutFiles = value; }
        }
        #endregion

        internal PartialRestoreOperation(InternalPartialRestoreOperationConfig restoreConfig)
            : base(restoreConfig)
        {
            this.restoreConfig = restoreConfig;
        }

        internal override void Execute()
        {
            try
            {
                // Names the thread with the operation GUID only when it has no name, because a
                // .NET Framework thread name can be set just once and a second assignment throws.
                if (String.IsNullOrEmpty(System.Threading.Thread.CurrentThread.Name))
                {
                    System.Threading.Thread.CurrentThread.Name = restoreConfig.OperationGuid.ToString();
                }

                OperationStartTime = DateTime.UtcNow;

                // Runs before the start is logged or reported, so a bad config goes straight to
                // the catch without any start entry.
                ValidateRestoreOperationConfig();

                LogOperationStart();

                SendStartStatus();

                StartProgressStatusMonitor();

                using (PartialRestoreEngine restoreEngine = new PartialRestoreEngine(this))
                {
                    restoreEngine.RestoreSelectedObjects();

                    // Stopped before the end time is taken so monitoring ends with the restore;
                    // the finally block stops it again to cover the exception path.
                    StopProgressStatusMonitor();

                    OperationEndTime = DateTime.UtcNow;

                    // Success when there are no messages or none of them is a warning, otherwise
                    // Warning; for example, two messages with no warning among them still give
                    // Success.
                    if (OperationMessages.Count == 0 || !OperationMessage.WarningsExist(OperationMessages))
                    {
                        StatusCode = OperationStatusCode.Success;
                    }
                    else
                    {
                        StatusCode = OperationStatusCode.Warning;
                    }

                    // Set inside the using block, so an exception thrown while the engine is
                    // disposed reaches the catch with this flag already true.
                    OperationSuccess = true;
                }

                // Output is built before the success log and end status, so both run after Output
                // holds the final text.
                BuildOperationSuccessOutput();

                LogOperationSuccess();

                SendSuccessfulEndStatus();
            }
            catch (Exception ex)
            {
                HandleOperationException(ex);
            }
            finally
            {
                // Runs whether the restore succeeded or threw, so the provider is notified exactly
                // once per Execute.
                StopProgressStatusMonitor();

                // Notify SP protection provider
                ContentSPProtectionProvider.Instance.OnOperationCompleted(this);
            }
        }

        /// <summary>
        /// Passes no extra values, so the template gets {0} time, {1} set name, {2} target, {3}
        /// operation type, {4} restore type.
        /// </summary>
        protected override void LogOperationStart()
        {
            StringBuilder logBuilder = new StringBuilder();

            if (restoreConfig.RestoreType == PartialRestoreType.InPlace)
            {
                if (restoreConfig.Overwrite)
                {
                    logBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreStartedInPlaceFull, EventLogArgs());
                }
                else
                {
                    logBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreStartedInPlaceQuick, EventLogArgs());
                }
            }
            else if (restoreConfig.RestoreType == PartialRestoreType.OutOfPlace)
            {
                logBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreStartedOutOfPlace, EventLogArgs());
            }
            else
            {
                logBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreStartedLocal, EventLogArgs());
            }

            Logger.Instance.Info(logBuilder.ToString());
        }

        /// <summary>
        /// Adds the request's backup set GUID at {1}, which moves the set name to {2} and the later
        /// values up by one.
        /// </summary>
        protected override void LogOperationSuccess()
        {
            StringBuilder logBuilder = new StringBuilder();

            if (restoreConfig.RestoreType == PartialRestoreType.InPlace)
            {
                if (restoreConfig.Overwrite)
                {
                    logBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreSuccessInPlaceFull, EventLogArgs(restoreConfig.RequestBackupSetGuid));
                }
                else
                {
                    logBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreSuccessInPlaceQuick, EventLogArgs(restoreConfig.RequestBackupSetGuid));
                }
            }
            else if (restoreConfig.RestoreType == PartialRestoreType.OutOfPlace)
            {
                logBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreSuccessOutOfPlace, EventLogArgs(restoreConfig.RequestBackupSetGuid));
            }
            else
            {
                logBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreSuccessLocal, EventLogArgs(restoreConfig.RequestBackupSetGuid));
            }

            Logger.Instance.Info(logBuilder.ToString());
        }

        /// <summary>
        /// Besides logging, sets Output, so after a failure the error text is what the operation
        /// reports.
        /// </summary>
        protected override void LogOperationError(string errorText)
        {
            StringBuilder logBuilder = new StringBuilder();

            if (restoreConfig.RestoreType == PartialRestoreType.InPlace)
            {
                if (restoreConfig.Overwrite)
                {
                    logBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreErrorInPlaceFull, EventLogArgs(restoreConfig.RequestBackupSetGuid, errorText));
                }
                else
                {
                    logBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreErrorInPlaceQuick, EventLogArgs(restoreConfig.RequestBackupSetGuid, errorText));
                }
            }
            else if (restoreConfig.RestoreType == PartialRestoreType.OutOfPlace)
            {
                logBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreErrorOutOfPlace, EventLogArgs(restoreConfig.RequestBackupSetGuid, errorText));
            }
            else
            {
                // The local branch appends errorText again at the end. With EventLogArgs(guid,
                // errorText) the array is time, guid, error, name, target, op type, restore type,
                // error, which is indices 0 to 7.
                logBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreErrorLocal, EventLogArgs(restoreConfig.RequestBackupSetGuid, errorText).Concat(new object[] { errorText }).ToArray());
            }

            Output = logBuilder.ToString();

            Logger.Instance.Info(logBuilder.ToString());
        }

        /// <summary>
        /// The event texts' values: the time, the given ones, then the backup set's name, the restore's target, the action and the restore type.
        /// </summary>
        private object[] EventLogArgs(params object[] values)
        {
            // Out-of-place restores report the target parent object's name; every other type
            // reports the backup set directory.
            object target = restoreConfig.RestoreType == PartialRestoreType.OutOfPlace ? restoreConfig.TargetParentObjectName : restoreConfig.BackupSetDirectory;
            // EventLogArgs(guid) gives [now, guid, name, target, op type, restore type]. Each
            // extra value shifts the fixed tail by one place. The time here is local, unlike the
            // UTC start and end times.
            return new object[] { DateTime.Now }.Concat(values).Concat(new object[] { restoreConfig.BackupSetName, target, restoreConfig.OperationType, restoreConfig.RestoreType }).ToArray();
        }

        /// <summary>
        /// Fills Output with the success or warning template, then adds the checked-out note, the
        /// target URLs and the message texts in that order.
        /// </summary>
        private void BuildOperationSuccessOutput()
        {
            // Read from StatusCode, so this must run after Execute has set it.
            bool hadWarnings = StatusCode == OperationStatusCode.Warning;

            StringBuilder outputBuilder = new StringBuilder();

            if (restoreConfig.RestoreType == PartialRestoreType.InPlace)
            {
                if (restoreConfig.Overwrite)
                {
                    if (hadWarnings)
                    {
                        // Warning templates also get the message count right after the GUID. For
                        // example, five messages put 5 at {2} and the set name at {3}.
                        outputBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreWarningInPlaceFull, EventLogArgs(restoreConfig.RequestBackupSetGuid, OperationMessages.Count));
                    }
                    else
                    {
                        outputBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreSuccessInPlaceFull, EventLogArgs(restoreConfig.RequestBackupSetGuid));
                    }
                }
                else
                {
                    if (hadWarnings)
                    {
                        outputBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreWarningInPlaceQuick, EventLogArgs(restoreConfig.RequestBackupSetGuid, OperationMessages.Count));
                    }
                    else
                    {
                        outputBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreSuccessInPlaceQuick, EventLogArgs(restoreConfig.RequestBackupSetGuid));
                    }
                }
            }
            else if (restoreConfig.RestoreType == PartialRestoreType.OutOfPlace)
            {
                if (hadWarnings)
                {
                    outputBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreWarningOutOfPlace, EventLogArgs(restoreConfig.RequestBackupSetGuid, OperationMessages.Count));
                }
                else
                {
                    outputBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreSuccessOutOfPlace, EventLogArgs(restoreConfig.RequestBackupSetGuid));
                }
            }
            else
            {
                // Local restores have no warning variant and never get the message count, even
                // when StatusCode is Warning.
                outputBuilder.AppendFormat(LocalizedStrings.EventLogPartialRestoreSuccessLocal, EventLogArgs(restoreConfig.RequestBackupSetGuid));
            }

            // The note follows the main text on a new line.
            if (RestoredCheckedOutFiles)
            {
                outputBuilder.AppendLine();
                outputBuilder.Append(LocalizedStrings.OperationOutput_RestoredCheckedOutFiles);
            }


            // A blank line comes first, then each target URL on its own "Restore Target:" line; a
            // null or empty list adds nothing.
            if (restoreConfig.TargetObjectUrls != null && restoreConfig.TargetObjectUrls.Count > 0)
            {
                outputBuilder.AppendLine();

                foreach (string targetObjectUrl in restoreConfig.TargetObjectUrls)
                {
                    outputBuilder.AppendLine();
                    outputBuilder.AppendFormat("Restore Target: {0}", targetObjectUrl);
                }
            }
            // Two line breaks separate the messages from what comes before. Every message is
            // listed, not only the warnings.
            if (OperationMessages.Count > 0)
            {
                outputBuilder.AppendLine();
                outputBuilder.AppendLine();

                foreach (OperationMessage operationMessage in OperationMessages)
                {
                    outputBuilder.AppendLine(operationMessage.MessageText);
                }
            }

            Output = outputBuilder.ToString();
        }

        /// <summary>
        /// Runs the base checks first, then requires that all search results come from one backup
        /// set.
        /// </summary>
        private void ValidateRestoreOperationConfig()
        {
            // basic validation for all operation configs
            ValidateOperationConfig(restoreConfig);
            
            // A null or empty list skips the check.
            if (restoreConfig.SearchResults != null && restoreConfig.SearchResults.Count > 0)
            {
                // make sure that all of the search results have the same BackupSetGuid
                Guid searchResultBackupSetGuid = restoreConfig.SearchResults[0].BackupSetGuid;
                // The first result is compared with itself, and the first mismatch throws a
                // PBException that Execute's catch handles.
                foreach (SearchResult result in restoreConfig.SearchResults)
                {
                    if (!result.BackupSetGuid.Equals(searchResultBackupSetGuid))
                    {
                        throw new PBException(LocalizedStrings.Exception_SearchResultsNotSameBackupSet);
                    }
                }
            }
        }
    }
}
