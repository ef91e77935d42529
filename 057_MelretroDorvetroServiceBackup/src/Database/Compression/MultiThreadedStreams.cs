using System;
using System.IO;
using System.Threading;

using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Database.Compression
{
    internal abstract class MultiThreadedBaseStream : Stream
    {
        private readonly DatabaseOperation parentOperation;
        private readonly InternalDatabaseOperationConfig operationConfig;
        private readonly Stream baseStream;
        private readonly bool baseStreamIsFilestream;
        private readonly int largestDataBlockSize;
        private readonly MemoryStream truncateStream;
        private bool allVirtualDevicesClosed;
        private int closedVirtualDeviceCount;
        private readonly int blockHeaderBytesLength;
        private bool disposed;

        private readonly object checkClosedLock = new object();

        #region Constructor
        protected MultiThreadedBaseStream(InternalDatabaseOperationConfig operationConfig, Stream baseStream,
            DatabaseOperation parentOperation)
        {
            this.operationConfig = operationConfig;
            this.baseStream = baseStream;
            this.parentOperation = parentOperation;

            this.blockHeaderBytesLength = CompressedBlockHeader.BlockHeaderBytesLength();

            if (baseStream is FileStream)
            {
                this.baseStreamIsFilestream = true;
            }
            this.largestDataBlockSize = CompressionEngine.CalculateCompressedBufferSize(this.BlockHeaderBytesLength,
                operationConfig.VdiMaxTransferSize);

            this.truncateStream = new MemoryStream(this.LargestDataBlockSize);
        }
        #endregion

        #region IsDisposed, BaseStream, Settings, and helpers
        protected DatabaseOperation ParentOperation
        {
            get { return this.parentOperation; }
        }

        protected InternalDatabaseOperationConfig OperationConfig
        {
            get { return this.operationConfig; }
        }

        protected Stream BaseStream
        {
            get { return this.baseStream; }
        }

        protected bool BaseStreamIsFilestream
        {
            get { return this.baseStreamIsFilestream; }
        }

        protected int LargestDataBlockSize
        {
            get { return this.largestDataBlockSize; }
        }

        protected MemoryStream TruncateStream
        {
            get { return this.truncateStream; }
        }

        protected int BlockHeaderBytesLength
        {
            get { return this.blockHeaderBytesLength; }
        }

        protected bool IncrementNumberOfVirtualDevicesClosed()
        {
            lock (this.checkClosedLock)
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException(this.GetType().ToString());
                }
                if (!this.allVirtualDevicesClosed)
                {
                    this.closedVirtualDeviceCount++;

                    if (this.closedVirtualDeviceCount == this.OperationConfig.NumberOfVirtualDevices)
                    {
                        this.allVirtualDevicesClosed = true;
                    }
                }
                return this.allVirtualDevicesClosed;
            }
        }
        #endregion

        #region General Stream methods
        public override bool CanRead
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override bool CanSeek
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override bool CanWrite
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override long Length
        {
            get
            {
                throw new NotSupportedException();
            }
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

        public override int Read(byte[] buffer, int off, int len)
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

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!this.disposed)
                {
                    if (disposing)
                    {
                        if (this.truncateStream != null)
                        {
                            this.truncateStream.Close();
                        }

                        if (!this.ParentOperation.EngineError && !this.ParentOperation.Abort)
                        {
                            if (this.BaseStream != null)
                            {
                                this.BaseStream.Close();
                            }
                        }
                    }
                    this.disposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }

    internal sealed class MultiThreadedReadStream : MultiThreadedBaseStream
    {
        private readonly object[] queueLocks;
        private readonly MemoryStream sharedStream;
        private readonly byte[] sharedBuffer;
        private int sharedStreamDataEnd;
        private readonly byte[] readBuffer;
        private readonly int fileReadLength;
        private readonly MemoryStream[] vdStreams;
        private readonly int[] vdStreamDataEnd;
        private readonly System.Collections.Queue[] vdBlockLengths;
        private const int maxNumQueuedBlocksInitialValue = 3;
        private int maxNumQueuedBlocks = maxNumQueuedBlocksInitialValue;
        private bool disposed;

        private readonly object readLock = new object();
        private readonly object truncateLock = new object();

        #region Constructor
        internal MultiThreadedReadStream(InternalDatabaseOperationConfig operationConfig, Stream baseStream,
            DatabaseOperation parentOperation)
            : base(operationConfig, baseStream, parentOperation)
        {
            this.sharedBuffer = new byte[operationConfig.WriteBlockSize + this.LargestDataBlockSize];
            this.sharedStream = new MemoryStream(this.sharedBuffer, 0, this.sharedBuffer.Length, true, true);

            this.vdStreams = new MemoryStream[operationConfig.NumberOfVirtualDevices];
            this.vdStreamDataEnd = new int[operationConfig.NumberOfVirtualDevices];
            this.vdBlockLengths = new System.Collections.Queue[operationConfig.NumberOfVirtualDevices];
            this.queueLocks = new object[operationConfig.NumberOfVirtualDevices];
            for (int i = 0; i < operationConfig.NumberOfVirtualDevices; i++)
            {
                this.vdStreams[i] = new MemoryStream();
                this.vdBlockLengths[i] = new System.Collections.Queue();
                this.queueLocks[i] = new object();
            }

            this.fileReadLength = operationConfig.WriteBlockSize;
            if (parentOperation.FileReadNoCache)
            {
                this.readBuffer = new byte[this.fileReadLength];
            }
        }
        #endregion

        #region Read, Close
        internal int Read(int vdNumber, byte[] returnBuffer)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().ToString());
            }
            lock (this.queueLocks[vdNumber])
            {
                while (this.vdBlockLengths[vdNumber].Count == 0)
                {
                    if (!Monitor.TryEnter(this.readLock))
                    {
                        Monitor.Wait(this.queueLocks[vdNumber], TimeSpan.FromMilliseconds(500));
                        continue;
                    }
                    try
                    {
                        this.FillVirtualDeviceStream(vdNumber);
                    }
                    finally
                    {
                        Monitor.Exit(this.readLock);
                    }
                }
            }

            lock (this.queueLocks[vdNumber])
            {
                int dataBlockLength = (int)this.vdBlockLengths[vdNumber].Dequeue();
                this.vdStreams[vdNumber].Seek(0, SeekOrigin.Begin);
                int bytesRead = this.vdStreams[vdNumber].Read(returnBuffer, 0, dataBlockLength);
                long bytesRemaining = this.vdStreamDataEnd[vdNumber] - this.vdStreams[vdNumber].Position;
                this.CompactStream(this.vdStreams[vdNumber], bytesRemaining);

                this.vdStreamDataEnd[vdNumber] = (int)this.vdStreams[vdNumber].Position;
                this.vdStreams[vdNumber].SetLength(this.vdStreamDataEnd[vdNumber]);

                //indicate that a queued block has been removed so the reader can read in a block
                Monitor.Pulse(this.queueLocks[vdNumber]);
                return bytesRead;
            }
        }

        internal void CloseVirtualDeviceStream()
        {
            //locking not required, since this method is only called after all reads for all streams are complete
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().ToString());
            }
            if (this.IncrementNumberOfVirtualDevicesClosed())
            {
                this.Close();
            }
        }
        #endregion

        #region Helpers
        private void FillVirtualDeviceStream(int vdNumber)
        {
            int currentBlockHeaderPosition = -1;
            bool eofBlock;
            int destVirtualDevice;
            while (true)
            {
                while (this.sharedStreamDataEnd - this.sharedStream.Position < this.BlockHeaderBytesLength)
                {
                    this.FillSharedStream();
                }

                currentBlockHeaderPosition = (int)this.sharedStream.Position;

                int sourceDataLength, destDataLength, sourceCompressionLength;
                CompressedBlockHeader.ReadBlockHeader(sharedStream, this.OperationConfig.VdiMaxTransferSize, out eofBlock, out destVirtualDevice,
                    out sourceDataLength, out destDataLength, out sourceCompressionLength);

                // seek back to where the block header starts
                this.sharedStream.Seek(currentBlockHeaderPosition, SeekOrigin.Begin);

                // header size plus the 4 byte block footer
                int currentBlockLength = this.BlockHeaderBytesLength + 4;
                if (sourceCompressionLength == 0)
                {
                    // if the block is not compressed, the total block length will be destDataLength + header size + footer size
                    currentBlockLength += destDataLength;
                }
                else
                {
                    // if the block is compressed, the total block length will be sourceCompressionLength + header size + footer size
                    currentBlockLength += sourceCompressionLength;
                }

                while (this.sharedStreamDataEnd - this.sharedStream.Position < currentBlockLength)
                {
                    this.FillSharedStream();
                }

                lock (this.queueLocks[destVirtualDevice])
                {
                    int loopCount = 0;
                    while (this.vdBlockLengths[destVirtualDevice].Count >= this.maxNumQueuedBlocks)
                    {
                        //wait for spot to clear in queue
                        Monitor.Wait(this.queueLocks[destVirtualDevice], TimeSpan.FromMilliseconds(500));

                        //use more memory?
                        //after this number of sleeps, increase the number of queued blocks allowed and reset the counter.
                        //minimum interval is 5 secs (500 ms * 10 sleeps).
                        if (loopCount++ > 10)
                        {
                            //if the specific destination VD engine stopped, the
                            //read thread can wait here forever, so an explicit check is required.
                            //perhaps the check is no longer required, but it seems good to preserve it,
                            //since there are other checks for this error condition lower in the stack.
                            if (this.ParentOperation.Engines[destVirtualDevice].Stopped)
                            {
                                throw new PBException(String.Format(
                                    "MultiThreadedReadStream.FillVirtualDeviceStream: Engine thread for virtual device {0} has stopped.  " +
                                    "Engine exception on virtual device {0}: {1}", destVirtualDevice,
                                    ParentOperation.Engines[destVirtualDevice].EngineException));
                            }

                            //at least one thread failed, so EngineError was set
                            if (this.ParentOperation.EngineError)
                            {
                                throw new PBException("MultiThreadedReadStream.FillVirtualDeviceStream: Error in another operation engine thread");
                            }

                            this.maxNumQueuedBlocks++;
                            if (Melretro.Dorvetro.Shared.Logger.Instance.IsDebugEnabled())
                            {
                                Melretro.Dorvetro.Shared.Logger.Instance.Debug("MultiThreadedReadStream: Increasing maximum number of queued data blocks to " + this.maxNumQueuedBlocks);
                            }
                        }
                    }

                    // write the VD block header with current VD number and proper block footer back to the stream
                    this.vdStreams[destVirtualDevice].Write(this.sharedStream.GetBuffer(), (int)this.sharedStream.Position,
                        currentBlockLength);

                    this.vdStreamDataEnd[destVirtualDevice] += currentBlockLength;
                    this.vdBlockLengths[destVirtualDevice].Enqueue(currentBlockLength);

                    //indicate that a block has been added to the queue so the engine can process it
                    Monitor.Pulse(this.queueLocks[destVirtualDevice]);
                }
                // seek beyond the block footer to the next header
                this.sharedStream.Seek(currentBlockLength, SeekOrigin.Current);

                if (vdNumber == destVirtualDevice)
                {
                    break;
                }
            }

            //after successfully queueing a block for each VD, use less memory in future calls
            if (this.maxNumQueuedBlocks > maxNumQueuedBlocksInitialValue)
            {
                this.maxNumQueuedBlocks--;
                if (Melretro.Dorvetro.Shared.Logger.Instance.IsDebugEnabled())
                {
                    Melretro.Dorvetro.Shared.Logger.Instance.Debug(
                    "MultiThreadedReadStream: Decreasing maximum number of queued data blocks to " +
                    this.maxNumQueuedBlocks);
                }
            }
        }

        //no return values, all are via internal variables
        private void FillSharedStream()
        {
            //get rid of processed data in stream, to make some room for reading in more
            long bytesRemaining = this.sharedStreamDataEnd - this.sharedStream.Position;
            this.CompactStream(this.sharedStream, bytesRemaining);
            this.sharedStreamDataEnd = (int)this.sharedStream.Position;

            if (this.OperationConfig.StorageType == StorageDevice.File)
            {
                if (this.ParentOperation.FileReadNoCache)
                {
                    this.BaseStream.Read(this.readBuffer, 0, this.fileReadLength);
                    this.readBuffer.CopyTo(this.sharedStream.GetBuffer(), (int)this.sharedStream.Position);
                }
                else
                {
                    //save using "unsafe" but peformance faster
                    this.BaseStream.Read(this.sharedStream.GetBuffer(), (int)this.sharedStream.Position,
                        this.fileReadLength);
                }
            }
            else
            {
                int numRead;
                int index = (int)this.sharedStream.Position;
                int length = this.OperationConfig.WriteBlockSize;
                while ((numRead = this.BaseStream.Read(this.sharedStream.GetBuffer(), index, length)) > 0)
                {
                    index += numRead;
                    length -= numRead;
                    if (length <= 0)
                    {
                        break;
                    }
                }
            }
            this.sharedStreamDataEnd = (int)this.sharedStream.Position + this.fileReadLength;
            this.sharedStream.Seek(0, SeekOrigin.Begin);
        }

        private void CompactStream(Stream stream, long bytesRemaining)
        {
            lock (this.truncateLock)
            {
                if (this.TruncateStream.Capacity < bytesRemaining)
                {
                    this.TruncateStream.SetLength(bytesRemaining);
                }

                stream.Read(this.TruncateStream.GetBuffer(), 0, (int)bytesRemaining);

                //go back to beginning in order to re-zero the stream
                stream.Seek(0, SeekOrigin.Begin);

                //overwrite the buffer to move the data downwards
                stream.Write(this.TruncateStream.GetBuffer(), 0, (int)bytesRemaining);
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!this.disposed)
                {
                    if (disposing)
                    {
                        if (this.sharedStream != null)
                        {
                            this.sharedStream.Close();
                        }

                        for (int i = 0; i < this.OperationConfig.NumberOfVirtualDevices; i++)
                        {
                            if (this.vdStreams[i] != null)
                            {
                                this.vdStreams[i].Close();
                            }
                        }
                    }
                    this.disposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }

    internal sealed class MultiThreadedWriteStream : MultiThreadedBaseStream
    {
        private readonly MemoryStream[] cacheStreams;
        private readonly byte[][] cacheBuffers;
        private MemoryStream writeCacheStream;
        private MemoryStream flushCacheStream;
        private int flushCacheIteration;
        private readonly ManualResetEvent flushCacheResetEvent;
        private Exception flushCacheException;
        private bool disposed;

        private readonly object writeLock = new object();
        private readonly object disposeLock = new object();
        private readonly object closeVirtualDeviceLock = new object();

        #region Constructor
        internal MultiThreadedWriteStream(InternalDatabaseOperationConfig backupConfig, Stream baseStream,
            DatabaseOperation parentOperation)
            : base(backupConfig, baseStream, parentOperation)
        {
            this.flushCacheResetEvent = new ManualResetEvent(true);

            this.cacheStreams = new MemoryStream[2];
            this.cacheBuffers = new byte[2][];
            int cacheSize = backupConfig.BackupCacheSize + this.LargestDataBlockSize;
            this.cacheBuffers[0] = new byte[cacheSize];
            this.cacheStreams[0] = new MemoryStream(this.cacheBuffers[0], 0, cacheSize, true, true);
            this.cacheBuffers[1] = new byte[cacheSize];
            this.cacheStreams[1] = new MemoryStream(this.cacheBuffers[1], 0, cacheSize, true, true);

            this.writeCacheStream = this.cacheStreams[this.flushCacheIteration % 2];
        }
        #endregion

        #region Write, Close
        public override void Write(byte[] buffer, int offset, int length)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().ToString());
            }
            lock (this.writeLock)
            {
                this.writeCacheStream.Write(buffer, offset, length);

                while (this.writeCacheStream.Position > this.OperationConfig.BackupCacheSize)
                {
                    this.PrepareToFlushCache();
                }
            }
        }

        internal void CloseVirtualDeviceStream(int vdNumber)
        {
            lock (this.closeVirtualDeviceLock)
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException(this.GetType().ToString());
                }
                if (!this.ParentOperation.EngineError && !this.ParentOperation.Abort)
                {
                    this.WriteFinalBlock(vdNumber);
                }

                //if the last virtual device has been closed, so close the underlying
                //data stream and potentially the tape
                if (this.IncrementNumberOfVirtualDevicesClosed())
                {
                    this.Close();
                }
            }
        }
        #endregion

        #region Helpers
        private void WriteFinalBlock(int vdNumber)
        {
            lock (this.writeLock)
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException(this.GetType() + ".WriteFinalBlock");
                }

                while (true)
                {
                    //make sure there is room in the write cache for the next block
                    if (this.writeCacheStream.Position > this.OperationConfig.BackupCacheSize)
                    {
                        this.PrepareToFlushCache();
                        continue;
                    }

                    //NOTE: make this an actual EOF block (no voldata segment), if this is a VD which hasn't written any data
                    //some storage vendors do not allow open/reads of VDs that have never been written to
                    CompressedBlockHeader.WriteBlockHeader(this.writeCacheStream, true, vdNumber, 0, 0, 0);
                    CompressedBlockHeader.WriteBlockFooter(this.writeCacheStream, 0);

                    break;
                }

                //if exactly 1 write cache in size, the next PrepareToFlushCache() will consume and flush it
                while (this.writeCacheStream.Position > this.OperationConfig.BackupCacheSize)
                {
                    this.PrepareToFlushCache();
                }
            }
        }

        //no return values - all are internal stream variables modified here
        private void PrepareToFlushCache()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType() + ".PrepareToFlushCache");
            }

            //Blocks until last write to disk is done - can throw AsynchronousFlushCacheException
            this.WaitForAsynchronousFlushCache();

            int endPosition = (int)this.writeCacheStream.Position;

            //this write cache buffer is to be flushed
            this.flushCacheStream = this.cacheStreams[this.flushCacheIteration % 2];

            //keeps track of the next buffer which should be filled
            this.flushCacheIteration++;

            //this write cache buffer to be filled with new data
            this.writeCacheStream = this.cacheStreams[this.flushCacheIteration % 2];

            //fills writeCacheStream with data from flushCacheStream
            this.CompactCache(endPosition);

            //Asynchronously flush data to media
            ThreadPool.UnsafeQueueUserWorkItem(this.FlushCacheAsynchronously, this.flushCacheResetEvent);
        }

        private void FlushCacheLastTime()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType() + ".FlushCacheLastTime");
            }

            //Blocks until last write to disk is done - can throw AsynchronousFlushCacheException
            this.WaitForAsynchronousFlushCache();

            int endPosition = (int)this.writeCacheStream.Position;

            //write cache will just get drained to disk, instead of drained & refilled
            this.flushCacheStream = this.writeCacheStream;

            try
            {
                this.FlushCache(endPosition, true);
            }
            catch (Exception e)
            {
                this.flushCacheException = e;
                throw;
            }
        }

        //no return values - all are internal stream variables modified here
        private void CompactCache(int endPosition)
        {
            int bytesRemaining = endPosition - this.OperationConfig.BackupCacheSize;

            if (this.TruncateStream.Capacity < bytesRemaining)
            {
                //realloc happens automatically, no need to set capacity
                Logger.Instance.Debug(
                    String.Format("MultiThreadedWriteStream: Resizing truncateStream from capacity {0} to length {1}",
                    this.TruncateStream.Capacity,
                    bytesRemaining));
                this.TruncateStream.SetLength(bytesRemaining);
            }

            this.flushCacheStream.Seek(this.OperationConfig.BackupCacheSize, SeekOrigin.Begin);

            this.flushCacheStream.Read(this.TruncateStream.GetBuffer(), 0, bytesRemaining);

            this.writeCacheStream.Seek(0, SeekOrigin.Begin);
            this.writeCacheStream.Write(this.TruncateStream.GetBuffer(), 0, bytesRemaining);
        }

        //no return values - all are internal stream variables modified in here
        private void FlushCacheAsynchronously(object state)
        {
            try
            {
                ManualResetEvent flushCacheResetEvent = (ManualResetEvent)state;

                this.FlushCache(this.OperationConfig.BackupCacheSize, false);

                flushCacheResetEvent.Set();
            }
            catch (Exception e)
            {
                this.flushCacheException = e;
            }
        }

        private void FlushCache(int endPosition, bool lastFlush)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType() + ".FlushCacheLastTime");
            }

            //pad to sector boundary
            if (lastFlush && this.OperationConfig.StorageType == StorageDevice.File)
            {
                int remainderBytes = this.OperationConfig.BytesPerSector - endPosition % this.OperationConfig.BytesPerSector;
                this.flushCacheStream.Seek(endPosition, SeekOrigin.Begin);
                byte[] remainderArray = new byte[remainderBytes];
                this.flushCacheStream.Write(remainderArray, 0, remainderBytes);
                endPosition += remainderBytes;
            }

            //If writing to a file on disk, extend the file in advance of writing data
            if (this.BaseStreamIsFilestream)
            {
                this.BaseStream.SetLength(this.BaseStream.Length + endPosition);
            }

            int writeIndex = 0;
            while (writeIndex < endPosition)
            {
                //need to write block sized sections, unless this is a partial block
                if (endPosition - writeIndex >= this.OperationConfig.WriteBlockSize)
                {
                    //write a block unsafe; array length is block size + header, but only up to block size is written
                    this.WriteToBaseStream(this.flushCacheStream.GetBuffer(), writeIndex, this.OperationConfig.WriteBlockSize);
                    writeIndex += this.OperationConfig.WriteBlockSize;
                }
                else
                {
                    //write remainder as is; array length is block size + header, but only up to bytesRemaining is written
                    this.WriteToBaseStream(this.flushCacheStream.GetBuffer(), writeIndex, endPosition - writeIndex);
                    writeIndex = endPosition;
                }
            }
        }

        //no return values - throws Exception if there was an async exception
        private void WaitForAsynchronousFlushCache()
        {
            while (true)
            {
                if (this.disposed)
                {
                    throw new ObjectDisposedException(this.GetType() + ".WaitForAsynchronousFlushCache");
                }

                bool flushReady = this.flushCacheResetEvent.WaitOne(TimeSpan.FromMilliseconds(1000), false);
                //set in FlushCacheAsynchronously()
                if (this.flushCacheException != null)
                {
                    throw this.flushCacheException;
                }

                if (flushReady)
                {
                    break;
                }
            }
            //reset back to non-signaled state
            this.flushCacheResetEvent.Reset();
        }

        private void WriteToBaseStream(byte[] buffer, int offset, int length)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType() + ".WriteToBaseStream");
            }
            this.BaseStream.Write(buffer, offset, length);
        }
        #endregion

        #region Destructor
        protected override void Dispose(bool disposing)
        {
            lock (this.disposeLock)
            {
                try
                {
                    // Check to see if Dispose has already been called.
                    if (!this.disposed)
                    {
                        // If disposing equals true, dispose all managed resources.
                        if (disposing)
                        {
                            if (!this.ParentOperation.EngineError && !this.ParentOperation.Abort)
                            {
                                //Flushes the last part of data between write cache start and position to disk.
                                this.FlushCacheLastTime();
                                this.BaseStream.Flush();

                                // Flush the buffers from within the OS so that the file is as transacted as possible,
                                // in case of power outage or other event.  Note that this will halt performance more than usual.
                                if (this.BaseStreamIsFilestream)
                                {
                                    NativeMethods.FlushFileBuffers(((FileStream)this.BaseStream).SafeFileHandle);
                                }
                            }
                            else
                            {
                                this.WaitForAsynchronousFlushCache();
                            }

                            if (this.cacheStreams[0] != null)
                            {
                                this.cacheStreams[0].Close();
                            }
                            if (this.cacheStreams[1] != null)
                            {
                                this.cacheStreams[1].Close();
                            }
                            if (this.writeCacheStream != null) //null check required, ctor can throw exception
                            {
                                this.writeCacheStream.Close();
                            }
                            if (this.flushCacheStream != null) //null check required, ctor can throw exception
                            {
                                this.flushCacheStream.Close();
                            }

                            if (this.flushCacheResetEvent != null)
                            {
                                this.flushCacheResetEvent.Close();
                            }
                        }
                        this.disposed = true;
                    }
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
        #endregion
    }
}
