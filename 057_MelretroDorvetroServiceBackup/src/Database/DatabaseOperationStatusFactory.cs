/*
 * Builds status objects for a database operation from its config, stamping times in UTC. Queue and
 * start statuses share one filler that copies instance, database, backup set and storage details.
 * Progress, end and backup history statuses carry only the identifier they need.
 */
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup.Database;
using Melretro.Dorvetro.Shared.Service.Status;
using System;

namespace Melretro.Dorvetro.Service.Backup.Database
{
	static class DatabaseOperationStatusFactory
	{
		/// <summary>
		/// Throws on a null config and on any status type without a case below.
		/// </summary>
		internal static OperationStatus Create(OperationStatusType statusType, InternalDatabaseOperationConfig operationConfig)
		{
			if (operationConfig == null)
			{
				throw new PBException(Shared.SharedResources.Exception_NullObject);
			}

			switch (statusType)
			{
				case OperationStatusType.Queue:
					DatabaseQueueOperationStatus queueStatus = new DatabaseQueueOperationStatus();
					PopulateQueueOrStartStatus(queueStatus, operationConfig);
					queueStatus.QueuedTime = DateTime.UtcNow;
					return queueStatus;
				case OperationStatusType.Start:
					DatabaseStartOperationStatus startStatus = new DatabaseStartOperationStatus();
					PopulateQueueOrStartStatus(startStatus, operationConfig);
					startStatus.StartTime = DateTime.UtcNow;
					return startStatus;
				case OperationStatusType.Progress:
					DatabaseProgressOperationStatus progressStatus = new DatabaseProgressOperationStatus();
					progressStatus.OperationGuid = operationConfig.OperationGuid;
					return progressStatus;
				case OperationStatusType.End:
					DatabaseEndOperationStatus endStatus = new DatabaseEndOperationStatus();
					endStatus.OperationGuid = operationConfig.OperationGuid;
					endStatus.EndTime = DateTime.UtcNow;
					// Starting from an empty string lets callers append to ResultText with +=
					// without checking for null.
					endStatus.ResultText = "";
					return endStatus;
				case OperationStatusType.BackupHistory:
					DatabaseBackupHistoryStatus backupHistoryStatus = new DatabaseBackupHistoryStatus();
					backupHistoryStatus.OperationBackupSetGuid = operationConfig.OperationBackupSetGuid;
					return backupHistoryStatus;
				default:
					throw new PBException(BackupServiceResources.Exception_InvalidBackupStatusType);
			}
		}

		/// <summary>
		/// Is also called with a DatabaseQueueOperationStatus, so that type must derive from
		/// DatabaseStartOperationStatus. Instance state, version, owner and database state are
		/// fixed values here, not read from the server.
		/// </summary>
		private static void PopulateQueueOrStartStatus(DatabaseStartOperationStatus startStatus, InternalDatabaseOperationConfig operationConfig)
		{
			startStatus.InstanceName = operationConfig.SqlServerInstanceName;
			startStatus.InstanceState = StateType.Local;
			startStatus.InstanceVersion = string.Empty;
			startStatus.DatabaseName = operationConfig.DatabaseName;
			startStatus.DatabaseSize = operationConfig.DatabaseSize;
			startStatus.DatabaseOwner = string.Empty;
			startStatus.DatabaseState = DatabaseStateType.Online;

			if (startStatus is DatabaseQueueOperationStatus)
			{
				// Don't allow the populating of backup file name for queue statuses
				startStatus.BackupFilename = null;
			}
			else
			{
				// For storage other than the file system, BackupFilename is left unset.
				if (operationConfig.StorageType == StorageDevice.FileSystem)
				{
					startStatus.BackupFilename = operationConfig.BackupFilename;
				}
			}

			startStatus.OperationBackupSetGuid = operationConfig.OperationBackupSetGuid;
			startStatus.DatabaseBackupType = operationConfig.DatabaseBackupType;
			startStatus.BackupSetName = operationConfig.BackupSetName;
			startStatus.BackupSetDescription = operationConfig.BackupSetDescription;
			startStatus.OperationGuid = operationConfig.OperationGuid;
			startStatus.Storage = operationConfig.StorageType;
			startStatus.OperationType = operationConfig.OperationType;
			// Keeps only the whole-hour part of the local UTC offset, e.g. an offset of +5:30 is
			// sent as 5.
			startStatus.UtcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours;
		}
	}
}
