using System;

namespace Brabefen.Cloud.Streams
{
    /// <summary>
    /// Status event data type used as a return from Stream progress SDK calls and to data source providers for actions that incorporate progress reporting
    /// </summary>
    public class StreamHelperProgressEvent
    {
        /// <summary>
        /// The sum total of everything read for the current transfer operation
        /// </summary>
        public Int64 ReadBytesTotal;
        /// <summary>
        /// The sum total of everything read for this portion (frame) of the operation
        /// </summary>
        public Int64 ReadBytesCurrentOperation;
        /// <summary>
        /// Total length reported or calculated through stream seek.
        /// </summary>
        public Int64 TotalLength;
        /// <summary>
        /// Transfer rate for the entire transfer operation.  Due to rounding, the lower and more grainular the result, the less useful (or accurate)  this can be.  
        /// Transfer rate is reported in bits-per-millisecond (not bytes-per-millisecond)!
        /// </summary>
        public Int64 TransferRateTotal;
        /// <summary>
        /// Transfer rate since the last reporting frame on settings.  This frame size is low-borderline in terms of accuracy (+-10%)  This value is reported as bits-per-millisecond (not bytes-per-millisecond).
        /// </summary>
        public Int64 TransferRateCurrent;
    }

    /// <summary>
    /// Stream helper progress delegate defintion used for reporting progress, aborting operations, and passing user data through the SDK to be passed on durring logging events.
    /// </summary>
    /// <param name="e">The Event data passed by reference into the callback</param>
    /// <param name="data">User data passed back in this call</param>
    /// <returns></returns>
    public delegate StreamHelperResultCodes StreamHelperProgressCallback(Object sender, StreamHelperProgressEvent e, params Object[] data);
}
