/*
 * Seekable scratch stream that holds data in a MemoryStream until its length reaches a threshold,
 * then moves everything to a temporary file and continues there. All Stream members forward to
 * whichever store _stream currently points at. Close deletes the temporary file if one was used.
 */
using System;
using System.IO;
using System.Threading;

namespace Brabefen.Cloud.Client.Streams
{
    public class TempStream : Stream, IDisposable
    {
        public enum BackingStore
        {
            Unknown = 0, Memory = 1, Disk = 2
        }

        private const int BackingStoreTransitionThreshold = 4194304;
        private const int DefaultBufferSize = 8192;
        private const int MillisecondSleepIteration = 200;

        Stream _stream;

        FileStream _fileStream;
        MemoryStream _memStream;
        string _filePath = null;
        /// <summary>
        /// Path.GetTempFileName creates an empty file on first access, so merely reading this
        /// property puts a file on disk.
        /// </summary>
        string _fileFullPath
        {
            get
            {
                if (string.IsNullOrEmpty(_filePath)) _filePath = Path.GetTempFileName();
                return _filePath;
            }
        }

        int _maxMem;
        bool _canWrite = true;
        bool _purgeAtClose = false;

        public TempStream(int threshold = BackingStoreTransitionThreshold)
        {
            _maxMem = threshold;
            
            if (_stream == null)
            {
                // The memory buffer's capacity is set to the full threshold up front, so a default
                // instance reserves 4 MiB immediately.
                this._memStream = new MemoryStream(_maxMem);
                _stream = _memStream;
            }
        }

        public BackingStore Storage
        {
            get
            {
                if (_memStream != null) return BackingStore.Memory;
                else if (_fileStream != null) return BackingStore.Disk;
                else return BackingStore.Unknown;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
            // The switch happens once, after the write that crosses the threshold. With threshold
            // 10, writes of 6 and 6 bytes leave 12 bytes in memory, which are then copied to the
            // file in 8192-byte chunks. The file position ends at 12, so later writes append.
            if (_stream.Length >= _maxMem && Storage == BackingStore.Memory)
            {
                // time to jump to the disk
                int readBuffer = DefaultBufferSize;
                byte[] buff = new byte[readBuffer];
                int read = 0;
                this._fileStream = new FileStream(_fileFullPath, FileMode.OpenOrCreate);
                _memStream.Seek(0, SeekOrigin.Begin);
                do
                {
                    read = _memStream.Read(buff, 0, readBuffer);
                    if (read > 0)
                    {
                        _fileStream.Write(buff, 0, read);
                    }
                } while (read > 0);
                // close and dispose the mem stream
                _memStream.Close();
                _memStream = null;
                this._stream = _fileStream;
                // Marks the file for deletion in Close, which happens only for streams that
                // reached disk.
                _purgeAtClose = true;
            }
        }

        /// <summary>
        /// Only changes what CanWrite reports.
        /// </summary>
        public void SetReadonly(bool isReadOnly)
        {
            _canWrite = !isReadOnly;
        }

        public override void Close()
        {
            if (_stream != null) _stream.Close();
            // _purgeAtClose is tested first so that the path property, which would create a file,
            // is not touched for memory-only streams.
            if (_purgeAtClose && File.Exists(_fileFullPath))
            {
                // Deletion is tried up to five times, 200 ms apart, to ride out a file still held
                // open; after the fifth failure the error is dropped and the file stays.
                int attempts = 0;
                while (attempts < 5)
                {
                    try
                    {
                        if (File.Exists(_fileFullPath))
                        {
                            File.Delete(_fileFullPath);
                        }

                        attempts = 5;
                    }
                    catch (Exception)
                    {
                        attempts++;

                        Thread.Sleep(MillisecondSleepIteration);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the explicit disposal path closes and disposes the store.
            if (!disposing) return;
            Close();
            if (_stream != null) _stream.Dispose();
        }

        ~TempStream()
        {
            this.Dispose();
        }

        /// <summary>
        /// Reading and seeking are reported as available for both stores.
        /// </summary>
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return _canWrite; }
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        public override long Length
        {
            get { return _stream.Length; }
        }

        public override long Position
        {
            get
            {
                return _stream.Position;
            }
            set
            {
                _stream.Position = value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _stream.SetLength(value);
        }
    }
}
