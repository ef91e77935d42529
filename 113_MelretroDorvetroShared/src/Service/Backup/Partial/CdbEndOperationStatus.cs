/*
 * Serializable status that reports the end of a Cdb operation, keyed by its GUID, by setting the
 * inherited EndTime.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [Serializable()]
    public sealed class CdbEndOperationStatus : EndOperationStatus
    {
        public CdbEndOperationStatus(Guid operationGuid, DateTime endTime)
            : base (operationGuid)
        {
            EndTime = endTime;
        }

    }
}
