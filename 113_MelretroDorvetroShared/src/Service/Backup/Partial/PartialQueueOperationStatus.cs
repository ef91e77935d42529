/*
 * Queue status for partial operations that adds nothing to QueueOperationStatus.
 */
namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    using System;
    using Melretro.Dorvetro.Shared.Service.Status;

    [Serializable]
    public sealed class PartialQueueOperationStatus :
            QueueOperationStatus
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PartialQueueOperationStatus() : base() { }
    }
}
