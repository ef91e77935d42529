/*
 * Turns any stream into a rewound NonClosingStreamWrapper. Seekable streams are rewound and used
 * as they are, while forward-only ones are first copied in full into a TempStream.
 */
using System.IO;

namespace Brabefen.Cloud.Client.Streams
{
    public static class StreamExtensions
    {
        /// <summary>
        /// 4194304 bytes is 4 MiB, the same value as TempStream's own default threshold.
        /// </summary>
        private const int BackingStoreTransitionThreshold = 4194304;
        private const int DefaultBufferSize = 4096;

        public static NonClosingStreamWrapper Wrap(Stream stream)
        {
            Stream snapshot = null;

            // Disk Streams (Seekable)            
            if (stream.CanSeek)
            {
                if (stream.Position != 0) { stream.Seek(0, SeekOrigin.Begin); }
                snapshot = stream;
            }
            // Wrap unseekable streams (network/web streams)
            else
            {
                // snapshot into tempstream
                // SNAPSHOT !!! no further data can arrive from the network after this.
                snapshot = new TempStream(BackingStoreTransitionThreshold); // Memory backed, moves to a file on disk past the threshold
                // Blocks until the source reports end of data, so the whole body is buffered
                // before the wrapper is returned.
                CopyStream(stream, snapshot);
            }

            if (snapshot.CanSeek && snapshot.Position != 0) { snapshot.Seek(0, SeekOrigin.Begin); }
            return new NonClosingStreamWrapper(snapshot);
        }

        private static void CopyStream(Stream src, Stream trg)
        {
            // Copies in 4096-byte chunks until Read returns zero. Read failures are rethrown as a
            // plain Exception with the original as inner exception, while write failures pass
            // through unchanged.
            int read = 0, readBuffer = DefaultBufferSize;
            byte[] buffer = new byte[readBuffer];
            int bufferSize = readBuffer;
            do
            {
                try
                {
                    read = src.Read(buffer, 0, bufferSize);
                }
                catch (System.Exception ex)
                {
                    throw new System.Exception("CopyStreamData READ FAILURE.  Could be a simple time-out if the source is being served live over the web..." + ex.Message, ex);
                }
                
                if (read <= 0) return;

                trg.Write(buffer, 0, read);
            } while (read > 0);
        }
    }
}
