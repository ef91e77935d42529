using System;
using System.Diagnostics;
using System.IO;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>Copies a stream to another, reporting progress to a callback after each block; the callback
    /// stops the copy by answering anything but OK.</summary>
    public static class StreamHelper
    {
        private const int BlockSize = 64 * 1024;

        public static StreamHelperResult CopyStreamData(object sender, Stream src, Stream trg, StreamHelperProgressCallback call_back = null, params object[] user_data)
        {
            if (src == null || trg == null)
                return new StreamHelperResult { ResultCode = StreamHelperResultCodes.InvalidParameter };
            long length = -1;
            try { length = src.CanSeek ? src.Length - src.Position : -1; } catch (NotSupportedException) { }
            var result = new StreamHelperResult { ResultCode = StreamHelperResultCodes.OK };
            var buffer = new byte[BlockSize];
            var clock = Stopwatch.StartNew();
            int read;
            while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
            {
                trg.Write(buffer, 0, read);
                result.TransferedBytes += read;
                if (call_back == null)
                    continue;
                var seconds = Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                var progress = new StreamHelperProgressEvent
                {
                    ReadBytesTotal = result.TransferedBytes, TotalLength = length, ReadBytesCurrentOperation = read,
                    TransferRateTotal = (long)(result.TransferedBytes / seconds), TransferRateCurrent = (long)(result.TransferedBytes / seconds),
                };
                if (call_back(sender, progress, user_data) != StreamHelperResultCodes.OK)
                {
                    result.ResultCode = StreamHelperResultCodes.Aborted;
                    break;
                }
            }
            trg.Flush();
            return result;
        }
    }
}
