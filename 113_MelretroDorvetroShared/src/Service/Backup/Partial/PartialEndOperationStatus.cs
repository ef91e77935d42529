/*
 * Serializable status reporting the end of a partial operation, keyed by its GUID, by setting the
 * inherited EndTime.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [Serializable()]
    public sealed class PartialEndOperationStatus : EndOperationStatus
    {
        public PartialEndOperationStatus(Guid operationGuid, DateTime endTime)
            : base (operationGuid)
        {
            EndTime = endTime;
        }
    }
}
