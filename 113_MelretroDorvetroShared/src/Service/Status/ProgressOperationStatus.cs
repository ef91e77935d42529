/*
 * Status sent while an operation runs. It only sets the code to Processing and adds no data.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Shared.Service.Status
{
    [Serializable]
    public abstract class ProgressOperationStatus : OperationStatus
    {
        protected ProgressOperationStatus() { }

        protected ProgressOperationStatus(Guid operationGuid) : base(operationGuid)
        {
            StatusCode = OperationStatusCode.Processing;
        }
    }
}
