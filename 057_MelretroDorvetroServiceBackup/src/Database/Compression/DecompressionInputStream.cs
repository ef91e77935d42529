/*
 * Reverses CompressionOutputStream: Read decodes blocks into decompressedStream until it holds at
 * least the requested length or the last block has been seen, copies that out from the front, and
 * moves the leftover bytes back to the start. For non-multithreaded sources, compressed bytes
 * arrive from the base stream in WriteBlockSize pieces appended after any unparsed remainder. For
 * a MultiThreadedReadStream, each block is fetched whole for this engine's virtual device number.
 * Each block's header is parsed, its footer is read, and it is decompressed with
 * CompressionEngine.DecompressBuffer at the decompressed stream's current position. The result
 * must match the length given in the header.
 */
using System;
using System.IO;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.Compression
{
	internal sealed class DecompressionInputStream : CompressionBaseStream
	{
		// buffer  that handles input data
		private readonly MemoryStream compressedStream;
		/// <summary>
		/// compressedStream's position is the parse cursor. compressedStreamDataEnd marks the end
		/// of the valid bytes loaded into compressedBuffer.
		/// </summary>
		private readonly byte[] compressedBuffer;
		private int compressedStreamDataEnd;

		// buffers that handle output buffers/work
		private readonly MemoryStream decompressedStream;
		private readonly byte[] decompressedBuffer;
		/// <summary>
		/// Counts the decoded bytes not yet returned to the caller. After each Read these bytes sit
		/// at the start of decompressedBuffer.
		/// </summary>
		private int decompressedStreamDataEnd;
		
		// for reading off of disks when NoBuffering is being used
		private readonly byte[] readBuffer;
		/// <summary>
		/// Every file read requests WriteBlockSize bytes. readBuffer is only allocated when
		/// FileReadNoCache is set.
		/// </summary>
		private readonly int fileReadLength;

		// true if this object has been disposed
		private bool disposed;
		#region Constructor
		/// <summary>
		/// For non-multithreaded sources the compressed buffer is WriteBlockSize +
		/// LargestDataBlockSize, so a partial block left over after compaction plus one full read
		/// always fits. The decompressed buffer is 2 × VdiMaxTransferSize, leaving room for
		/// leftover bytes plus newly decoded blocks.
		/// </summary>
		internal DecompressionInputStream(InternalDatabaseOperationConfig operationConfig,
			BaseEngine engine, Stream baseStream) : base(operationConfig, engine, baseStream)
		{
			CompressionEngine = new CompressionEngine(false, operationConfig.DatabaseBackupType,
				operationConfig.DatabaseSize, operationConfig.VdiMaxTransferSize);

			// compressed buffer must have extra space, compression buffer size plus largest
			// data block size.  Doing all of the reads this way speeds it up tremendously,
			// to deal with the header, and compressed blocks at the same time, instead
			// of doing the the compressed blocks at the block level, at the expense of CPU
			// cycles while copying.  For a write block size of 32MB, the decompressed
			// buffer is compressed down to ~10MB
			if (BaseStreamIsMultithreaded)
			{
				// only needs to be exactly one block big because it seeds itself throughout
				int bufferSize = LargestDataBlockSize;
				compressedBuffer = new byte[bufferSize];
				compressedStream = new MemoryStream(
					compressedBuffer, 0, compressedBuffer.Length, true, true);
			}
			else
			{
				// needs a full cache because it can be seeded throughout
				compressedBuffer = new byte[operationConfig.WriteBlockSize + LargestDataBlockSize];
				compressedStream = new MemoryStream(
					compressedBuffer, 0, compressedBuffer.Length, true, true);
			}
			
			// decompressed buffer must have room to decompress multiple disjoint blocks at the same
			// time.  The block at the beginning of the stream may be multithreaded, so the normal
			// vdTransferSize is needed, and there is already (vdTransferSize - operationSize) bytes 
			// left in the buffer already.
			
			// It is currently allocated to be what it was in DQM2.8, twice the size of
			// vdTransferSize, even though not everything is used at once.  In further analysis, it might
			// be worth changing the logic to only allow buffer size * 3/2 or 5/4, to save some memory
			decompressedBuffer = new byte[2 * operationConfig.VdiMaxTransferSize];
			decompressedStream = new MemoryStream(
				decompressedBuffer, 0, decompressedBuffer.Length, true, true);

			fileReadLength = operationConfig.WriteBlockSize;
			if (engine.ParentOperation.FileReadNoCache)
			{
				readBuffer = new byte[fileReadLength];
			}
		}
		#endregion

		#region Read Method
		/// <summary>
		/// Example: with a request of 1000 and blocks that decode to 600 each, two fills bring
		/// decompressedStreamDataEnd to 1200. 1000 bytes are copied out, the remaining 200 are
		/// moved to the front, and decompressedStreamDataEnd becomes 200. Filling stops early once
		/// the last block has been seen.
		/// </summary>
		public override int Read(byte[] uncompressedBuffer, int uncompressedBufferOffset,
			int uncompressedBufferLength)
		{
			if (disposed)
			{
				throw new ObjectDisposedException(GetType().ToString());
			}
			// decompress until either end of file, or the decompressed buffer we have is >= uncompressedBufferLength

			// load a block into the decompressed buffer
			while (decompressedStreamDataEnd < uncompressedBufferLength && !LastBlock)
			{
				FillDecompressedStream();				
			}
			
			decompressedStream.Seek(0, SeekOrigin.Begin);
			int retReadLength = 0;
			// When nothing has been decoded, the method returns 0, which tells stream readers that
			// the data has ended.
			if ((decompressedStreamDataEnd) != 0)
			{
				// copy it into the buffer
				retReadLength = decompressedStream.Read(
					uncompressedBuffer, uncompressedBufferOffset,
					Math.Min(decompressedStreamDataEnd, uncompressedBufferLength));
			}

			int remainingDecompressedByteCount = (int)(decompressedStreamDataEnd - decompressedStream.Position);

			// CompactCache leaves decompressedStream's position just after the moved bytes, and
			// that position becomes the new data end.
			CompactCache(decompressedStream, remainingDecompressedByteCount);
	
			decompressedStreamDataEnd = (int)decompressedStream.Position;
			return retReadLength;
		}
		#endregion
		
		#region Fill Methods
		/// <summary>
		/// Moves any unparsed bytes to the front first, then appends one WriteBlockSize read after
		/// them. Example: 300 leftover bytes and a WriteBlockSize of 1000 give a data end of 1300.
		/// </summary>
		private void FillCompressedStream()
		{
			if (BaseStreamIsMultithreaded)
			{
				throw new PBException(
					"DecompressionInputStream.FillCompressedStream:  Base stream is multithreaded; should not be in here!");
			}
	
			// this function is always for a file stream, non multithreaded, and always
			// to a large buffer size, so just read directly off the stream, and always
			// append the file read length to current position
			int bytesRemaining = (int)(compressedStreamDataEnd - compressedStream.Position);

			CompactCache(compressedStream, bytesRemaining);

			// read one file read length,independent of anything
			// this doesn't get what's left in the file
			// it gets a whole block strictly, since we know that even though
			// we are only reading a fixed block size, they still may be missing
			// data that is assumed to be there and cause failures.
			if (OperationConfig.StorageType == StorageDevice.File)
			{
				if (Engine.ParentOperation.FileReadNoCache)
				{
					// disk has to be viewed aligned, and disk sector is not as small as this compressed stream
					// data buffer is, so we need to pull the full sector into a temporary buffer first
					BaseStream.Read(readBuffer, 0, fileReadLength);
					// An unbuffered file read needs a sector-aligned buffer, so the data is read
					// into readBuffer first. The whole readBuffer is then copied, regardless of
					// how many bytes the read returned.
					readBuffer.CopyTo(compressedStream.GetBuffer(), (int)compressedStream.Position);
				}
				else
				{
					BaseStream.Read(compressedStream.GetBuffer(), (int)compressedStream.Position, fileReadLength);
				}
			}
			else
			{
				// try to read data block, this is required for SUN because
				// most reads from the backup device will only return 64k at a time, but the decompression
				// routine expects and demands that a whole block has come down the pipe.  
				int thisReadLen;
				int position = (int)compressedStream.Position;
				int fileMaxReadLength = OperationConfig.WriteBlockSize;
				// A single Read on a non-file source can return less than requested, so reads
				// continue into the rest of the window until WriteBlockSize bytes are in or the
				// stream returns 0.
				while ((thisReadLen = BaseStream.Read(compressedStream.GetBuffer(), position, fileMaxReadLength)) > 0)
				{
					// going to shift a little window onto the buffer, positioning it forward, and then changing its max
					// read length to the remainder of buffer
					position = position + thisReadLen;
					fileMaxReadLength = fileMaxReadLength - thisReadLen;
					if (fileMaxReadLength <= 0)
					{
						break;
					}
				}
			}

			// The data end assumes a full WriteBlockSize was appended. Seeking to 0 makes parsing
			// resume at the compacted leftover bytes.
			compressedStreamDataEnd = (int)compressedStream.Position + fileReadLength;
			compressedStream.Seek(0, SeekOrigin.Begin);
		}
		
		// decompressedStream is read into after this according to its position
		// by another function.  This function only has to worry about not overwriting
		// previously unread data.
		private void FillDecompressedStream()
		{
			// A multithreaded source delivers one whole block at a time, written from the start of
			// the compressed buffer. A non-multithreaded source is first topped up until at least
			// a full header is buffered beyond the cursor.
			if (BaseStreamIsMultithreaded)
			{
				// multithreaded means we can seek, and read byte buffers, no problems there
				compressedStream.Seek(0, SeekOrigin.Begin);
				((MultiThreadedReadStream)BaseStream).Read(
					Engine.VirtualDeviceNumber, compressedStream.GetBuffer());
				
				// reset the compressedStream for position
				compressedStream.Seek(0, SeekOrigin.Begin);
			}
			else
			{
				// always do this operation at the beginning, so that we know we can always do a read off of
				// a file stream with this buffer size because we know at least the next data block is there
				while (compressedStreamDataEnd - compressedStream.Position < BlockHeaderBytesLength)
				{
					FillCompressedStream();
				}
			}
			
			// read all of the various incarnations of the compressed and uncompressed buffer length
			int bufferSize, uncompressedBufferLength, compressedBufferLength, uncompressedFlag;
			// The code below treats the position after ReadBlockHeader as the first compressed
			// byte. LastBlock reads the lastBlock field set here.
			CompressedBlockHeader.ReadBlockHeader(compressedStream, OperationConfig.VdiMaxTransferSize,
				out lastBlock, out bufferSize, out uncompressedBufferLength,
				out compressedBufferLength, out uncompressedFlag);
			
			// end loop at end of file (end of data, not just end of stream)
			// this function is only called if there is more data in the stream, so
			// no need to double check for an actual end of stream
			
			if (LastBlock && BaseStreamIsMultithreaded)
			{
				// the multithreaded streams are always fixed at 64K, and always
				// read the next block, this can meet the requirement.  Other
				// buffers will return null due to their implementation because
				// if it is not within their range, and we know no more data exists in the file.
				return;
			}

			// Makes sure the compressed data plus the 4 bytes the code allows for the footer are
			// buffered. For example, a compressed length of 700 needs 704 bytes past the cursor. A
			// length that could never fit in compressedBuffer is rejected first, because otherwise
			// the fill loop below would never be satisfied.
			if (!BaseStreamIsMultithreaded)
			{
				// only do this if it is not multithreaded because otherwise we'll
				// just redefine things in a bad way.  All multithreaded runs will
				// be the last block by now.
				int desiredCompressedPosition = 4; // current position to end of compressed buffer
				
				if (uncompressedFlag != 0)
				{
					desiredCompressedPosition += uncompressedFlag;
				}
				else
				{
					desiredCompressedPosition += compressedBufferLength;
				}
				
				if (compressedBufferLength < 0 || desiredCompressedPosition < 0 ||
					desiredCompressedPosition > compressedBuffer.Length)
				{
					throw new PBException(
						String.Format("Compressed buffer length {0} exceeds the available buffer size {1}",
							compressedBufferLength, compressedBuffer.Length));
				}
				
				while ((compressedStreamDataEnd - compressedStream.Position < desiredCompressedPosition))
				{
					FillCompressedStream();
				}
			}
			
			int desiredPosition = (int)compressedStream.Position;

			// Checks the header's length against the space remaining after desiredPosition, so a
			// corrupt header cannot send the Seek or the decompressor past the array.
			if (compressedBufferLength < 0 || compressedBufferLength > compressedBuffer.Length - desiredPosition)
			{
				throw new PBException(
					String.Format("Compressed buffer length {0} exceeds the available buffer size {1}",
						compressedBufferLength, compressedBuffer.Length - desiredPosition));
			}

			// position to read the footer before reading the buffer (so that block size doesn't matter)
			// block header is against desiredPosition
			compressedStream.Seek(compressedBufferLength, SeekOrigin.Current);
			// The footer is consumed now, so after this block the cursor already sits at the next
			// header.
			CompressedBlockHeader.ReadBlockFooter(compressedStream);
			
			// now position to the beginning, and go: read the one buffer that exists
			int currentDecompressedPosition = (int)decompressedStream.Position;
			int outputBufferLength;
			// Decodes directly after the bytes already waiting in decompressedStream, so
			// consecutive blocks end up contiguous.
			CompressionEngine.DecompressBuffer(compressedStream.GetBuffer(), desiredPosition, compressedBufferLength,
				decompressedStream.GetBuffer(), currentDecompressedPosition,
				out outputBufferLength);

			// make sure the buffer decompression was a success and not truncated
			if (uncompressedBufferLength != outputBufferLength)
			{
				// A header length that differs from the decoded size means corrupt or truncated
				// data, and the whole restore read fails.
				throw new PBException(
					String.Format("Decompressed buffer length {0} does not equal original uncompressed buffer length {1}",
						uncompressedBufferLength, outputBufferLength));
			}

			// all of the testing is done, so we can consider this done now.
			decompressedStreamDataEnd += uncompressedBufferLength;
			// The position and decompressedStreamDataEnd both advance by the same amount, so the
			// next block is appended after this one.
			decompressedStream.Seek(uncompressedBufferLength, SeekOrigin.Current);
			
			// update counters
			Engine.ParentOperation.AddToUncompressedBytes(uncompressedBufferLength);
			Engine.ParentOperation.AddToCompressedBytes(compressedBufferLength);
		}
		#endregion

		/// <summary>
		/// Moves the bytesRemaining bytes from the current position to the start of the same
		/// stream. They go through TruncateStream because the source and destination can overlap.
		/// Afterwards the stream's position equals bytesRemaining, which callers rely on.
		/// </summary>
		private void CompactCache(Stream stream, long bytesRemaining)
		{
			if (TruncateStream.Capacity < bytesRemaining)
			{
				TruncateStream.SetLength(bytesRemaining);
			}

			// read the extra data from the stream
			stream.Read(TruncateStream.GetBuffer(), 0, (int)bytesRemaining);
			stream.Seek(0, SeekOrigin.Begin);

			// write the extra data into the same stream
			stream.Write(TruncateStream.GetBuffer(), 0, (int)bytesRemaining);
		}
		
		/// <summary>
		/// For a multithreaded source, CloseVirtualDeviceStream is called here because disposal is
		/// the only point at which this stream knows it is done reading.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (!disposed)
				{
					if (disposing)
					{
						// we have to do this here, because if we don't, there is no other
						// way for us to know when we're done reading all of the threads, in
						// order to communicate this to the ThreadBuffer querying this virtual
						// device stream - so all we do it set a flag
						if (BaseStreamIsMultithreaded)
						{
							((MultiThreadedReadStream) BaseStream).CloseVirtualDeviceStream();
						}
						
						// close out other streams
						if (compressedStream != null)
						{
							compressedStream.Close();
						}
						if (decompressedStream != null)
						{
							decompressedStream.Close();
						}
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
