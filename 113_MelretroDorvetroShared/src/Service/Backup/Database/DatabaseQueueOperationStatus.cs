/*
 * Start status for a database operation that is waiting in a queue, marked by the Queued status
 * code.
 */
namespace Melretro.Dorvetro.Shared.Service.Backup.Database
{
    using System;
    using Melretro.Dorvetro.Shared.Service.Status;

    [Serializable]
    public sealed class DatabaseQueueOperationStatus :
            DatabaseStartOperationStatus
    {
        public DateTime QueuedTime
        {
            get; set;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DatabaseQueueOperationStatus() : base()
        {
            // This runs after the base constructor, so the Queued code replaces whatever the base
            // set. QueuedTime stays at DateTime.MinValue until assigned.
            StatusCode = OperationStatusCode.Queued;
        }
    }
}
