using System;
using System.IO;
using Melretro.Dorvetro.Service.Backup.Partial.Restore;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Partial.Compression
{
	/// <summary>Decompressed input stream for partial backups</summary>
	internal sealed class DecompressionInputStream : CompressionBaseStream
	{
		#region instance members
		// the stream used to store the compressed buffer 

        private readonly MemoryStream compressedStream;

		// the buffer that contains the compressed partial write blocks
        private readonly byte[] compressedBuffer;

		private readonly byte[] decompressedBuffer;

        private int compressedStreamDataEnd; // for resume 

        private long currentWriteBlock = -1;
		private bool disposed;
		#endregion

		#region  constructor
        internal DecompressionInputStream(PartialEngineBase restoreEngine, Melretro.IO.StorageSession storageSession, Stream baseStream, bool isTemporaryCopy)
			: base(restoreEngine, storageSession, baseStream)
		{
            compressedBuffer = new byte[3 * WriteBlockSize];
            compressedStream = new MemoryStream(compressedBuffer, 0, compressedBuffer.Length, true, true);
            decompressedBuffer = new byte[WriteBlockSize];
		}
		#endregion

		#region public methods
		/// <summary>
		/// Main entry point for reading data to be streamed. Its input is the partial backup write blocks,
		/// while its output is the decompressed content of one block
		/// </summary>
        public void Read(long writeBlock, int writeBlockOffset, out byte[] returnBuffer, out int returnBufferLength, out long nextWriteBlock, out int nextWriteBlockOffset)
        {
			if (disposed)
			{
				throw new ObjectDisposedException(GetType().ToString());
			}
			
            nextWriteBlock = writeBlock;

            // try to get next partial write block and fill backup stream cache

            if (currentWriteBlock != writeBlock)    // Reading a compresed block not sequentially
            {
                // seek to correct position
                long position = writeBlock * WriteBlockSize;

                // seek to correct position
                BaseStream.Seek(position, SeekOrigin.Begin);

                compressedStreamDataEnd = ReadWriteBlock(0);
                
                currentWriteBlock = writeBlock;
            }

            compressedStream.Seek(writeBlockOffset, SeekOrigin.Begin);

            if (compressedStreamDataEnd - compressedStream.Position < BlockHeaderBytesLength)
            {
                // move a complete partial write block (includes the SPPartialWriteBlockHeader)
                // into the unpack buffer
                ReadWriteBlock(compressedStreamDataEnd);

                compressedStreamDataEnd += WriteBlockSize;

                nextWriteBlock++;
            }

            // read and assert write block header
            int uncompressedBytes, compressedBytes, userMetadataSize;

            CompressedBlockHeader.ReadBlockHeader(compressedStream, WriteBlockSize, out uncompressedBytes, out compressedBytes, out userMetadataSize);

            if (uncompressedBytes < 0 || uncompressedBytes > decompressedBuffer.Length ||
                compressedBytes < 0 || userMetadataSize < 0 ||
                compressedStream.Position + 4L + Math.Max(compressedBytes, userMetadataSize) > compressedBuffer.Length)
            {
                throw new PBException(string.Format("Block header sizes out of range: uncompressed {0}, compressed {1}, metadata {2}", uncompressedBytes, compressedBytes, userMetadataSize));
            }

            int bytesNeeded = 4;

            if (userMetadataSize != 0)
            {
                bytesNeeded += userMetadataSize;
            }
            else
            {
                bytesNeeded += compressedBytes;
            }
            
            while (compressedStreamDataEnd - compressedStream.Position < bytesNeeded)
            {
                // move a complete partial write block (includes the SPPartialWriteBlockHeader
                // into the unpack buffer
                ReadWriteBlock(compressedStreamDataEnd);

                compressedStreamDataEnd += WriteBlockSize;

                nextWriteBlock++;
            }

            int compressedBufferIndex = (int)compressedStream.Position;

			compressedStream.Seek(compressedBytes, SeekOrigin.Current);

            CompressedBlockHeader.ReadBlockFooter(compressedStream);

            int decoded;

            NRVWrapper.DecompressBuffer(compressedBuffer, compressedBufferIndex, compressedBytes, decompressedBuffer, 0, out decoded);

			if (uncompressedBytes != decoded)
			{
				throw new PBException(string.Format("Decompressed buffer length {0} does not equal original uncompressed buffer length {1}", uncompressedBytes, decoded));
			}

			returnBuffer = decompressedBuffer;
		    returnBufferLength = uncompressedBytes;

            // We calculate the offset of the block in the compressedStream
            long blocksMoved = nextWriteBlock - writeBlock;

            nextWriteBlockOffset = (int)compressedStream.Position - (int)(blocksMoved * WriteBlockSize);
        }
		#endregion

		#region helper methods
		/// <summary>
		/// Reads one write block into the unpack buffer at the given offset, calling Read until the block
		/// is full or the base stream ends, and returns the number of bytes read
		/// </summary>
        private int ReadWriteBlock(int offset)
        {
            int bytesRead = 0, n;
            while (bytesRead < WriteBlockSize && (n = BaseStream.Read(compressedStream.GetBuffer(), offset + bytesRead, WriteBlockSize - bytesRead)) > 0)
            {
                bytesRead += n;
            }
            return bytesRead;
        }

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
        protected override void Dispose(bool disposing)
		{
			try
			{
				if (!disposed)
				{
					// free managed resources
                    if (disposing && compressedStream != null)
					{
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
		#endregion
	}
}
