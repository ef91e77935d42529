using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Streams
{
    /// <summary>
    /// Static utility methods used for dealing with Streams
    /// </summary>
    public class StreamHelper
    {

		/// <summary>
		/// Copy a stream's data to a target stream.  Be aware that some sources are limited by the total size they are able to provide in the BCL methods - specifically HttpWebResponse.ContentLength.
        /// We must programatically achieve this value in the Seek/Lenth section of code.
        /// We did not choose to use CanSeek for logic gateing here as many streams implement CanSeek, but only implement it on part of their data.
		/// </summary>
		/// <param name="src">The source stream</param>
		/// <param name="trg">The target stream</param>
		/// <param name="Status">Status callback delegate used for user notification and abortion requests.</param>
		/// <param name="data">User data to be passed into the status callback event</param>
		/// <returns>The result of the operation</returns>
        public static Task<StreamHelperResult> CopyStreamDataAsync(object sender, Stream src, Stream trg, StreamHelperProgressCallback status, CancellationToken cancellationToken, params object[] data)
        {
            return StreamHelper.CopyStreamDataAsync(sender, src, trg, -1L, status, cancellationToken, data);
        }

        public static async Task<StreamHelperResult> CopyStreamDataAsync(object sender, Stream src, Stream trg, long MaxSize, StreamHelperProgressCallback status, CancellationToken cancellationToken, params object[] data)
        {
            if (src == null || trg == null)
            {
                return new StreamHelperResult
                {
                    ResultCode = StreamHelperResultCodes.InvalidParameter,
                };
            }

            if (!src.CanRead || !trg.CanWrite)
            {
                return new StreamHelperResult
                {
                    ResultCode = StreamHelperResultCodes.InvalidParameter
                };
            }
            Byte[] buffer = new Byte[StreamHelper.BUFFER_SIZE];
            Int32 RealBufferSize = StreamHelper.BUFFER_SIZE;

            StreamHelperProgressEvent e = new StreamHelperProgressEvent();
            Int32 readBytes = 0;
            Int64 readBytesTotal = 0;
            Int32 readBytes500msFrame = 0;
            DateTime dtStart = DateTime.UtcNow;
            DateTime dt500MsWatch = DateTime.UtcNow;
            TimeSpan ts;

            try
            {
                if (src.CanSeek)
                {
                    e.TotalLength = src.Length;
                }
            }
            catch (Exception)
            {
                if (MaxSize != -1L)
                {
                    e.TotalLength = MaxSize;
                }
                else
                {
                    e.TotalLength = -1L;
                }
            }
            if (MaxSize != -1L && e.TotalLength > MaxSize)
            {
                e.TotalLength = MaxSize;
            }

            while (true)
            {
                try
                {
                    readBytes = await src.ReadAsync(buffer, 0, RealBufferSize, cancellationToken).ConfigureAwait(false);
                }
                catch (System.IO.IOException ioex)
                {
                    throw new System.ApplicationException("CopyStreamData READ FAILURE.  Could be a simple time-out if the source is being served live over the web..." + ioex.Message, ioex);
                }
                readBytesTotal += readBytes;
                readBytes500msFrame += readBytes;
                if (readBytes <= 0)
                {
                    break;
                }
                await trg.WriteAsync(buffer, 0, readBytes, cancellationToken).ConfigureAwait(false);
                if (status != null)
                {
                    e.ReadBytesTotal = readBytesTotal;
                    e.ReadBytesCurrentOperation = readBytes;

                    if (status(sender, e, data) == StreamHelperResultCodes.Aborted)
                    {
                        return new StreamHelperResult
                        {
                            ResultCode = StreamHelperResultCodes.Aborted,
                            TransferedBytes = readBytesTotal
                        };
                    }
                }
                DateTime dtNow = DateTime.UtcNow;
                ts = dtNow - dt500MsWatch;
                if (ts.TotalMilliseconds >= 500)
                {
                    e.TransferRateCurrent = (Int32)readBytes500msFrame / Convert.ToInt64(ts.TotalMilliseconds);
                    e.TransferRateCurrent = e.TransferRateCurrent * 8;
                    readBytes500msFrame = 0;
                    ts = new TimeSpan();
                    dt500MsWatch = DateTime.UtcNow;
                }
                ts = dtNow - dtStart;
                if (Convert.ToInt64(ts.TotalMilliseconds) > 0)
                {
                    e.TransferRateTotal = readBytesTotal / Convert.ToInt64(ts.TotalMilliseconds);
                    e.TransferRateTotal = e.TransferRateTotal * 8;
                }
                else
                {
                    e.TransferRateTotal = -1L;
                }

                if (MaxSize != -1L)
                {
                    if (readBytesTotal >= MaxSize)
                    {
                        // all done
                        break;
                    }
                    if (MaxSize - readBytesTotal < RealBufferSize)
                    {
                        RealBufferSize = Convert.ToInt32(MaxSize - readBytesTotal);
                    }
                }
            }
            return new StreamHelperResult
            {
                ResultCode = StreamHelperResultCodes.OK,
                TransferedBytes = readBytesTotal
            };

        }

      
        /// <summary>
        /// Convert a string into a MemoryStream
        /// </summary>
        /// <param name="data">The string data</param>
        /// <returns>The morerstream</returns>
        public static async Task<MemoryStream> ToMemoryStreamAsync(string data)
        {
            MemoryStream mStream = new MemoryStream();
            StreamWriter sw = new StreamWriter(mStream);
            await sw.WriteAsync(data).ConfigureAwait(false);
            await sw.FlushAsync().ConfigureAwait(false);
            mStream.Position = 0;
            return mStream;
        }


        /// <summary>
        /// Calculate the remaining time left in the transfer operation.
        /// </summary>
        /// <param name="e">The last progress event</param>
        /// <returns></returns>
        public static TimeSpan CalculateOperationTransferTime(StreamHelperProgressEvent e)
        {
            if (e.TransferRateTotal != -1L && e.TransferRateTotal > 0)
            {
                Int64 BytesPerMilliSecond = e.TransferRateTotal / 8 * 1000;  // bits-per-millisecond => bytes-per-second
                if (BytesPerMilliSecond > 0)
                {
                    Int64 ticksRemaining = ((e.TotalLength - e.ReadBytesTotal) / BytesPerMilliSecond) * 10000000;                   // seconds to ticks
                    return new TimeSpan(ticksRemaining);
                }
                else
                {
                    return new TimeSpan(Int64.MaxValue);
                }
            }
            else
            {
                return new TimeSpan(Int64.MaxValue);
            }
        }


        #region Constants

        private const Int32 BUFFER_SIZE = 4096;

        #endregion

    }


}
