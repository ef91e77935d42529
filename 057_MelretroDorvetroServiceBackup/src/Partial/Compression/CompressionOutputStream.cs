using System;
using System.IO;
using Melretro.Dorvetro.Service.Backup.Database.Streaming;
using Melretro.Dorvetro.Service.Backup.Partial.Backup;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Partial.Compression
{
	/// <summary>Compressed output stream for partial backups</summary>
	public sealed class CompressionOutputStream : CompressionBaseStream
	{
		#region instance members
		// the stream used to store the compressed buffer 
		private readonly MemoryStream compressedStream;

		// the buffer that contains the compressed partial write blocks
		private readonly byte[] compressedBuffer;

		// the stream used to store the uncompressed buffer to be compressed
		private readonly byte[] uncompressedBuffer;

		private long currentWriteBlock = 0;
		private bool disposed;

		internal long CurrentWriteBlock { get { return currentWriteBlock; } }

		internal int CurrentWriteBlockPosition { get { return (int) compressedStream.Position; } }
		#endregion

		#region constructor
		internal CompressionOutputStream(PartialBackupEngine backupEngine, Stream baseStream) : base(backupEngine, baseStream)
		{
		    int bufferSize = 2*MaxCompressedBlockSize;

            compressedBuffer = new byte[bufferSize];
		    compressedStream = new MemoryStream(compressedBuffer, 0, bufferSize, true, true);

            uncompressedBuffer = new byte[WriteBlockSize];
		}
		#endregion

		#region internal methods
		/// <summary>
		/// Main entry point for writing streamed data.
		/// Its output is partial backup write blocks
		/// </summary>
		internal void Write(Stream readStream)
		{
			if (disposed)
			{
				throw new ObjectDisposedException(GetType().ToString());
			}

            // same logic as the channel
            int partialWriteBlockSize = readStream.Read(uncompressedBuffer, 0, WriteBlockSize);

            // Set up the partial write block header
			CompressedBlockHeader.WriteBlockHeader(compressedStream, partialWriteBlockSize, 0, 0);

		    int currentPosition = (int)compressedStream.Position;
			
			// Compress the buffer's content and right behind the SPPartialWriteBlockHeader
            int compressedSize;

		    CompressionWrapper.CompressBuffer(uncompressedBuffer, 0, partialWriteBlockSize, compressedBuffer, currentPosition, out compressedSize);

			// update the header with the correct compressed content size
			CompressedBlockHeader.UpdateBlockHeader(compressedStream, compressedSize, 0);
			compressedStream.Seek(compressedSize, SeekOrigin.Current);
    		CompressedBlockHeader.WriteBlockFooter(compressedStream, 0);

			// the current position plus the last block buffer size is the end of the cached stream
			// while there there is at least as many bytes as in a writeblock
            while ((int)compressedStream.Position >= WriteBlockSize)
			{    
				// write them to the base stream
				FlushCache(WriteBlockSize, false);

                // Makes compressed stream truncation
			    CompactCompressedStream();

			}
			// else: all content has been written to the cached stream, including the header
			//       so we just continue
		}

        /// <summary>
        /// Makes sure that pending data in the cache is written to disk
        /// </summary>
        public override void Flush()
        {
            FlushCache((int)compressedStream.Position, true);
        }

        /// <summary>
        /// Writes the buffered compressed data to disk.
        /// </summary>
        /// <param name="endPosition">The end position.</param>
        /// <param name="lastFlush">Indicates if this flush is the last one performed by the stream</param>
        private void FlushCache(int endPosition, bool lastFlush)
        {
            if (lastFlush)
            {
                int padding = (Engine.BytesPerSector - (endPosition % Engine.BytesPerSector)) % Engine.BytesPerSector;

                compressedStream.Seek(endPosition, SeekOrigin.Begin);
                byte[] trailingBlock = new byte[padding];
                compressedStream.Write(trailingBlock, 0, padding);

                endPosition += padding;
            }

            // Write the compressed buffer to the base stream one at a time
            int i = 0;
		    while (i < endPosition)
			{
                if (endPosition - i >= BackupServer.Instance.ServiceConfig.WriteBlockSize)
				{
                    WriteToBaseStream(compressedBuffer, i,
                          BackupServer.Instance.ServiceConfig.WriteBlockSize);

                    i += BackupServer.Instance.ServiceConfig.WriteBlockSize;
				}
				else
				{

                    WriteToBaseStream(compressedBuffer, i,
                          endPosition - i);

                    i = endPosition;
				}
			}
        }

        private void CompactCompressedStream()
        {

            int bytesToMove = (int)compressedStream.Position - BackupServer.Instance.ServiceConfig.WriteBlockSize;

            if (TruncateStream.Capacity < bytesToMove)
            {
                TruncateStream.SetLength(bytesToMove);
            }

            compressedStream.Seek(BackupServer.Instance.ServiceConfig.WriteBlockSize, SeekOrigin.Begin);
            compressedStream.Read(TruncateStream.GetBuffer(), 0, bytesToMove);
            compressedStream.Seek(0, SeekOrigin.Begin);
            compressedStream.Write(TruncateStream.GetBuffer(), 0, bytesToMove);
        }

        private void WriteToBaseStream(byte[] buffer, int offset, int length)
        {
            BaseStream.Write(buffer, offset, length);
            currentWriteBlock++;
        }
		#endregion

		#region Helper methods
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
