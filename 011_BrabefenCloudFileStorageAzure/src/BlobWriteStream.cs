/*
 * Write-only stream that uploads data to a blob as a sequence of blocks and commits them when
 * closed. Writes fill a fixed-size chunk buffer, and each time it fills the chunk is sent with
 * WriteBlockAsync and its block ID recorded in order. FlushAsync sends any partial chunk as a
 * shorter block. Dispose or Close calls CommitAsync, which flushes, finalises the optional MD5 and
 * commits the recorded block list with the total byte count. After a failed write or flush,
 * disposal skips the commit; any write after the commit throws.
 */
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.FileStorage.Azure.Common.Helpers;
using Brabefen.Cloud.FileStorage.Azure.Common.Utilities;
using Brabefen.Cloud.FileStorage.Azure.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.FileStorage.Azure
{
    internal class BlobWriteStream : Stream
    {
        /// <summary>
        /// Total bytes accepted by Write so far; exposed as Position and sent as the blob length on
        /// commit.
        /// </summary>
        protected long _currentOffset;
        protected volatile bool _committed;
        protected volatile bool _errorInWrite;
        protected List<string> _blockList;
        /// <summary>
        /// Number of bytes at the start of _chunk that are buffered but not yet uploaded; between
        /// calls it is always less than the chunk size.
        /// </summary>
        protected int _pendingByteCount;
        protected byte[] _chunk;
        protected int _writeChunkSizeInBytes;
        protected IAzureBlobService _azureBlobService;
        protected Uri _resourceUri;
        protected string _blockIdPrefix;
        protected bool _disposed;
        protected MD5 _hasher;

        internal BlobWriteStream(Uri resourceUri, IAzureBlobService azureBlobService, int writeChunkSizeInBytes, bool generateMd5 = false)
        {
            _blockList = new List<string>();
            // A fresh GUID prefix per stream gives its block IDs a common, fixed-length start, so
            // every ID built below has the same length.
            _blockIdPrefix = Guid.NewGuid().ToString("N") + "-";
            _writeChunkSizeInBytes = writeChunkSizeInBytes;
            _azureBlobService = azureBlobService;
            _resourceUri = resourceUri;
            _hasher = generateMd5 ? MD5.Create() : null;
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { throw new InvalidOperationException(); } //Getting the Length of the network stream is not supported.
        }

        public override long Position { get { return _currentOffset; } set { throw new InvalidOperationException(); } } //Seeking is not supported on a network stream.

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new InvalidOperationException(); //Reading is not supported on a network stream.
        }

        public override void SetLength(long value)
        {
            throw new InvalidOperationException(); //Setting the length of the network stream is not supported.
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new InvalidOperationException(); //Seeking is not supported on a network stream.
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.WriteAsync(buffer, offset, count, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            Guard.ArgumentNotNull("buffer", "buffer");

            if (_committed)
            {
                throw new InvalidOperationException(); //Write is not called after committed
            }

            try
            {
                if (_chunk == null)
                {
                    _chunk = new byte[_writeChunkSizeInBytes];
                }

                _currentOffset += count;               // update logical position to match # of bytes passed to write.

                // initialCount counts buffered plus new bytes. Example with chunk size 4, 2 bytes
                // pending and count 3: the first pass copies 2 bytes into _chunk[2..3], uploads
                // the full chunk and leaves count at 1. The second pass copies that byte to
                // _chunk[0] and ends with _pendingByteCount at 1.
                int initialCount = count + _pendingByteCount;
                int prevPendingByteCount = _pendingByteCount;
                int bytesToWrite = Math.Min(initialCount, _writeChunkSizeInBytes);

                // while we have a full chunk to write
                while (bytesToWrite > 0)
                {
                    // copy pending data first.
                    Buffer.BlockCopy(buffer, offset, _chunk, _pendingByteCount, bytesToWrite - _pendingByteCount);

                    // Only a completely full chunk is uploaded here; a partial one stays buffered
                    // until the next Write fills it or FlushAsync sends it.
                    if (bytesToWrite == _writeChunkSizeInBytes)
                    {
                        // The ID is taken before the block is added to _blockList, so its index
                        // equals the block's position in the committed list.
                        var blockId = this.GetCurrentBlockIdEncoded();

                        using (var stream = new MemoryStream(_chunk))
                        {
                            await this._azureBlobService.WriteBlockAsync(this.RawUriToPathFromTenantSegment(_resourceUri), blockId, cancellationToken, stream: stream).ConfigureAwait(false);
                        }
                        // after complete stream write to blob, complete block iteration
                        _blockList.Add(blockId);

                        // Update the hash if we have one with write values.
                        if (_hasher != null && initialCount > 0)
                        {
                            _hasher.TransformBlock(_chunk, 0, bytesToWrite, null, 0);
                        }

                        _pendingByteCount = 0;
                    }
                    else
                    {
                        _pendingByteCount = bytesToWrite;
                    }

                    // assumes # of bytes passed in matches size of count where srcOffset == 0
                    count -= bytesToWrite - prevPendingByteCount;  // update # of bytes remaining from passed in 'count' to save
                    // prevPendingByteCount is subtracted because those bytes were already in
                    // _chunk from an earlier call and were not taken from buffer.
                    offset += bytesToWrite - prevPendingByteCount; // start copy from last known good offset

                    bytesToWrite = Math.Min(count, _writeChunkSizeInBytes);
                    prevPendingByteCount = _pendingByteCount;
                }
            }
            catch
            {
                // Marks the stream as failed, so Dispose will not commit a block list that may be
                // missing data.
                _errorInWrite = true;
                throw;
            }
        }

        public override void Flush()
        {
            this.FlushAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public override async Task FlushAsync(CancellationToken cancellationToken)
        {
            await this.WriteBlockToAzureAsync(cancellationToken).ConfigureAwait(false);
        }

        public override void Close()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposal runs once. A commit happens only for an explicit dispose (disposing true) of a
        /// stream that has not yet committed and had no write failure, and commit exceptions
        /// propagate out of Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;

                if (disposing)
                {
                    // if not already committed and no error in last Write,
                    // then commit.
                    if (!_committed && !_errorInWrite)
                    {
                        this.CommitAsync(CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();

                        if (_chunk != null)
                        {
                            _chunk = null;
                        }
                    }
                }
            }

            base.Dispose(disposing);
        }

        protected async Task CommitAsync( CancellationToken cancellationToken)
        {
            string md5Hash = null;
            // Flushing first turns the final partial chunk into a block in _blockList before the
            // list is committed; _committed is set only after the flush succeeds, and later writes
            // then throw.
            await FlushAsync(cancellationToken).ConfigureAwait(false);
            _committed = true;

            if (_hasher != null)
            {
                // Finishing with an empty block completes the hash over every byte fed in by both
                // upload paths, giving the Base64 MD5 sent with the commit.
                _hasher.TransformFinalBlock(new byte[0], 0, 0);
                md5Hash = Convert.ToBase64String(_hasher.Hash);
            }

            await this._azureBlobService.CommitAllBlocks(this._resourceUri.GetFileAndDirectoryName(false).Trim(new[] { '/' }), _blockList, cancellationToken, _currentOffset, md5Hash).ConfigureAwait(false);

        }

        protected string GetCurrentBlockIdEncoded()
        {
            // Example: with 12 blocks recorded, the index is "000012" and the ID is the Base64 of
            // the prefix plus that text. The D6 format keeps every ID the same length up to 999999
            // blocks.
            var blockIndexFormatted = _blockList.Count.ToString("D6", CultureInfo.InvariantCulture);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(_blockIdPrefix + blockIndexFormatted));
        }

        private string RawUriToPathFromTenantSegment(Uri rawUri)
        {
            var combined = rawUri.GetFileAndDirectoryName(false).Trim(new[] { '/' });
            // Drops the first path segment after trimming slashes; for example "t1/docs/a.txt"
            // becomes "docs/a.txt".
            return string.Join("/", combined.Split('/').Skip(1).ToArray());
        }

        private async Task WriteBlockToAzureAsync(CancellationToken cancellationToken)
        {
            // There is nothing to send when no bytes are pending or no chunk was ever allocated,
            // so flushing an empty or already-flushed stream makes no request.
            if (_pendingByteCount == 0)
            {
                return;
            }

            if (_chunk == null)
            {
                return;
            }

            try
            {
                var blockId = this.GetCurrentBlockIdEncoded();

                // Only the first _pendingByteCount bytes are sent, so the last block may be
                // shorter than the chunk size.
                using (var stream = new MemoryStream(_chunk, 0, _pendingByteCount))
                {
                    await this._azureBlobService.WriteBlockAsync(this.RawUriToPathFromTenantSegment(_resourceUri), blockId, cancellationToken, stream: stream).ConfigureAwait(false);
                }

                if (_hasher != null)
                {
                    _hasher.TransformBlock(_chunk, 0, _pendingByteCount, null, 0);
                }

                // mark our pending buffer as empty and clear out any existing content.
                _pendingByteCount = 0;
                _blockList.Add(blockId);
            }
            catch
            {
                _errorInWrite = true;
                throw; //The WritableStream treat all exceptions that get thrown from this method as serious enough to flag an unrecoverable exception, throw the original exception.
            }
        }
    }
}
