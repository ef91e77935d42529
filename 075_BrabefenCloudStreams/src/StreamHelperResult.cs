/*
 * Result code and byte count that the asynchronous stream copy returns to its caller.
 */
using System;

namespace Brabefen.Cloud.Streams
{
    public enum StreamHelperResultCodes:int
    {
        OK = 0,
        Aborted = 1,
        InvalidParameter = 2,
    }


    public class StreamHelperResult
    {
        public StreamHelperResultCodes ResultCode;
        /// <summary>
        /// Stays zero for InvalidParameter, because the copy never starts.
        /// </summary>
        public Int64 TransferedBytes;
    }

}
