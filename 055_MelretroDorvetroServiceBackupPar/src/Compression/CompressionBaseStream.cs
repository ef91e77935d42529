/*
 * Abstract base for write-side compressed archive streams. It holds the engine, the borrowed
 * storage session, the underlying stream, and per-block sizes and buffers for subclasses. Every
 * standard Stream member, Flush included, throws NotSupportedException unless a subclass overrides
 * it. The constructor sizes a worst-case framed block and preallocates a buffer for it. Dispose
 * runs once, releasing the compression engine, the buffer and the base stream, and returning the
 * session to the engine's pool.
 */
using System;
using System.IO;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Partial.Compression
{
    /// <summary>
    /// Custom streams to write compressed data
    /// </summary>
    abstract class CompressionBaseStream : Stream
    {
        private readonly PartialEngineBase engine;
        private readonly Melretro.IO.StorageSession storageSession;
        private readonly Stream baseStream;
        private readonly int writeBlockSize;
        private readonly MemoryStream truncateStream;
        /// <summary>
        /// Upper bound in bytes for one framed block: payload, expansion allowance, header and
        /// footer.
        /// </summary>
        private readonly int maxCompressedBlockSize;
        private readonly CompressionEngine compressionEngine;
        private readonly int blockHeaderBytesLength;

        private bool disposed;

        protected PartialEngineBase Engine { get { return engine; } }
        protected Stream BaseStream { get { return baseStream; } }
        protected int WriteBlockSize { get { return writeBlockSize; } }
        protected MemoryStream TruncateStream { get { return truncateStream; } }
        protected int MaxCompressedBlockSize { get { return maxCompressedBlockSize; } }
        protected CompressionEngine CompressionEngine { get { return compressionEngine; } }
        protected int BlockHeaderBytesLength { get { return blockHeaderBytesLength; } }

        #region Stream over-ride

        /// <summary>
        /// Capability queries throw instead of returning false, so generic Stream code that probes
        /// them fails rather than falling back.
        /// </summary>
        public override bool CanRead
        {
            get { throw new NotSupportedException(); }
        }

        public override bool CanSeek
        {
            get { throw new NotSupportedException(); }
        }

        public override bool CanWrite
        {
            get { throw new NotSupportedException(); }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long val)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] b, int off, int len)
        {
            throw new NotSupportedException();
        }

        public override int ReadByte()
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] array, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void WriteByte(byte bval)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Flush also throws, so callers must not flush through the base Stream API.
        /// </summary>
        public override void Flush()
        {
            throw new NotSupportedException();
        }

        #region Constructor

        protected CompressionBaseStream(PartialEngineBase engine, Melretro.IO.StorageSession storageSession, Stream baseStream)
        {
            this.engine = engine;
            this.storageSession = storageSession;

            this.baseStream = baseStream;
            // engine and its OperationConfig are dereferenced here, so a null engine fails at
            // construction.
            writeBlockSize = engine.OperationConfig.WriteBlockSize;

            blockHeaderBytesLength = CompressedBlockHeader.BlockHeaderBytesLength();
            const int blockFooterBytesLength = CompressedBlockHeader.BlockFooterBytesLength;

            // Writing W for the write block size, the result is W + expansion + 14 + 4; a
            // 1,000,000-byte block gives 1,000,018 plus the expansion allowance.
            maxCompressedBlockSize = writeBlockSize + NRVWrapper.CalculateExpansionSize(writeBlockSize) + blockHeaderBytesLength + blockFooterBytesLength;
            // Capacity is reserved up front, so one worst-case block fits without the buffer
            // growing.
            truncateStream = new MemoryStream(maxCompressedBlockSize);

            // Each stream owns its own CompressionEngine, which is disposed with the stream.
            compressionEngine = new CompressionEngine(engine.OperationConfig);
        }

        #endregion


        #region Dispose

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The disposed flag makes later Dispose calls skip resource release.
                if (!disposed)
                {
                    // On the finalizer path (disposing false) no managed object is touched.
                    if (disposing)
                    {
                        //Close and Dispose managed resources.
                        if (compressionEngine != null)
                        {
                            compressionEngine.Dispose();
                        }

                        if (truncateStream != null)
                        {
                            truncateStream.Close();
                        }

                        if (baseStream != null)
                        {
                            baseStream.Close();
                        }

                        if (storageSession != null)
                        {
                            // The session goes back to the pool it came from; a null session is
                            // skipped.
                            Engine.StorageSessionPool.ReturnStorageSession(storageSession);
                        }
                    }
                    disposed = true;
                }
            }
            finally
            {
                // Runs in finally, so the base Stream is disposed even if closing a resource
                // throws.
                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
