/*
 * Runs one partial backup from start to finish. Execute stamps the start time, validates the
 * config, derives the backup set directory name, and logs and reports the start. It then has a
 * PartialBackupEngine build its index and back up the selected objects while a progress monitor
 * runs. On completion it picks Success or SuccessWithWarnings, builds the Output text and writes
 * the backup set metadata before logging and reporting the end. Any exception goes to
 * HandleOperationException, and the finally block stops the monitor and notifies the protection
 * provider on every path.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Melretro.IO;
using Melretro.Dorvetro.Service.Backup.Partial.BackupCore;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Communication;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.Restore;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SPWrappers.Live.Basic;

namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
    internal sealed class PartialBackupOperation : PartialOperation
    {
        private readonly InternalPartialBackupOperationConfig backupConfig;

        /// <summary>
        /// Create the partial backup operation object
        /// </summary>
        internal PartialBackupOperation(InternalPartialBackupOperationConfig backupOperationConfig) :
            base(backupOperationConfig)
        {
            backupConfig = backupOperationConfig;
        }

        internal override void Execute()
        {
            try
            {
                // The name is set only when the thread has none, because the .NET Framework throws
                // InvalidOperationException if a thread's Name is assigned a second time.
                if (String.IsNullOrEmpty(Thread.CurrentThread.Name))
                {
                    Thread.CurrentThread.Name = backupConfig.OperationGuid.ToString();
                }
                // Config and operation get the same UTC instant; the metadata constructor later
                // reads the config's StartDate.
                backupConfig.StartDate = OperationStartTime = DateTime.UtcNow;

                ValidateBackupOperationConfig();

                GenerateBackupSetDirectoryName();

                LogOperationStart();

                SendStartStatus();

                using (PartialBackupEngine backupEngine = new PartialBackupEngine(this))
                {
                    backupEngine.ConstructIndex();

                    // The monitor starts only after the index is built, so it covers just the copy
                    // of the selected objects.
                    StartProgressStatusMonitor();

                    backupEngine.BackupSelectedObjects();

                    // Stopped here on the success path; the finally block stops it again so that
                    // an exception does not leave it running.
                    StopProgressStatusMonitor();

                    backupConfig.EndDate = OperationEndTime = DateTime.UtcNow;

                    // Messages that are not warnings still give Success. For example, two
                    // informational messages give Success, yet BuildOperationSuccessOutput still
                    // lists both, since it tests only the count.
                    if (OperationMessages.Count == 0 || !OperationMessage.WarningsExist(OperationMessages))
                    {
                        StatusCode = OperationStatusCode.Success;
                    }
                    else
                    {
                        StatusCode = OperationStatusCode.SuccessWithWarnings;
                    }
                    OperationSuccess = true;

                    BuildOperationSuccessOutput();

                    // write backup set metadata file
                    backupEngine.WriteBackupSetMetadata();
                }

                LogOperationSuccess();

                SendSuccessfulEndStatus();
            }
            catch (Exception ex)
            {
                HandleOperationException(ex);
            }
            finally
            {
                StopProgressStatusMonitor();
                // This runs after success and after a handled failure alike.
                ContentSPProtectionProvider.Instance.OnOperationCompleted(this);
            }
        }

        protected override void LogOperationStart()
        {
            StringBuilder eventText = new StringBuilder();
            eventText.AppendFormat(LocalizedStrings.EventLogPartialBackupStarted, EventLogArgs());

            Logger.Instance.Info(eventText.ToString());
        }

        protected override void LogOperationSuccess()
        {
            StringBuilder eventText = new StringBuilder();
            eventText.AppendFormat(LocalizedStrings.EventLogPartialBackupSuccess, EventLogArgs(backupConfig.OperationBackupSetGuid));
            
            Logger.Instance.Info(eventText.ToString());
        }

        protected override void LogOperationError(string errorText)
        {
            StringBuilder eventText = new StringBuilder();
            eventText.AppendFormat(LocalizedStrings.EventLogPartialBackupError, EventLogArgs(backupConfig.OperationBackupSetGuid, errorText));
            // The error text also becomes Output, and it is logged at Info level like the other
            // events.
            Output = eventText.ToString();
            Logger.Instance.Info(eventText.ToString());
        }

        /// <summary>
        /// The event texts' values: the time, the given ones, then the backup set's name, its directory, the action and the backup type.
        /// </summary>
        private object[] EventLogArgs(params object[] values)
        {
            // Caller values go between the time and the config values, so format indexes shift.
            // EventLogArgs(guid) gives {0} time, {1} guid and {2}..{5} name, directory, operation
            // type and backup type; EventLogArgs(guid, errorText) moves those four to {3}..{6}.
            // The time is local, while StartDate and EndDate are UTC.
            return new object[] { DateTime.Now }.Concat(values).Concat(new object[] { backupConfig.BackupSetName, backupConfig.BackupSetDirectory, backupConfig.OperationType, backupConfig.PartialBackupType }).ToArray();
        }

        /// <summary>
        /// Build output string from operation datas
        /// </summary>
        private void BuildOperationSuccessOutput()
        {
            bool IsOperationSuccessWithWarnings = StatusCode == OperationStatusCode.SuccessWithWarnings;
            StringBuilder output = new StringBuilder();
            if (IsOperationSuccessWithWarnings)
            {
                // The warning text gets the message count as an extra value, so its config values
                // start at {3}.
                output.AppendFormat(LocalizedStrings.EventLogPartialBackupWarning, EventLogArgs(backupConfig.OperationBackupSetGuid, OperationMessages.Count));
            }
            else
            {
                output.AppendFormat(LocalizedStrings.EventLogPartialBackupSuccess, EventLogArgs(backupConfig.OperationBackupSetGuid));
            }

            if (OperationMessages.Count > 0)
            {
                // The first AppendLine ends the header line and the second leaves a blank line
                // before the messages, one per line.
                output.AppendLine();
                output.AppendLine();
                foreach (OperationMessage warning in OperationMessages)
                {
                    output.AppendLine(warning.MessageText);
                }
            }
            Output = output.ToString();
        }

        #region Configuration Validation

        private void ValidateBackupOperationConfig()
        {
            ValidateOperationConfig(backupConfig);
        }

        #endregion
    }
}
