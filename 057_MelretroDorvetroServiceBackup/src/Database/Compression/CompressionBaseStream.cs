/*
 * Base for streams that move compressed blocks between an underlying stream and a BaseEngine,
 * holding the configuration, engine, stream and scratch buffer that subclasses use. The
 * constructor fixes the header length and the largest framed block size from VdiMaxTransferSize.
 * It also rejects disk write block sizes that are not whole sectors and classifies the underlying
 * stream. Every Stream member throws NotSupportedException here, so a subclass must override each
 * one it exposes. Subclasses assign the CompressionEngine, and this class disposes it.
 */
using System;
using System.IO;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.Compression
{
    abstract class CompressionBaseStream : Stream
    {
        private readonly InternalDatabaseOperationConfig operationConfig;
        private readonly BaseEngine engine;
        private readonly Stream baseStream;
        private CompressionEngine compressionEngine;
        private readonly bool baseStreamIsFilestream;
        private readonly bool baseStreamIsMultithreaded;
        /// <summary>
        /// Scratch buffer preallocated to LargestDataBlockSize so that one complete framed block
        /// fits without growing it.
        /// </summary>
        private readonly MemoryStream truncateStream;
        /// <summary>
        /// Header plus VdiMaxTransferSize plus compressor expansion plus footer, as computed by
        /// CompressionEngine.CalculateCompressedBufferSize.
        /// </summary>
        private readonly int largestDataBlockSize;

        /// <summary>
        /// Protected field written by subclasses; LastBlock exposes it read-only.
        /// </summary>
        protected bool lastBlock;

        private readonly int blockHeaderBytesLength;
        private bool disposed;

        protected InternalDatabaseOperationConfig OperationConfig
        {
            get { return operationConfig; }
        }
        protected BaseEngine Engine
        {
            get { return engine; }
        }
        protected Stream BaseStream
        {
            get { return baseStream; }
        }
        protected bool BaseStreamIsFilestream
        {
            get { return baseStreamIsFilestream; }
        }
        protected bool BaseStreamIsMultithreaded
        {
            get { return baseStreamIsMultithreaded; }
        }
        protected MemoryStream TruncateStream
        {
            get { return truncateStream; }
        }
        protected int LargestDataBlockSize
        {
            get { return largestDataBlockSize; }
        }
        protected CompressionEngine CompressionEngine
        {
            get { return compressionEngine; }
            // Assigned by subclasses; the base class only disposes it, and tolerates null.
            set { compressionEngine = value; }
        }
        /// <summary>
        /// Neither read nor written in this class; subclasses own its meaning.
        /// </summary>
        protected int BlockHeaderOffset { get; set; }
        protected bool LastBlock
        {
            get { return lastBlock; }
        }
        protected int BlockHeaderBytesLength
        {
            get { return blockHeaderBytesLength; }
        }

        #region overloaded Stream methods

        /// <summary>
        /// Every member in this region throws, including CanRead, CanSeek and CanWrite. Code that
        /// probes these capabilities therefore gets an exception rather than false unless a
        /// subclass overrides them.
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
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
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

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        #endregion

        protected CompressionBaseStream(InternalDatabaseOperationConfig operationConfig, BaseEngine engine, Stream baseStream)
        {
            this.engine = engine;
            this.operationConfig = operationConfig;
            this.baseStream = baseStream;
            
            // Must be assigned before LargestDataBlockSize, which reads it through the
            // BlockHeaderBytesLength property.
            blockHeaderBytesLength = CompressedBlockHeader.BlockHeaderBytesLength();
            
            largestDataBlockSize = CompressionEngine.CalculateCompressedBufferSize(BlockHeaderBytesLength, operationConfig.VdiMaxTransferSize);

            // For disk targets each write block must span whole sectors: with 512-byte sectors a
            // WriteBlockSize of 65536 passes and 65000 throws. A BytesPerSector of 0 skips the
            // check, which also avoids a modulo by zero.
            if (operationConfig.StorageType == StorageDevice.Disk && operationConfig.BytesPerSector != 0
                && operationConfig.WriteBlockSize % operationConfig.BytesPerSector != 0)
            {
                throw new PBException(BackupServiceResources.Exception_WriteBlockSizeNotMultipleOfSectorSize);
            }

            // The two flags are exclusive: a FileStream never sets baseStreamIsMultithreaded, even
            // when several virtual devices share one archive.
            if (baseStream is FileStream)
            {
                baseStreamIsFilestream = true;
            }
            else if (operationConfig.MultipleVirtualDevicesSingleBackupArchive)
            {
                baseStreamIsMultithreaded = true;
            }

            truncateStream = new MemoryStream(LargestDataBlockSize);
        }

        /// <summary>
        /// On explicit disposal, closes the scratch stream and disposes the engine; BaseStream is
        /// not closed here. The disposed flag turns repeated calls into no-ops apart from
        /// base.Dispose, which runs in finally even if cleanup throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        truncateStream.Close();
                        if (compressionEngine != null)
                        {
                            compressionEngine.Dispose();
                        }
                    }
                }
                disposed = true;
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }

}
