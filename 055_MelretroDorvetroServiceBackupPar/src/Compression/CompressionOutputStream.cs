/*
 * Packs a stream of backup data into compressed blocks and writes them to the base stream in
 * fixed-size write blocks. Each Write call reads one chunk from its source and appends a header,
 * the compressed bytes and a footer to an in-memory buffer. Every full write block is then sent to
 * the base stream, and any remainder moves to the start of the buffer. Flush pads whatever is
 * pending with zeros to a whole sector and writes it out. Dispose does not flush, so Flush must
 * come before disposal or the last partial block is never written. CurrentWriteBlock and
 * CurrentWriteBlockPosition together locate the next block in the output.
 */
using System;
using System.IO;
using Melretro.IO;
using Melretro.Dorvetro.Service.Backup.Partial.Backup;


namespace Melretro.Dorvetro.Service.Backup.Partial.Compression
{
    internal sealed class CompressionOutputStream : CompressionBaseStream
    {
        private readonly MemoryStream compressedStream;
        private readonly byte[] compressedBuffer;
        private readonly byte[] uncompressedBuffer;
        private long currentWriteBlock;

        private bool disposed;

        /// <summary>
        /// Counts calls to WriteToBaseStream, so a short final chunk written by Flush also counts
        /// as a block.
        /// </summary>
        internal long CurrentWriteBlock
        {
            get { return currentWriteBlock; }
        }
        /// <summary>
        /// Offset in the pending buffer where the next block header will be written.
        /// </summary>
        internal int CurrentWriteBlockPosition
        {
            get { return (int)compressedStream.Position; }
        }
        
        internal CompressionOutputStream(PartialBackupEngine backupEngine, StorageSession storageSession, Stream baseStream)
            : base(backupEngine, storageSession, baseStream)
        {
            // The MemoryStream wraps this fixed array and cannot grow, so any leftover bytes plus
            // one new header, compressed block and footer must all fit within twice the largest
            // compressed block.
            int compressedBufferSize = 2 * MaxCompressedBlockSize;
            compressedBuffer = new byte[compressedBufferSize];
            compressedStream = new MemoryStream(compressedBuffer, 0, compressedBufferSize, true, true);

            uncompressedBuffer = new byte[WriteBlockSize];
        }



        internal void Write(Stream readStream)
        {
            if (disposed)
                throw new ObjectDisposedException(this.GetType().ToString());

            //1. read data from Base IO
            //2. compress read buffer
            //3. if it fits inside compressedData write it there and wait for more data
            //4. if compressedData is full, write it to BaseStream and also fill remaining compressdData buffer with this buffer bytes

            int uncompressedBytes = readStream.Read(uncompressedBuffer, 0, WriteBlockSize);
                        
            // A single Read call may return fewer bytes than WriteBlockSize, or 0 at the end of
            // the source, and the header records the count actually read. The header goes at the
            // current position, after any leftover bytes from earlier calls.
            CompressedBlockHeader.WriteBlockHeader(compressedStream, Engine.OperationConfig.CompressionLevel, uncompressedBytes, 0, 0);
            
            // The position now points just past the header, which is where the compressed data
            // starts.
            int copyIndex = (int) compressedStream.Position;

            int compressedBytes;
            // Compression writes straight into the MemoryStream's backing array, so the stream's
            // position does not move with it.
            CompressionEngine.CompressBuffer(uncompressedBuffer, 0, uncompressedBytes, compressedBuffer, copyIndex, out compressedBytes);
            CompressedBlockHeader.UpdateBlockHeader(compressedStream, compressedBytes, 0);
            
            // Advances past the compressed bytes so the footer follows them. This relies on the
            // stream sitting at copyIndex again when UpdateBlockHeader returns.
            compressedStream.Seek(compressedBytes, SeekOrigin.Current);
            
            CompressedBlockHeader.WriteBlockFooter(compressedStream, 0);

            // Example: with WriteBlockSize 65536 and position 70000 after the footer, the first
            // 65536 bytes are sent and the remaining 4464 move to the start, leaving position 4464
            // for the next call.
            while (compressedStream.Position >= WriteBlockSize)
            {
                FlushCache(WriteBlockSize, false);
                CompactCompressedStream();
            }

            Engine.OperationConfig.UncompressedBytes += uncompressedBytes;
            Engine.OperationConfig.CompressedBytes += compressedBytes;
		}

        public override void Flush()
        {
            // Pads everything pending to a sector boundary and writes it all out.
            FlushCache((int)compressedStream.Position, true);
        }

        private void FlushCache(int endPosition, bool lastFlush)
        {
            if (lastFlush)
            {
                // Example with 512-byte sectors: endPosition 1000 gives 24 zero bytes and a total
                // of 1024. An endPosition already on a boundary, including 0, still gets a full
                // 512 bytes.
                int bytes = Engine.OperationConfig.BytesPerSector - endPosition % Engine.OperationConfig.BytesPerSector;
                compressedStream.Seek(endPosition, SeekOrigin.Begin);

                byte[] filled = new byte[bytes];
                compressedStream.Write(filled, 0, bytes);

                endPosition += bytes;
            }

            // Sends the data in chunks of the configured write block size, and only the last chunk
            // may be shorter.
            int i = 0;
            while (i < endPosition)
            {
                if ((endPosition - i) >= Engine.OperationConfig.WriteBlockSize)
                {
                    WriteToBaseStream(compressedBuffer, i, Engine.OperationConfig.WriteBlockSize);
                    i += Engine.OperationConfig.WriteBlockSize;
                }
                else
                {
                    WriteToBaseStream(compressedBuffer, i, endPosition - i);
                    i = endPosition;
                }
            }
        }

        private void CompactCompressedStream()
        {
            // These are the bytes past the first write block that have not been sent yet.
            int length = ((int)compressedStream.Position) - Engine.OperationConfig.WriteBlockSize;

            // Grows the scratch stream only when its capacity is too small, so its buffer is
            // reused across calls.
            if (TruncateStream.Capacity < length)
                TruncateStream.SetLength(length);

            // Copies the tail into the scratch buffer and back to offset 0. The stream then ends
            // at length, where the next block is appended.
            compressedStream.Seek(Engine.OperationConfig.WriteBlockSize, SeekOrigin.Begin);
            compressedStream.Read(TruncateStream.GetBuffer(), 0, length);
            compressedStream.Seek(0, SeekOrigin.Begin);
            compressedStream.Write(TruncateStream.GetBuffer(), 0, length);
        }

        private void WriteToBaseStream(byte[] buffer, int offset, int length)
        {
            BaseStream.Write(buffer, offset, length);
            currentWriteBlock++;
        }


        /// <summary>
        /// Only closes the in-memory stream, and pending bytes are not written here. The base class
        /// is disposed even if closing throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        if (compressedStream != null)
                            compressedStream.Close();
                    }

                    disposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
