/*
 * Runs a database backup, restore or verify against SQL Server through VDI for a subclass that
 * supplies the virtual device set and the SQL command object. The usual order is: validate the
 * config, call OpenBackupArchive, then SetupVDI, which starts the SQL command on its own thread
 * and then configures the devices, and then RunOperationEngines, which runs one engine thread per
 * virtual device and waits for them and for the command. After that comes SendSuccessfulEndStatus
 * and LogOperationSuccess, or HandleOperationException on failure, and finally
 * CleanupAfterOperation. The engines receive this object and share the EngineError flag, the
 * BackupArchive and, with several devices, one multi-threaded data stream.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Threading;
using Melretro.Dorvetro.Service.Backup.Database.ADO;
using Melretro.Dorvetro.Service.Backup.Database.Compression;
using Melretro.Dorvetro.Service.Backup.Database.File;
using Melretro.Dorvetro.Service.Backup.Database.VDI;
using Melretro.Dorvetro.Service.Backup.Helpers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Service.Backup.Database
{
	abstract class DatabaseOperation : Operation
	{
		/// <summary>
		/// The same config object the base class gets, kept with its database-specific type.
		/// </summary>
		readonly InternalDatabaseOperationConfig operationConfig;
		/// <summary>
		/// Set by the subclass before SetupVDI. It is closed in CleanupAfterOperation and Dispose,
		/// and aborted when the operation fails.
		/// </summary>
		VDIVirtualDeviceSetWrapper virtualDeviceSet;
		/// <summary>
		/// Must be assigned before SetupVDI, which starts its PerformQuery on a new thread. Its
		/// QueryReturnCode and Output decide success and the result text.
		/// </summary>
		OperationQuery operationQuery;
		Thread operationQueryThread;
		/// <summary>
		/// One entry per virtual device, filled by RunOperationEngines. The engines are disposed
		/// there, but the array keeps its references.
		/// </summary>
		BaseEngine[] engines;
		/// <summary>
		/// Guards engineError, so the waiting loop and other threads that write the flag through
		/// the internal setter see a consistent value.
		/// </summary>
		readonly object checkEngineErrorLock = new object();
		bool engineError;
		/// <summary>
		/// Read once from the service config when the operation is constructed.
		/// </summary>
		readonly bool fileReadNoCache;

        bool disposed;

		/// <summary>
		/// Set by OpenBackupArchive. Closed by Dispose; on a failed backup its files are deleted in
		/// HandleOperationException.
		/// </summary>
		protected BackupArchiveFile BackupArchive { get; set; }
		/// <summary>
		/// Holds the first engine exception found after all engines stop. HandleOperationException
		/// prefers it for the result text.
		/// </summary>
		protected Exception EngineException { get; set; }

		internal InternalDatabaseOperationConfig OperationConfig
		{
			get { return operationConfig; }
		}

		internal VDIVirtualDeviceSetWrapper VirtualDeviceSet
		{
			get { return virtualDeviceSet; }
			set { virtualDeviceSet = value; }
		}

		protected OperationQuery OperationQuery
		{
			set { operationQuery = value; }
		}

		/// <summary>
		/// Never returns null: it gives an empty string when there is no query or no output.
		/// </summary>
		internal string OperationQueryOutput
		{
			get
			{
				if (operationQuery == null || String.IsNullOrEmpty(operationQuery.Output))
				{
					return String.Empty;
				}
				return operationQuery.Output;
			}
		}

		internal BaseEngine[] Engines
		{
			get { return engines; }
		}

		internal bool EngineError
		{
			get
			{
				lock (checkEngineErrorLock)
				{
					return engineError;
				}
			}
			set
			{
				lock (checkEngineErrorLock)
				{
					engineError = value;
				}
			}
		}

		internal bool FileReadNoCache
		{
			get { return fileReadNoCache; }
		}

		/// <summary>
		/// Takes a size in KB and moves up a unit while the value reaches 1024, e.g. 3,145,728 KB
		/// becomes 3072 MB, then 3 GB, and prints as "3.00 GB" with format "f2". Sizes under 1024
		/// stay in KB.
		/// </summary>
		static void FormatKBDiskSize(decimal dKBsize, string format, out string sResult)
		{
			if (dKBsize >= 1024)
			{
				dKBsize = dKBsize / 1024;
				FormatMBDiskSize(dKBsize, format, out sResult);
			}
			else
			{
				sResult = dKBsize.ToString(format) + " KB";
			}
		}


		/// <summary>
		/// TB is the largest unit, so 2,097,152 MB becomes 2048 GB and then "2.00 TB", and sizes of
		/// 1024 TB or more are still printed in TB.
		/// </summary>
		static void FormatMBDiskSize(decimal dMBsize, string format, out string sResult)
		{
			if (dMBsize >= 1024)
			{
				dMBsize = dMBsize / 1024;

				if (dMBsize >= 1024)
				{
					dMBsize = dMBsize / 1024;
					sResult = dMBsize.ToString(format) + " TB";
				}
				else
				{
					sResult = dMBsize.ToString(format) + " GB";
				}
			}
			else
			{
				sResult = dMBsize.ToString(format) + " MB";
			}
		}


		protected DatabaseOperation(InternalDatabaseOperationConfig operationConfig)
			: base(operationConfig)
		{
			this.operationConfig = operationConfig;
			// Relies on the BackupServer singleton and its ServiceConfig already being set up when
			// any operation is constructed.
			fileReadNoCache = BackupServer.Instance.ServiceConfig.FileReadNoCache;
		}

		/// <summary>
		/// Validates the config and also changes it in place: it sets
		/// MultipleVirtualDevicesSingleBackupArchive and turns a file-system BackupFilename into a
		/// full path. Each failed check throws a PBException.
		/// </summary>
		internal static void ValidateOperationConfigCommon(InternalDatabaseOperationConfig operationConfig)
		{
			// Number of VDI tracks
			if (operationConfig.NumberOfVirtualDevices < 1 || operationConfig.NumberOfVirtualDevices > 64)
			{
				throw new PBException(BackupServiceResources.Exception_InvalidNumberVirtualDevices);
			}

			// Any count from 2 to 64 makes all engines share one multi-threaded stream in
			// RunOperationEngines instead of the archive's own DataStream.
			if (operationConfig.NumberOfVirtualDevices > 1)
			{
				operationConfig.MultipleVirtualDevicesSingleBackupArchive = true;
			}
			else
			{
				operationConfig.MultipleVirtualDevicesSingleBackupArchive = false;
			}

			// Validate the backup filename (but only for the file system storage)
			if (operationConfig.StorageType == StorageDevice.FileSystem)
			{
				if (String.IsNullOrEmpty(operationConfig.BackupFilename))
				{
					throw new PBException(string.Format(SharedResources.Exception_NullOrEmpty, "BackupFilename"));
				}

				// A relative name is resolved against the process's current directory, e.g.
				// "db.bak" becomes a path inside that directory.
				operationConfig.BackupFilename = System.IO.Path.GetFullPath(operationConfig.BackupFilename);
			}

			if (String.IsNullOrEmpty(operationConfig.DatabaseName))
			{
				throw new PBException(BackupServiceResources.Exception_InvalidDatabaseName);
			}

			// Standby recovery cannot proceed without an undo file name.
			if (operationConfig.RecoveryMode == DatabaseRecoveryMode.WITHStandby && String.IsNullOrEmpty(operationConfig.UndoFilename))
			{
				throw new PBException(BackupServiceResources.Exception_UndoFile);
			}
		}


		/// <summary>
		/// Chooses the resource format by operation type and fills it with the same four values.
		/// Any other operation type throws.
		/// </summary>
		protected void LogOperationStart()
		{
			StringBuilder sb = new StringBuilder();

			if (operationConfig.OperationType == OperationType.Backup)
			{
				sb.AppendFormat(BackupServiceResources.EventLogDatabaseBackupStarted, operationConfig.DatabaseBackupType, operationConfig.DatabaseName, OperationStartTime, operationConfig.BackupFilename);
				Logger.Instance.Info(sb.ToString());
			}
			else if (operationConfig.OperationType == OperationType.Restore)
			{
				sb.AppendFormat(BackupServiceResources.EventLogDatabaseRestoreStarted, operationConfig.DatabaseBackupType, operationConfig.DatabaseName, OperationStartTime, operationConfig.BackupFilename);
				Logger.Instance.Info(sb.ToString());
			}
			else if (operationConfig.OperationType == OperationType.Verify)
			{
				sb.AppendFormat(BackupServiceResources.EventLogDatabaseVerifyStarted, operationConfig.DatabaseBackupType, operationConfig.DatabaseName, OperationStartTime, operationConfig.BackupFilename);
				Logger.Instance.Info(sb.ToString());
			}
			else
			{
				throw new PBException("BUG: Operation type not supported for event logging");
			}
		}


		/// <summary>
		/// The message includes OperationEndTime, so that time should be set before this is called.
		/// </summary>
		protected void LogOperationError(string errorStatusText)
		{
			if (operationConfig.OperationType == OperationType.Backup)
			{
				Logger.Instance.Error(String.Format(BackupServiceResources.EventLogDatabaseBackupError, operationConfig.DatabaseName, OperationEndTime, errorStatusText));
			}
			else if (operationConfig.OperationType == OperationType.Restore)
			{
				Logger.Instance.Error(String.Format(BackupServiceResources.EventLogDatabaseRestoreError, operationConfig.DatabaseName, OperationEndTime, errorStatusText));
			}
			else if (operationConfig.OperationType == OperationType.Verify)
			{
				Logger.Instance.Error(String.Format(BackupServiceResources.EventLogDatabaseVerifyError, operationConfig.DatabaseName, OperationEndTime, errorStatusText));
			}
			else
			{
				throw new PBException("BUG: Operation type not supported for event logging");
			}
		}


		/// <summary>
		/// For a backup, reports the space saved as 1 − compressed/uncompressed. For example, 1000
		/// uncompressed and 250 compressed bytes give 0.75, shown as "75.00%". When
		/// UncompressedBytes is zero the ratio stays 0 and shows "0.00%". Output is appended after
		/// a blank line, so this should run after SendSuccessfulEndStatus has filled Output.
		/// </summary>
		protected void LogOperationSuccess()
		{
			StringBuilder sb = new StringBuilder();
			string result = "NaN %";

			if (operationConfig.OperationType == OperationType.Backup)
			{

				Double doubleresult = 0;
				if (UncompressedBytes > 0)
				{
					doubleresult = 1 - ((Double) CompressedBytes / (Double) UncompressedBytes);
				}

				result = string.Format("{0:0.00%}", doubleresult);
				string tmpString;

				// Decimal division keeps fractions, e.g. 1,572,864 bytes gives 1536 KB, which is
				// reported as "1.50 MB".
				FormatKBDiskSize(CompressedBytes / 1024m, "f2", out tmpString);


				sb.Append(
					string.Format(BackupServiceResources.EventLogDatabaseBackupComplete, operationConfig.DatabaseBackupType, operationConfig.DatabaseName,
					              OperationEndTime, result, tmpString));
			}
			else if (operationConfig.OperationType == OperationType.Restore)
			{
				sb.Append(
					string.Format(BackupServiceResources.EventLogDatabaseRestoreComplete, operationConfig.DatabaseBackupType, operationConfig.DatabaseName,
					              OperationEndTime));
			}
			else if (operationConfig.OperationType == OperationType.Verify)
			{
				sb.Append(
					string.Format(BackupServiceResources.EventLogDatabaseVerifyComplete, operationConfig.DatabaseBackupType, operationConfig.DatabaseName,
					              OperationEndTime));
			}
			else
			{
				throw new PBException("BUG: Operation type not supported for event logging");
			}

			sb.Append(Environment.NewLine);
			sb.Append(Environment.NewLine);
			sb.Append(Output);

			Logger.Instance.Info(sb.ToString());
		}

		/// <summary>
		/// Does nothing unless status sending is enabled in the service config. SentStartStatus is
		/// set only when the status was queued.
		/// </summary>
		protected void SendStartStatus()
		{
			if (BackupServer.Instance.ServiceConfig.SendStatus)
			{
				StartOperationStatus startStatus = (StartOperationStatus) DatabaseOperationStatusFactory.Create(OperationStatusType.Start, operationConfig);
				BackupServer.Instance.StatusQueue.Enqueue(startStatus, operationConfig.ManagementServiceName);
				Logger.Instance.Debug("Start status sent");
				SentStartStatus = true;
			}
		}

		/// <summary>
		/// Requires OperationSuccess, which only RunOperationEngines sets. The end status is built
		/// here, but only its ResultText and StatusCode are copied into Output and StatusCode.
		/// </summary>
		protected void SendSuccessfulEndStatus()
		{
			if (!OperationSuccess)
			{
				throw new PBException("BUG: Operation was not successful, cannot send successful end status");
			}

			OperationEndTime = DateTime.UtcNow;

			EndOperationStatus endStatus = (EndOperationStatus) DatabaseOperationStatusFactory.Create(OperationStatusType.End, operationConfig);
			// Any additional message downgrades the code from Success to SuccessWithWarnings.
			if (AdditionalMessages.Count == 0)
			{
				endStatus.StatusCode = OperationStatusCode.Success;
			}
			else
			{
				endStatus.StatusCode = OperationStatusCode.SuccessWithWarnings;
			}
			endStatus.ResultText = OperationQueryOutput;
			endStatus.UncompressedBytes = UncompressedBytes;
			endStatus.CompressedBytes = CompressedBytes;
			// Leaves a blank line after the query output, then puts each additional message on its
			// own line.
			if (AdditionalMessages.Count > 0)
			{
				endStatus.ResultText += Environment.NewLine;
				foreach (string msg in AdditionalMessages)
				{
					endStatus.ResultText = endStatus.ResultText + Environment.NewLine + msg;
				}
			}

			Output = endStatus.ResultText;
			StatusCode = endStatus.StatusCode;
		}

		/// <summary>
		/// If the archive directory check throws InvalidBackupArchiveDirectoryException, a backup
		/// creates the directory and continues, while any other operation type rethrows. Non-backup
		/// operations must pass an InternalDatabaseRestoreOperationConfig, or the cast below fails.
		/// </summary>
		protected BackupArchiveFile OpenBackupArchive()
		{
			try
			{
				InternalBackupServiceHelper.CheckBackupArchiveDirectory(operationConfig.BackupFilename, operationConfig.StorageType);
			}
			catch (InvalidBackupArchiveDirectoryException)
			{
				// Create the backup directory if it doesn't exist (if this is a backup operation)
				if (operationConfig.OperationType == OperationType.Backup)
				{
					InternalBackupServiceHelper.CreateBackupArchiveDirectory(operationConfig.BackupFilename);
				}
				else
				{
					throw;
				}
			}
			// If we have gotten this far, then it should be a valid directory
			if (operationConfig.OperationType == OperationType.Backup)
			{
				BackupArchive = BackupArchiveFile.OpenBackupArchiveForBackup(operationConfig);
			}
			else
			{
				BackupArchive = BackupArchiveFile.OpenBackupArchiveForRestore((InternalDatabaseRestoreOperationConfig) operationConfig);
			}

			return BackupArchive;
		}

		/// <summary>
		/// After Configure returns, a nonzero QueryReturnCode means the SQL command has already
		/// failed, so its output becomes the exception message.
		/// </summary>
		protected void SetupVDI()
		{
			// Configure VDI
			virtualDeviceSet.Initialize(operationConfig);

			// Start the SQL command *before* we begin VDI configuration (required)
			ThreadStart ts = operationQuery.PerformQuery;
			operationQueryThread = new Thread(ts);
			operationQueryThread.Name = String.Format("Operation query thread ({0})", operationConfig.OperationGuid);
			operationQueryThread.Start();

			virtualDeviceSet.Configure();
			if (operationQuery.QueryReturnCode != 0)
			{
				throw new PBException(operationQuery.Output);
			}
		}

		/// <summary>
		/// Starts one engine thread per virtual device, each with the configured thread priority.
		/// With a single device the argument can be null, because each engine uses
		/// BackupArchive.DataStream directly. After all engines and the SQL command finish, the
		/// first engine exception in index order is rethrown when EngineError is set. A nonzero
		/// query code then throws as well, and OperationSuccess is set only when neither happened.
		/// The engines are disposed in every case.
		/// </summary>
		protected void RunOperationEngines(MultiThreadedBaseStream multiThreadedDataStream)
		{
			engines = new BaseEngine[operationConfig.NumberOfVirtualDevices];

			try
			{
				Thread[] backupThreads = new Thread[operationConfig.NumberOfVirtualDevices];

				Logger.Instance.Debug(string.Format("Starting {0} backup engine threads", operationConfig.NumberOfVirtualDevices));
				for (int virtualDeviceIndex = 0; virtualDeviceIndex < operationConfig.NumberOfVirtualDevices; virtualDeviceIndex++)
				{
					engines[virtualDeviceIndex] = EngineFactory.Create(this, operationConfig, (operationConfig.MultipleVirtualDevicesSingleBackupArchive) ? multiThreadedDataStream : BackupArchive.DataStream, virtualDeviceIndex);
					ThreadStart ts = engines[virtualDeviceIndex].Run;
					backupThreads[virtualDeviceIndex] = new Thread(ts);
					backupThreads[virtualDeviceIndex].Name = String.Format("Engine thread {0} ({1})", virtualDeviceIndex, operationConfig.OperationGuid);
					backupThreads[virtualDeviceIndex].Priority = BackupServer.Instance.ServiceConfig.EngineThreadPriority;
					backupThreads[virtualDeviceIndex].Start();
					Logger.Instance.Debug(string.Format("Backup engine thread for virtual device {0} started", virtualDeviceIndex));
				}

				// Wait for engines to complete
				WaitForEngineThreadsToComplete(backupThreads);

				// Joins the SQL command thread without aborting the device set, since the engines
				// have already finished their data transfer.
				WaitForOperationQueryToComplete(false);

				if (EngineError)
				{
					foreach (BaseEngine engine in engines)
					{
						if (engine != null && engine.EngineException != null)
						{
							EngineException = engine.EngineException;
							throw EngineException;
						}
					}
				}

				Logger.Instance.Debug(string.Format("SQL command returned code: {0}", operationQuery.QueryReturnCode));
				if (operationQuery.QueryReturnCode != 0)
				{
					throw new PBException(string.Format(BackupServiceResources.Exception_SqlCommand, operationQuery.Output));
				}

				OperationSuccess = true;
			}
			finally
			{
				foreach (BaseEngine engine in engines)
				{
					if (engine != null)
					{
						engine.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Polls until every engine reports Stopped, joining each unfinished thread for up to 1 s
		/// per pass. When an engine is seen stopped while EngineError is set, the loop switches to
		/// abort mode. In that mode each remaining thread gets a 5 s join and is then aborted if
		/// its engine still has not stopped. For example, with four devices where engine 2 fails,
		/// engine 3 gets the 5 s wait in the same pass, and engines 0 and 1 get it in the next
		/// pass.
		/// </summary>
		void WaitForEngineThreadsToComplete(Thread[] backupThreads)
		{
			// Wait for the engines to complete
			bool[] threadCompleted = new bool[operationConfig.NumberOfVirtualDevices];
			bool abortEngineThreads = false;
			do
			{
				for (int virtualDeviceIndex = 0; virtualDeviceIndex < operationConfig.NumberOfVirtualDevices; ++virtualDeviceIndex)
				{
					if (!threadCompleted[virtualDeviceIndex])
					{
						if (!engines[virtualDeviceIndex].Stopped)
						{
							// Only abort the backupThread if an engine exception has occurred
							if (!abortEngineThreads)
							{
								backupThreads[virtualDeviceIndex].Join(TimeSpan.FromSeconds(1));
							}
							// Just wait 5 seconds and then abort the backupThread (for extra safety)
							else
							{
								Logger.Instance.Debug(string.Format("Aborting; waiting 5 seconds for virtual device engine thread {0} to complete...", virtualDeviceIndex));

								backupThreads[virtualDeviceIndex].Join(TimeSpan.FromSeconds(5));
								if (!engines[virtualDeviceIndex].Stopped)
								{
									Logger.Instance.Debug(string.Format("Virtual device engine thread {0} did not complete in time; aborting this thread!", virtualDeviceIndex));
									backupThreads[virtualDeviceIndex].Abort();
									threadCompleted[virtualDeviceIndex] = true;
								}
							}
						}

						// Completion is judged by the engine's Stopped flag rather than by the
						// thread's state, as the comment below notes.
						if (!threadCompleted[virtualDeviceIndex] && engines[virtualDeviceIndex].Stopped)
						{
							Logger.Instance.Debug(string.Format("Virtual device engine thread {0} is stopped", virtualDeviceIndex));
							if (!abortEngineThreads && EngineError)
							{
								Logger.Instance.Debug("An engine exception has occurred. Start aborting other engine threads.");
								abortEngineThreads = true;
							}
							// Need this because the thread may be stopped but not really complete.. it will complete very soon after stopping though
							threadCompleted[virtualDeviceIndex] = true;
						}
					}
				}
				bool allCompleted = true;
				for (int virtualDeviceIndex = 0; virtualDeviceIndex < operationConfig.NumberOfVirtualDevices; ++virtualDeviceIndex)
				{
					if (!threadCompleted[virtualDeviceIndex])
					{
						allCompleted = false;
					}
				}

				if (allCompleted)
				{
					break;
				}
			} while (true);

			Logger.Instance.Debug("All backup engine threads are complete");
		}

		/// <summary>
		/// With doAbort, the device set is aborted before the join, so the SQL command can stop
		/// waiting for devices. The join itself has no timeout.
		/// </summary>
		protected void WaitForOperationQueryToComplete(bool doAbort)
		{
			if (operationQueryThread != null && operationQueryThread.IsAlive)
			{
				if (doAbort)
				{
					if (virtualDeviceSet != null)
					{
						virtualDeviceSet.Abort();
					}
				}
				operationQueryThread.Join();
				Logger.Instance.Debug("Operation SQL command is complete");
			}
		}

		/// <summary>
		/// Records the failure: the status code is Abort when the operation was aborted and Error
		/// otherwise. It waits for the SQL command with an abort, then deletes the archive files
		/// for a backup or closes the archive otherwise. The result text is the error prefix
		/// followed by the first available of: the abort notice, the engine exception, the query
		/// output, or the exception's message and inner message. The exception is not rethrown
		/// unless this cleanup itself fails.
		/// </summary>
		protected void HandleOperationException(Exception exception)
		{
			Logger.Instance.Error(exception);

			OperationSuccess = false;
			OperationEndTime = DateTime.UtcNow;

			EndOperationStatus endStatus =
				(EndOperationStatus) DatabaseOperationStatusFactory.Create(OperationStatusType.End, operationConfig);

			if (Abort)
			{
				endStatus.StatusCode = OperationStatusCode.Abort;
			}
			else
			{
				endStatus.StatusCode = OperationStatusCode.Error;
			}

			try
			{
				WaitForOperationQueryToComplete(true);

				// Delete files as required
				if (operationConfig.OperationType == OperationType.Backup)
				{
					BackupArchiveFile.DeleteBackupArchiveFiles(operationConfig.StorageType, BackupArchive);
				}
				else
				{
					BackupArchiveFile.CloseBackupArchive(BackupArchive);
				}

				endStatus.ResultText = ErrorMessagePrefix(operationConfig);

				if (Abort)
				{
					endStatus.ResultText += BackupServiceResources.Info_OperationAborted;
				}
				else if (EngineException != null)
				{
					endStatus.ResultText += EngineException.Message;
				}
				else if (operationQuery != null && !String.IsNullOrEmpty(operationQuery.Output))
				{
					endStatus.ResultText += operationQuery.Output;
				}
				else
				{
					endStatus.ResultText += exception.Message;
					if (exception.InnerException != null)
					{
						endStatus.ResultText = endStatus.ResultText + Environment.NewLine + exception.InnerException.Message;
					}
				}
			}
			catch (Exception ex)
			{
				// The caller's own CompleteOperation call is skipped when this rethrows, so the
				// operation is completed in the queue here first.
				OperationQueueManager.Instance.CompleteOperation(this);
				Logger.Instance.Debug("Exception caught in operation exception handler");
				Logger.Instance.Error(ex);
				throw;
			}
			finally
			{
				// Need to make sure abort is called so that SQL will stop waiting if it hasn't already
				// This could be a problem if the VDI Set was not even initialized.
				try
				{
					// A failure here is only logged, so that Output and StatusCode are still
					// stored below.
					if (virtualDeviceSet != null)
						virtualDeviceSet.Abort();
				}
				catch
				{
					Logger.Instance.Error("Could not abort virtual device set");
				}

				Output = endStatus.ResultText;
				StatusCode = endStatus.StatusCode;
			}
		}

		/// <summary>
		/// If closing the device set throws, the operation is completed in the queue before the
		/// exception propagates.
		/// </summary>
		protected void CleanupAfterOperation()
		{
			try
			{
				if (virtualDeviceSet != null)
				{
					virtualDeviceSet.Close();
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex);
				OperationQueueManager.Instance.CompleteOperation(this);
				throw;
			}
		}

		/// <summary>
		/// Returns null for a null config. Otherwise the format gets a trailing newline, so the
		/// appended error message starts on its own line.
		/// </summary>
		protected static string ErrorMessagePrefix(InternalDatabaseOperationConfig operationConfig)
		{
			if (operationConfig == null)
				return null;
			return
				String.Format(BackupServiceResources.DatabaseErrorMessagePrefix + Environment.NewLine,
				              operationConfig.CompleteServerInstanceName, operationConfig.DatabaseName);
		}

        /// <summary>
        /// Closes the device set and the archive only on the first call and only when disposing.
        /// base.Dispose always runs, but if a Close throws, disposed stays false and the exception
        /// propagates.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        if (virtualDeviceSet != null)
                        {
                            virtualDeviceSet.Close();
                        }

                        if (BackupArchive != null)
                        {
                            BackupArchive.Close();
                        }
                    }
                }

                disposed = true;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
	}
}
