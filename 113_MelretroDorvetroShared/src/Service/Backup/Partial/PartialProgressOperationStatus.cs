/*
 * Serializable progress report for a partial operation, carrying the total and processed web
 * counts and the uncompressed and compressed byte counts beside the operation GUID. All four
 * values are fixed at construction and exposed read-only.
 */
using System;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Shared.Service.Backup.Partial
{
    [Serializable()]
    public sealed class PartialProgressOperationStatus : ProgressOperationStatus
    {
        private readonly Int64 totalWebs;
        private readonly Int64 processedWebs;
        private readonly Int64 uncompressedBytes;
        private readonly Int64 compressedBytes;

        public Int64 TotalWebs
        {
            get { return totalWebs;  }
        }

        public Int64 ProcessedWebs
        {
            get { return processedWebs; }
        }

        public Int64 UncompressedBytes
        {
            get { return uncompressedBytes; }
        }

        public Int64 CompressedBytes
        {
            get { return compressedBytes; }
        }

        /// <summary>
        /// The counts are stored without checks, so processed webs may exceed the total and
        /// negative values pass through; 64-bit fields keep large byte totals from overflowing.
        /// </summary>
        public PartialProgressOperationStatus(Guid operationGuid, Int64 totalWebs, Int64 processedWebs, Int64 uncompressedBytes, Int64 compressedBytes)
            : base(operationGuid)
        {
            this.totalWebs = totalWebs;
            this.processedWebs = processedWebs;
            this.uncompressedBytes = uncompressedBytes;
            this.compressedBytes = compressedBytes;
        }
    }
}
