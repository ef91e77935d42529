/*
 * Serializable progress report for a Cdb operation, carrying a completion percentage fixed at
 * construction beside the operation GUID.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [Serializable()]
    public sealed class CdbProgressOperationStatus : ProgressOperationStatus
    {
        private readonly int percentComplete;

        public int PercentComplete
        {
            get { return percentComplete; }
        }

        public CdbProgressOperationStatus(Guid operationGuid, int percentDone)
            : base(operationGuid)
        {
            // The value is stored as given without a range check, so a number outside 0 to 100
            // passes through.
            percentComplete = percentDone;
        }
    }
}
