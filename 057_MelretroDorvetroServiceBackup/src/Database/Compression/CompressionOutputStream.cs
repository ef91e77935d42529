/*
 * Compresses each Write call into one block in an in-memory cache: a temporary header, the
 * compressed bytes written straight into the cache array, an updated header, then a footer. For a
 * multithreaded virtual device base stream, every block is sent to the base stream at once and the
 * single cache is rewound. Otherwise, once the cache passes BackupCacheSize, its first
 * BackupCacheSize bytes are written to the base stream in WriteBlockSize pieces and the overflow
 * is copied to the start of the next cache. With AsyncFlushCache, two caches alternate: a
 * thread-pool item flushes one while Write fills the other, and the two are coordinated through
 * flushCacheResetEvent and flushCacheException. Dispose marks the last block header and flushes
 * the rest, padded to the sector size for files.
 */
using System;
using System.IO;
using System.Threading;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.Compression
{
	// Buffering with this class is not the same as normal buffering;  instead of
	// as frequently filling up the buffer and flushing it when it's full, it
	// actually allows the stream to exceed the buffer size, then adjusts it.
	
	// This behavior is a workaround/bug fix for multithreaded backups, whose cache
	// must exceed the buffer size.  (If multithreaded backups could take place without
	// exceeding the buffer size, this problem would not exist.)
	
	// The downside to doing it this way is that less of the CompressionOutputStream's
	// allocated buffer is ever used at one time.  If buffering is to be changed, just
	// remember that the memory required for the compression buffer will be a little more
	// than twice the cache size, not just the cache size as it might seem.
	internal sealed class CompressionOutputStream : CompressionBaseStream
	{
		// one single series of write operations is greater than cache size, so
		// we need two cache streams at all times to be possible to have a db2 writing asynchronously
		private readonly MemoryStream[] cacheStreams;
		
		// the actual buffers that keep memory cache streams
		private readonly byte[][] cacheBuffers;
		
		// current stream being written to
		private MemoryStream writeCacheStream;

		// the stream being flushed to the base stream at any particular time
		private MemoryStream flushCacheStream;
		
		/// <summary>
		/// Its parity picks the cache: cacheStreams[iteration % 2]. It only increases in async
		/// mode. In sync mode it stays 0, so the flush cache and the write cache are both
		/// cacheStreams[0].
		/// </summary>
		private int flushCacheIteration;
		
		// whether or not async flush cache will be used
		private readonly bool asyncFlushCache;

		// this is the object used to wait for async threads to finish
		private readonly ManualResetEvent flushCacheResetEvent;

		// holds exceptions from a ThreadPool thread
		private Exception flushCacheException;

		// true if this object has been disposed
		private bool disposed;
		#region Constructor
		/// <summary>
		/// Each cache is BackupCacheSize + LargestDataBlockSize bytes, because a block that starts
		/// just under the BackupCacheSize threshold can extend up to LargestDataBlockSize past it
		/// before Write flushes. The MemoryStreams have a fixed capacity and cannot grow.
		/// </summary>
		internal CompressionOutputStream(InternalDatabaseOperationConfig operationConfig,
			 BaseEngine backupEngine, Stream baseStream) : base(operationConfig, backupEngine, baseStream)
		{
			CompressionEngine = new CompressionEngine(true, operationConfig.DatabaseBackupType,
				operationConfig.DatabaseSize, operationConfig.VdiMaxTransferSize);
			
			if (!BaseStreamIsMultithreaded)
			{
				// logic for standard backup/to file
				asyncFlushCache = BackupServer.Instance.ServiceConfig.AsyncFlushCache;
				if (asyncFlushCache)
				{
					// The event starts signaled, so the first WaitForAsynchronousFlushCache
					// returns at once when no flush has been queued yet.
					flushCacheResetEvent = new ManualResetEvent(true);
				}
				
				// initialize two cache streams
				cacheStreams = new MemoryStream[2];
				cacheBuffers = new byte[2][];
				int bufferSize = operationConfig.BackupCacheSize + LargestDataBlockSize; // Add one for last block header and footer
				
				// allocate cache for one stream now
				cacheBuffers[0] = new byte[bufferSize];
				// The last constructor argument makes the array publicly visible, which GetBuffer
				// needs; Write hands that array directly to the compressor.
				cacheStreams[0] = new MemoryStream(cacheBuffers[0], 0, bufferSize, true, true);
				if (asyncFlushCache)
				{
					// allocate cache for other stream if we're flushing asynchronously
					cacheBuffers[1] = new byte[bufferSize];
					cacheStreams[1] = new MemoryStream(cacheBuffers[1], 0, bufferSize, true, true);
				}
			}
			else
			{
				// logic for vdi backup/with multithreaded vds
				int bufferSize = LargestDataBlockSize;
				
				// only need one cache
				cacheStreams = new MemoryStream[1];
				cacheBuffers = new byte[1][];
				cacheBuffers[0] = new byte[bufferSize];
				// One block is written and sent per Write call, so a single block-sized cache is
				// enough here.
				cacheStreams[0] = new MemoryStream(cacheBuffers[0], 0, bufferSize, true, true);
			}
			
			// begin on the first cache stream
			writeCacheStream = cacheStreams[flushCacheIteration % 2];
		}
		#endregion
		#region Write Method
		/// <summary>
		/// BlockHeaderOffset is recorded before each header so that FlushCacheLastTime can go back
		/// and mark the final block. The compressor writes into the cache's underlying array at
		/// compressedBufferStartPosition without moving the stream position. The header is
		/// completed through UpdateBlockHeader, and the Seek then moves the stream past the
		/// compressed bytes before the footer is written.
		/// </summary>
		public override void Write(byte[] uncompressedBuffer, int uncompressedBufferOffset, int uncompressedBufferLength)
		{
			// determine the current cache size first (current write offset is really the current write length
			// because it either starts at zero, or gets compacted back to zero)
			if (disposed)
			{
				throw new ObjectDisposedException(GetType().ToString());
			}

			// flush a cache that the previous block pushed past BackupCacheSize, so the last
			// block's header stays in the cache until FlushCacheLastTime marks it
			if (!BaseStreamIsMultithreaded)
			{
				while (writeCacheStream.Position > OperationConfig.BackupCacheSize)
				{
					// flush the cache
					PrepareToFlushCache();
				}
			}

			// This is the position at which the header of the block below will start.
			BlockHeaderOffset = (int)writeCacheStream.Position;
			
			// write temporary block header
			CompressedBlockHeader.WriteBlockHeader(
				writeCacheStream, false, Engine.VirtualDeviceNumber, uncompressedBufferLength, 0, 0);
			
			// do compression (compressedBufferStartPosition is start of where to write compressed
			// data, to avoid conflict with block header and size of compressed buffer after
			// compression)
			int compressedBufferStartPosition = (int)writeCacheStream.Position;
			int compressedBufferLength;
			this.CompressionEngine.CompressBuffer(
				uncompressedBuffer, uncompressedBufferOffset, uncompressedBufferLength,
				writeCacheStream.GetBuffer(), compressedBufferStartPosition,
				out compressedBufferLength);

			// set flags and write it into place
			int uncompressedFlag = 0;
			// uncompressedFlag is fixed at 0 here, so the header records compressed data and the
			// following Seek skips compressedBufferLength bytes.
			CompressedBlockHeader.UpdateBlockHeader(
				writeCacheStream, compressedBufferLength, uncompressedFlag);

			// update stream position to end of current block
			if (uncompressedFlag != 0)
			{
				writeCacheStream.Seek(uncompressedFlag, SeekOrigin.Current);
			}
			else
			{
				// jump only over compressed buffer, which takes up space in the file
				writeCacheStream.Seek(compressedBufferLength, SeekOrigin.Current);
			}
			
			// write block footer
			CompressedBlockHeader.WriteBlockFooter(writeCacheStream, 0);
			
			// In the multithreaded case the cache holds exactly one block (header, data, footer),
			// which is written whole and then rewound. In the other case, the loop at the start of
			// the next Write (or in FlushCacheLastTime) calls PrepareToFlushCache while the
			// position is still past BackupCacheSize. After one
			// compaction the position is endPosition - BackupCacheSize, so the loop usually runs
			// once.
			if (BaseStreamIsMultithreaded)
			{
				// we're writing to a multithreaded virtual device base stream

				// write cache stream buffer to base stream
				BaseStream.Write(writeCacheStream.GetBuffer(), 0, (int)writeCacheStream.Position);
				
				// reset cache stream for next Write command
				writeCacheStream.Seek(0, SeekOrigin.Begin);
			}
			
			// update counters
			Engine.ParentOperation.AddToUncompressedBytes(uncompressedBufferLength);
			// The counters advance when a block is cached, not when it reaches the base stream.
			Engine.ParentOperation.AddToCompressedBytes(compressedBufferLength);
		}
		

		/// <summary>
		/// Sync example with BackupCacheSize 1000 and position 1150: FlushCache writes bytes 0 to
		/// 999, then CompactCache copies bytes 1000 to 1149 to the front of the same stream,
		/// leaving the position at 150. The flush must come first, otherwise the copy would
		/// overwrite bytes not yet written. In async mode, the previous flush is awaited, the
		/// current cache becomes flushCacheStream, the other cache becomes the write cache, and the
		/// 150 bytes are copied into it before the worker is queued.
		/// </summary>
		private void PrepareToFlushCache()
		{
			if (BaseStreamIsMultithreaded)
			{
				throw new PBException(
					"CompressionOutputStream.PrepareToFlushCache:  Base stream is multithreaded, shouldn't be in here!");
			}
			
			// wait for flush if needed
			if (asyncFlushCache)
			{
				WaitForAsynchronousFlushCache();
			}
				
			// Captured before the swap, because writeCacheStream is replaced below while
			// endPosition must describe the cache being flushed.
			int endPosition = (int)writeCacheStream.Position;
			
			// swap the streams, increment iteration
			// async threads need to keep track of their own iteration!!!
			// they might finish after another iteration has been started
			flushCacheStream = cacheStreams[flushCacheIteration % 2];
			if (asyncFlushCache)
			{
				flushCacheIteration += 1;
			}
			writeCacheStream = cacheStreams[flushCacheIteration % 2];

			// queue up the worker thread
			if (asyncFlushCache)
			{
				// first compact cache, because we don't want any memory contention
				// when write stream begins
				CompactCache(endPosition);
				
				// then flush
				ThreadPool.UnsafeQueueUserWorkItem(new WaitCallback(FlushCacheAsynchronously), flushCacheResetEvent);
			}
			else
			{
				// do operations on local thread
				FlushCache(OperationConfig.BackupCacheSize, false);
				// Flushing always writes exactly BackupCacheSize bytes here. The overflow beyond
				// that is carried forward by CompactCache.
				CompactCache(endPosition);
			}
		}
		
		/// <summary>
		/// Seeks back to the last block's header, marks it as the last block through
		/// UpdateLastBlock, and returns to the end. Any overflow past BackupCacheSize is flushed as
		/// in Write, and the rest up to endPosition is then flushed on the calling thread. A
		/// failure is stored in flushCacheException before it is rethrown.
		/// </summary>
		private void FlushCacheLastTime()
		{
			if (BaseStreamIsMultithreaded)
			{
				throw new PBException(
					"CompressionOutputStream.FlushCacheLastTime:  Base stream is multithreaded, shouldn't be in here!");
			}
			
			// always on local thread when we're ending
			
			// write the last block header (overwrite previous block header, expand if need be)
			// to position of last header, write as last block
			int endPosition = (int)writeCacheStream.Position;
			writeCacheStream.Seek(BlockHeaderOffset, SeekOrigin.Begin);
			CompressedBlockHeader.UpdateLastBlock(writeCacheStream, true);

			// set position back to end of data
			writeCacheStream.Seek(endPosition, SeekOrigin.Begin);

			// flush what the last block pushed past BackupCacheSize
			while (writeCacheStream.Position > OperationConfig.BackupCacheSize)
			{
				PrepareToFlushCache();
			}

			// wait if needed
			if (asyncFlushCache)
			{
				WaitForAsynchronousFlushCache();
			}
			endPosition = (int)writeCacheStream.Position;

			// flush out cache
			flushCacheStream = writeCacheStream;
			try
			{
				FlushCache(endPosition, true);
			}
			catch(Exception exception)
			{
				flushCacheException = exception;
				throw;
			}
		}
		
		/// <summary>
		/// Copies the overflow past BackupCacheSize in flushCacheStream to the start of
		/// writeCacheStream, using TruncateStream as scratch space, which is grown when too small.
		/// For example, 1150 - 1000 gives 150 bytes. The write cache's position ends at
		/// bytesRemaining, so the next block is appended after them.
		/// </summary>
		private void CompactCache(int endPosition)
		{
			int bytesRemaining = endPosition - OperationConfig.BackupCacheSize;
			
			if (TruncateStream.Capacity < bytesRemaining)
			{
				TruncateStream.SetLength(bytesRemaining);
			}
			
			// read the extra data from the flush stream
			flushCacheStream.Seek(OperationConfig.BackupCacheSize, SeekOrigin.Begin);
			flushCacheStream.Read(TruncateStream.GetBuffer(), 0, bytesRemaining);
			
			// write the extra data into the write stream
			writeCacheStream.Seek(0, SeekOrigin.Begin);
			writeCacheStream.Write(TruncateStream.GetBuffer(), 0, bytesRemaining);
		}
		
		/// <summary>
		/// Runs on a thread-pool thread. The event is only Set on success. On failure the exception
		/// is stored and the event stays unsignaled, and the waiting thread picks up the stored
		/// exception during its one-second polling.
		/// </summary>
		private void FlushCacheAsynchronously(object state)
		{
			try
			{
				if (BaseStreamIsMultithreaded || !asyncFlushCache)
				{
					throw new PBException(
						"CompressionOutputStream.FlushCacheAsynchronously: Base stream is multithreaded or not flushing cache asynchronously;  shouldn't be in here!");
				}
					
				ManualResetEvent flushCacheEvent = (ManualResetEvent)state;
				FlushCache(OperationConfig.BackupCacheSize, false);
				flushCacheEvent.Set();
			}
			catch (Exception exception)
			{
				flushCacheException = exception;
			}
		}
		
		/// <summary>
		/// endPosition is passed in rather than read from flushCacheStream.Position, because the
		/// async worker runs while another thread moves stream positions. On the last flush to a
		/// file, the data is padded with zeros to a sector boundary. With 512-byte sectors, 1300 is
		/// padded by 236 bytes to 1536, and an exact multiple such as 1024 still gets a full 512
		/// bytes, giving 1536. The file length is extended before writing, then the data is written
		/// in WriteBlockSize pieces, so 1536 with a 1024 block size is written as 1024 and then
		/// 512.
		/// </summary>
		private void FlushCache(int endPosition, bool lastFlush)
		{
			if (BaseStreamIsMultithreaded)
			{
				throw new PBException(
					"CompressionOutputStream.FlushCache:  Base stream is multithreaded, shouldn't be in here!");
			}
			
			// this method is guaranteed to only flush one cache stream at a time (never be running
			// two at the same time), but not necessarily on the same thread, so needs to end at a
			// specific position, and not use current flushStream position

			if (lastFlush && OperationConfig.StorageType == StorageDevice.File)
			{
				// make the endPosition == the file position, not the total cache size
				// put after endPosition
				int bytesRemaining = OperationConfig.BytesPerSector - (endPosition % OperationConfig.BytesPerSector);
				flushCacheStream.Seek(endPosition, SeekOrigin.Begin);
				byte[] zero = new byte[bytesRemaining];
				flushCacheStream.Write(zero, 0, bytesRemaining);
				endPosition += bytesRemaining;
			}

			// base stream is hadn't had its length set since it was opened
			// the only stream that this isn't true for it if there is a multithreaded
			// base stream, in which case the first thread to start writing sets it
			// so only set the length if it not multithreaded, and if it is a filestream
			if (BaseStreamIsFilestream && !BaseStreamIsMultithreaded)
			{
				// trying to tell windows that this file will be longer, until it actually
				// is, in which case it will make it 'valid' so windows can see it
				// in an unbuffered read, the length will 'jump' forward when the file
				// is actually longer.
				BaseStream.SetLength(BaseStream.Length + endPosition);
			}

			// if its multithreaded, or last flush, it can potentially write less than a full cache 
			// because when it is multithreaded, each base stream writes its own cache
			// if it is the last flush, almost none of the cache likely will be used
			// otherwise, a full cache will always be written
			int position = 0;
			// Every piece except possibly the final one is exactly WriteBlockSize, which keeps the
			// writes aligned.
			while (position < endPosition)
			{
				// we know how much to write, one aligned write block, or, a final aligned write block,
				// both of which are named WriteBlockSize
				if (endPosition - position >= OperationConfig.WriteBlockSize)
				{
					// not the final block or you're the final block with a sector size of at least an aligned
					// block.
					WriteToBaseStream(flushCacheStream.GetBuffer(), position, OperationConfig.WriteBlockSize);
					position += OperationConfig.WriteBlockSize;
				}
				else
				{
					// final block not a full block
					WriteToBaseStream(flushCacheStream.GetBuffer(), position, endPosition - position);
					position = endPosition;
				}
			}
		}

		#endregion

		#region Wait Methods
		// waits until the async thread is complete, and handles all exceptions
		private void WaitForAsynchronousFlushCache()
		{
			// Waits in one-second steps rather than without a limit, because a failed worker never
			// sets the event. Polling lets its stored exception be rethrown here instead of
			// blocking forever. The exception is not cleared, so any later wait throws it again.
			if (BaseStreamIsMultithreaded || !asyncFlushCache)
			{
				throw new PBException("CompressionOutputStream.WaitForAsynchronousFlushCache: " +
					"Base stream is multithreaded or not flushing cache asynchronously;  shouldn't be in here!");
			}
			
			bool flushFinished;
			do
			{
				flushFinished = flushCacheResetEvent.WaitOne(
					TimeSpan.FromMilliseconds(1000), false);
				if (flushCacheException != null)
				{
					throw flushCacheException;
				}
			} while (!flushFinished); // always wait for flush to finish before moving on
			// Reset makes the next wait block until the next queued flush calls Set.
			flushCacheResetEvent.Reset();
		}
		#endregion

		#region Miscellaneous Methods
		private void WriteToBaseStream(byte[] buffer, int offset, int length)
		{
			BaseStream.Write(buffer, offset, length);
		}
		/// <summary>
		/// In sync mode writeCacheStream and cacheStreams[0] are the same object, and in async mode
		/// flushCacheStream is one of the two caches. Closing a MemoryStream twice has no further
		/// effect, so the duplicate Close calls are harmless. base.Dispose runs in finally even if
		/// the final flush throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (!disposed)
				{
					if (disposing)
					{
						if (!BaseStreamIsMultithreaded)
						{
							// error and abort check prevents dispose thread from deadlocking
							// with multithreaded writes on the database, as long as all
							// async flushes are completed, no handles will be held open anywhere
							// if an abort has occurred, async flush cache will communicate with
							// CompressionOutputStream that an error has occurred by throwing an exception
							// and return the current async flush busy status to false
							// then this dispose method sees an error has occurred and won't write
							// out to base stream
							// essentially, all of these checks allow us to call close streams
							// without deadlock, while still waiting for the async flush cache to finish

							// if an error does occur, wait for that flush cache to finish, pass or fail
							if (!Engine.ParentOperation.EngineError && !Engine.ParentOperation.Abort)
							{
								// only flush the last time if we're successful, and don't have an error
								FlushCacheLastTime();
								BaseStream.Flush();
								if (BaseStreamIsFilestream)
								{
									NativeMethods.FlushFileBuffers(((FileStream)BaseStream).SafeFileHandle);
								}
							}
							else if (asyncFlushCache)
							{
								WaitForAsynchronousFlushCache();
							}
						}

						// close out cache streams for either dispatch flush types
						if (cacheStreams[0] != null)
						{
							cacheStreams[0].Close();
						}
						if (writeCacheStream != null)
						{
							writeCacheStream.Close();
						}
						if (asyncFlushCache)
						{
							if (cacheStreams[1] != null)
							{
								cacheStreams[1].Close();
							}
							if (flushCacheStream != null)
							{
								flushCacheStream.Close();
							}
							if (flushCacheResetEvent != null)
							{
								flushCacheResetEvent.Close();
							}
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
		#endregion
	}
}
