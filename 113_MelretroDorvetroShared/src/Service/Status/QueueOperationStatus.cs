/*
 * Status for an operation waiting in a queue. It reuses the start status with no directory name
 * and changes the code from Processing to Queued after the base constructor has run.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Shared.Service.Status
{
    [Serializable]
    public abstract class QueueOperationStatus : StartOperationStatus
    {
        private DateTime queuedTime;

        public DateTime QueuedTime
        {
            get { return queuedTime; }
            set { queuedTime = value; }
        }

        protected QueueOperationStatus() { }


        protected QueueOperationStatus(Guid operationGuid) : base(operationGuid, null)
        {
            StatusCode = OperationStatusCode.Queued;
        }
    }
}
