/*
 * Carries the outcome code and byte count of a stream transfer, plus the progress figures reported
 * while the transfer runs.
 */
using System;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    public class StreamHelperResult
    {
        public StreamHelperResultCodes ResultCode;
        public long TransferedBytes;
    }

    public class StreamHelperProgressEvent : EventArgs
    {
        public long ReadBytesTotal { get; set; }
        public long TotalLength { get; set; }
        public long ReadBytesCurrentOperation { get; set; }
        public long TransferRateTotal { get; set; }
        public long TransferRateCurrent { get; internal set; }
        /// <summary>
        /// A length of -1 means unknown and yields -1, and a length of 0 yields 100. Otherwise 50
        /// of 200 bytes gives 25, with 100L keeping the product in long arithmetic.
        /// </summary>
        public int PercentageProgress { get { return TotalLength == -1 ? -1 : TotalLength == 0 ? 100 : (int)((100L * ReadBytesTotal) / TotalLength); } }
    }
}
