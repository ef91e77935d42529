using System;
using System.IO;

using Melretro.Dorvetro.Service.Backup.Database.Compression;

namespace Melretro.Dorvetro.Service.Backup.Partial.Compression
{
    /// <summary>
    /// Abstract base class for compression and decompression of a stream of compressed data.
    /// </summary>
    public abstract class CompressionBaseStream : Stream
    {
        //////////////////////////////////////////
        //properties///
        //////////////////////////////////////////

        /// <summary>
        /// The engine on whose behalf compression is being used.
        /// </summary>
        private readonly PartialEngineBase engine;
        protected PartialEngineBase Engine
        {
            get { return engine; }
        }

        /// <summary>
        /// The stream from which compressed data is being read or into which it is being written.
        /// </summary>
        private readonly Stream baseStream;
        protected Stream BaseStream
        {
            get { return baseStream; }
        }

        /// <summary>
        /// Size of the block to use for compressing and writing at one time.
        /// </summary>
        private readonly Int32 writeBlockSize;
        protected Int32 WriteBlockSize
        {
            get { return writeBlockSize; }
        }

        private readonly MemoryStream truncateStream;
        protected MemoryStream TruncateStream
        {
            get { return truncateStream; }
        }

        private readonly Int32 maxCompressedBlockSize;
        protected Int32 MaxCompressedBlockSize
        {
            get { return maxCompressedBlockSize; }
        }

        private readonly NRVWrapper compressionWrapper;
        protected NRVWrapper CompressionWrapper
        {
            get { return compressionWrapper; }
        }

        private readonly Int32 blockHeaderBytesLength;
        protected Int32 BlockHeaderBytesLength
        {
            get { return blockHeaderBytesLength; }
        }

        private Boolean disposed;

        //////////////////////////////////////////
        //overridden base members///
        //////////////////////////////////////////
        public override Boolean CanRead
        {
            get { throw new NotSupportedException(); }
        }

        public override Boolean CanSeek
        {
            get { throw new NotSupportedException(); }
        }

        public override Boolean CanWrite
        {
            get { throw new NotSupportedException(); }
        }

        public override Int64 Length
        {
            get { throw new NotSupportedException(); }
        }

        public override Int64 Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override Int64 Seek(Int64 offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(Int64 val)
        {
            throw new NotSupportedException();
        }

        public override Int32 Read(Byte[] b, Int32 off, Int32 len)
        {
            throw new NotSupportedException();
        }

        public override Int32 ReadByte()
        {
            throw new NotSupportedException();
        }

        public override void Write(Byte[] array, Int32 offset, Int32 count)
        {
            throw new NotSupportedException();
        }

        public override void WriteByte(Byte bval)
        {
            throw new NotSupportedException();
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="engine">The engine on whose behalf compression is being used.</param>
        /// <param name="baseStream">The stream to or from which compressed data is to be written or read.</param>
        protected CompressionBaseStream(PartialEngineBase engine, Stream baseStream)
        {
            this.engine = engine;
            this.baseStream = baseStream;
            this.writeBlockSize = BackupServer.Instance.ServiceConfig.WriteBlockSize;
            this.compressionWrapper = new NRVWrapper(14);
            this.blockHeaderBytesLength = CompressedBlockHeader.BlockHeaderBytesLength();
            Int32 headerFooterSize = this.blockHeaderBytesLength + CompressedBlockHeader.BlockFooterBytesLength;
            this.maxCompressedBlockSize = this.writeBlockSize + NRVWrapper.CalculateExpansionSize(this.writeBlockSize) + headerFooterSize;
            this.truncateStream = new MemoryStream(this.maxCompressedBlockSize);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">
        /// True if called within Dispose, False if called within finalize
        /// </param>
        protected override void Dispose(Boolean disposing)
        {
            try
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        compressionWrapper.Dispose();
                        truncateStream.Close();
                        baseStream.Close();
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
