/*
 * Builds the status record for one stage of a partial operation from its config. Queue and start
 * statuses get the operation GUID plus a UTC queued or start time. Progress gets only the GUID,
 * and end gets the GUID, a UTC end time and empty result text. A null config or any other status
 * type throws PBException.
 */
using System;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
  internal static class PartialOperationStatusFactory
  {
    internal static OperationStatus Create(OperationStatusType statusType, InternalPartialOperationConfig operationConfig)
    {
      // The check runs before the switch, so every branch can read OperationGuid without a null
      // test.
      if (operationConfig == null)
      {
        throw new PBException(SharedResources.Exception_NullObject);
      }

      switch (statusType)
      {
        case OperationStatusType.QueueRequest:
          var queueStatus = new PartialQueueOperationStatus();
          // The queue status is passed where a StartOperationStatus is expected, so queue and
          // start share the GUID step.
          PopulateQueueOrStartStatus(queueStatus, operationConfig);
          queueStatus.QueuedTime = DateTime.UtcNow;
          return queueStatus;

			case OperationStatusType.Started:
          var startStatus = new PartialStartOperationStatus();
          PopulateQueueOrStartStatus(startStatus, operationConfig);
          startStatus.StartTime = DateTime.UtcNow;
          return startStatus;

        case OperationStatusType.Progress:
          var progressStatus = new PartialProgressOperationStatus();
          // Note that latest progress percent and message may not be populated if no progress has been
          // made (if populating this catalog for a restore, you don't know these until you process the data
          // files, so they are not set elsewhere)
			    progressStatus.OperationGuid = operationConfig.OperationGuid;
          return progressStatus;

        case OperationStatusType.Ended:
          var endStatus = new PartialEndOperationStatus();
			    endStatus.OperationGuid = operationConfig.OperationGuid;
          endStatus.EndTime = DateTime.UtcNow;
          // Result text starts empty rather than null.
          endStatus.ResultText = string.Empty;
          return endStatus;

        default:
          throw new PBException(Service.Helpers.BackupServiceResources.Exception_InvalidBackupStatusType);
      }
    }

    /// <summary>
    /// Only the GUID is set here; each caller stamps its own time afterwards.
    /// </summary>
    private static void PopulateQueueOrStartStatus(StartOperationStatus startStatus, InternalPartialOperationConfig operationConfig)
    {
       startStatus.OperationGuid = operationConfig.OperationGuid;
    }
  }
}
