/*
 * Runs one VSS restore from start to end and reports its outcome. Execute first checks the config,
 * the service and calling users, the required services and, for in-place restores, the SQL
 * instance. It then logs and announces the start and hands the work to an engine chosen by restore
 * type. Afterwards it sets the status code and builds the output text. Any exception goes to
 * HandleOperationException. The finally block always logs the elapsed time, stops the progress
 * monitor and tells the protection provider that the operation has finished. The log overrides
 * pick their message text by restore type and all end with the same suffix.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text;

using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.VSS;
using Logger = Melretro.Dorvetro.Shared.Logger;

using System.Threading;

namespace Melretro.Dorvetro.Service.Backup.VSS.Restore
{
    internal sealed class VssRestoreOperation : VssOperation
	{
        #region Private Members
        /// <summary>
        /// Seconds, written into the SQL connection string as its connection timeout for each
        /// attempt.
        /// </summary>
        private const int Timeout = 60; // sec
        private const int Retries = 3;

        private readonly InternalVssRestoreOperationConfig restoreConfig;
        #endregion
        #region Constructor Destructor
		internal VssRestoreOperation(InternalVssRestoreOperationConfig restoreConfig)
            : base(restoreConfig)
		{
			this.restoreConfig = restoreConfig;
		}
		#endregion

		#region Protected Methods
		/// <summary>
		/// Engines are given this operation rather than the config, so they work through its shared
		/// state, such as OperationMessages and the progress monitor.
		/// </summary>
		internal override void Execute()
		{
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            try
            {
                // An existing thread name is left as it is; otherwise the operation GUID becomes
                // the name.
                if (string.IsNullOrEmpty(Thread.CurrentThread.Name))
                {
                    Thread.CurrentThread.Name = this.restoreConfig.OperationGuid.ToString();
                }

                // save the operation start time
                OperationStartTime = DateTime.UtcNow;

                // do some checks to make sure nothing is missing
                // and the operation can start
                ValidateRestoreOperationConfig();
                // These checks run before anything is logged or sent, so a failed check goes
                // straight to the catch block and no start status is ever sent.
                ConfirmServiceUserIsFarmAdmin();
                ConfirmCallingUserIsSPFarmAdmin();
                ConfirmServicesAreStarted();
                ValidateSqlInstance();

                // log start
                LogOperationStart();

                // notify listeners that the operation has started
                SendStartStatus();

                // start percent status monitor if necessary
                StartProgressStatusMonitor();

                // Stays false for any restore type without an engine, because that branch throws
                // before reading it.
                bool invalidEncryptionKey = false;

                // perform the right operation
				if (restoreConfig.RestoreType == VssRestoreType.InPlaceFull)
				{
                    using (VssRestoreEngine engine = new VssRestoreEngine(this))
                    {
                        engine.Restore();

                        invalidEncryptionKey = engine.InvalidEncryptionKey;
                    }
				}
				else if (restoreConfig.RestoreType == VssRestoreType.FilesOnly ||
					restoreConfig.RestoreType == VssRestoreType.PrepareForMount)
                {
                    using (FileRestoreEngine engine = new FileRestoreEngine(this))
                    {
                        engine.Restore();

                        invalidEncryptionKey = engine.InvalidEncryptionKey;
                    }
                }
                else
                {
                    throw new NotImplementedException(string.Format("Restore type {0} not implemented", restoreConfig.RestoreType));
                }

                // did an invalid encryption error occur?
                if (invalidEncryptionKey)
                {
                    // An invalid key becomes a failure only when an error message was recorded;
                    // with none, the run goes on to the normal status and success steps.
                    OperationMessage firstErrorMessage = OperationMessages.FirstOrDefault(m => m.MessageLevel == OperationMessageLevel.Error);
                    if (firstErrorMessage != null)
                    {
                        throw new Exception(firstErrorMessage.MessageText);
                    }
                }

                // stop percent status monitor
                StopProgressStatusMonitor();

                // save the operation end time
                OperationEndTime = DateTime.UtcNow;

                // determine status
                if (OperationMessages.Count == 0 ||
                    OperationMessage.WarningsExist(OperationMessages) == false)
                {
                    // Also reached when there are messages but none is a warning, so errors
                    // recorded without an exception still end as SuccessfulCompletion.
                    StatusCode = OperationStatusCode.SuccessfulCompletion;
                }
                else
                {
                    StatusCode = OperationStatusCode.Warning;
                }

                // build success output
                OperationSuccess = true;

                BuildOperationSuccessOutput();

                // log success
                LogOperationSuccess();

                // notify listeners that operation ended successfully
                SendSuccessfulEndStatus();
            }
            catch (Exception ex)
            {
                // Every failure, including the invalid-key exception and the
                // NotImplementedException for an unknown restore type, takes this single path.
                HandleOperationException(ex);
            }
            finally
            {
                stopWatch.Stop();

                Logger.Instance.Debug(
					string.Format("Operation elapsed time: {0:0.000} seconds", stopWatch.Elapsed.TotalSeconds));

                // Repeated here so the monitor is also stopped when a step before the stop in the
                // try block throws.
                StopProgressStatusMonitor();

                // Sits in finally so the provider is told of completion after success and failure
                // alike.
                VssSPProtectionProvider.Instance.OnOperationCompleted(this);
            }
		}

        /// <summary>
        /// An unknown restore type matches neither branch, so the message is just a line break
        /// followed by the suffix.
        /// </summary>
        protected override void LogOperationStart()
        {
            StringBuilder eventLogMessage = new StringBuilder();

            if (restoreConfig.RestoreType == VssRestoreType.InPlaceFull)
            {
                eventLogMessage.AppendFormat(
                    LocalizedStrings.EventLogVssRestoreStartedInPlaceFull,
                    restoreConfig.BackupSetName,
                    restoreConfig.BackupSetDirectory);
            }
            else if (restoreConfig.RestoreType == VssRestoreType.FilesOnly ||
                    restoreConfig.RestoreType == VssRestoreType.PrepareForMount)
            {
                eventLogMessage.AppendFormat(
                    LocalizedStrings.EventLogVssRestoreStartedCopyFilesOnly,
                    restoreConfig.BackupSetName,
                    restoreConfig.BackupSetDirectory);
            }

            eventLogMessage.AppendLine();
            // The first suffix argument is true when this operation is not dependent on another
            // one, and the second is the operation GUID.
            eventLogMessage.AppendFormat(
                LocalizedStrings.EventLogVssOperationSuffix,
                (restoreConfig.IsDependentOperation == false),
                restoreConfig.OperationGuid);

            Logger.Instance.Info(eventLogMessage.ToString());
        }

        protected override void LogOperationSuccess()
        {
            StringBuilder eventLogMessage = new StringBuilder();

            eventLogMessage.Append(Output);
            eventLogMessage.AppendLine();
            eventLogMessage.AppendFormat(
                LocalizedStrings.EventLogVssOperationSuffix,
                (restoreConfig.IsDependentOperation == false),
                restoreConfig.OperationGuid);

            Logger.Instance.Info(eventLogMessage.ToString());
        }

        /// <summary>
        /// The log level is Info, like the start and success messages; only the format strings mark
        /// this as an error.
        /// </summary>
        protected override void LogOperationError(string errorText)
        {
            StringBuilder eventLogMessage = new StringBuilder();

            if (restoreConfig.RestoreType == VssRestoreType.InPlaceFull)
            {
                eventLogMessage.AppendFormat(
                    LocalizedStrings.EventLogVssRestoreErrorInPlaceFull,
                    restoreConfig.BackupSetName,
                    restoreConfig.BackupSetDirectory);
            }
            else if (restoreConfig.RestoreType == VssRestoreType.FilesOnly ||
                    restoreConfig.RestoreType == VssRestoreType.PrepareForMount)
            {
                eventLogMessage.AppendFormat(
                    LocalizedStrings.EventLogVssRestoreErrorCopyFilesOnly,
                    restoreConfig.BackupSetName,
                    restoreConfig.BackupSetDirectory);
            }

            eventLogMessage.AppendLine();
            eventLogMessage.AppendFormat(
                LocalizedStrings.EventLogVssOperationSuffix,
                (restoreConfig.IsDependentOperation == false),
                restoreConfig.OperationGuid);

            Logger.Instance.Info(eventLogMessage.ToString());
        }

        /// <summary>
        /// Output is the header chosen by restore type and warning state, formatted with set name
        /// and directory. If any messages exist, it is followed by one blank line and then each
        /// message text on its own line; for example, two warnings give the warning header, an
        /// empty line and the two texts.
        /// </summary>
        private void BuildOperationSuccessOutput()
        {
            // build success output
            bool warningsExist = OperationMessage.WarningsExist(OperationMessages);
            StringBuilder output = new StringBuilder();
            string operationMessage = string.Empty;

            switch (restoreConfig.RestoreType)
            {
                case VssRestoreType.InPlaceFull:
                    operationMessage = warningsExist ?
                        LocalizedStrings.EventLogVssRestoreWarningInPlaceFull :
                        LocalizedStrings.EventLogVssRestoreSuccessInPlaceFull;
                    break;
                case VssRestoreType.FilesOnly:
                    operationMessage = warningsExist ?
                        LocalizedStrings.EventLogVssRestoreWarningCopyFilesOnly :
                        LocalizedStrings.EventLogVssRestoreSuccessCopyFilesOnly;
                    break;
                case VssRestoreType.PrepareForMount:
                    operationMessage = warningsExist ?
                        LocalizedStrings.EventLogVssRestoreWarningPrepateForMount :
                        LocalizedStrings.EventLogVssRestoreSuccessPrepareForMount;
                    break;
            }

            // Stays empty for an unknown restore type, so the output then holds only the messages.
            if (string.IsNullOrEmpty(operationMessage) == false)
            {
                output.AppendFormat(
                    operationMessage,
                    restoreConfig.BackupSetName,
                    restoreConfig.BackupSetDirectory);
            }

            if (OperationMessages.Count > 0)
            {
                output.AppendLine();
                output.AppendLine();
                foreach (OperationMessage message in OperationMessages)
                {
                    output.AppendLine(message.MessageText);
                }
            }

            Output = output.ToString();
        }

        private void ValidateRestoreOperationConfig()
        {
            ValidateOperationConfig(restoreConfig);
        }

        /// <summary>
        /// Only InPlaceFull restores are checked, and only when the first selected writer component
        /// is of type SQLAdminWriter.
        /// </summary>
        private void ValidateSqlInstance()
        {
            if (restoreConfig.RestoreType != VssRestoreType.InPlaceFull)
            {
                return;
            }

            // Only the first selected writer component is examined; a SQL writer that is selected
            // later in the list is not looked at.
            VssWriterComponent sqlWriterComponent = restoreConfig.Components
                                                .FirstOrDefault(o => o.Selected && o is VssWriterComponent)
                                                as VssWriterComponent;

            if (sqlWriterComponent == null || sqlWriterComponent.ComponentType != VssComponentType.SQLAdminWriter)
            {
                return;
            }

            // The component's logical path is used as the SQL server name, with Windows
            // authentication and the timeout above.
            string connectionString = string.Format(
                "server={0};" +
                "Integrated Security=SSPI;" +
                "connection timeout={1}",
                sqlWriterComponent.LogicalPath,
                Timeout);

            int retryNumber = 0;
            // Tries at most Retries times. A success ends the loop at once. The first two failures
            // log a warning and wait 50 ms before the next try. The third failure throws the
            // not-running error instead.
            while (retryNumber < Retries)
            {
                retryNumber++;

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    try
                    {
                        connection.Open();
                        // Leaves the loop before the sleep, so a successful check adds no delay.
                        break;
                    }
                    catch (SqlException)
                    {
                        // Only SqlException is caught here, so any other exception from Open
                        // leaves at once without a retry.
                        if (retryNumber == Retries)
                        {
                            throw new PBException(string.Format(LocalizedStrings.Sql_Service_Not_Running, Environment.MachineName));
                        }
                        else
                        {
                            Logger.Instance.Warn(string.Format(LocalizedStrings.Sql_Service_Fail_Validation, sqlWriterComponent.LogicalPath));
                        }
                    }
                }

                // Runs only after a failed attempt that still has a retry left.
                Thread.Sleep(50);
            }
        }
        #endregion
    }
}
