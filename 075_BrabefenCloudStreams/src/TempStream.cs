using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Streams
{

    /// <summary>
    /// A temporary stream that stores data in a MemoryStream until a certain threshold is met.
    /// This will then write to a temp file which will be deleted at close / disposal  This should be used for small to medium streams, as this will NOT limit temp data usage!
    /// </summary>
    public class TempStream : Stream
    {
        private bool _isClosed;
        private Stream _stream;

        private FileStream _fileStream;
        private MemoryStream _memStream;
        private string _filePath;
        private Boolean _purgeAtClose;
        private int _maxMem;
        private bool _canWrite = true;
        #region Constructor and internals

        private string _fileFullPath
        {
            get
            {
                if (String.IsNullOrEmpty(_filePath))
                {
                    _filePath = Path.GetTempFileName();
                }
                return _filePath;
            }
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="threshold">Buffering threshold.  Default is 4Mb.  Will be data held in memory before disk buffer is used.</param>
        public TempStream(int threshold = 4194304)
        {
            this._maxMem = threshold;
            if (_stream == null)
            {
                _memStream = new MemoryStream();
                _stream = _memStream;
            }
        }


        #endregion


        #region Write

        /// <summary>
        /// Backing store options for the TempStream
        /// </summary>
        public enum BackingStore
        {
            Unknown,
            Memory,
            Disk
        }

        /// <summary>
        /// Write data to the temporary stream
        /// </summary>
        /// <param name="buffer">The destination for data being read out of the temp stream</param>
        /// <param name="offset">The start position in the buffer to write the data</param>
        /// <param name="count">Max count of bytes to read in</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
            if (_stream.Length >= this._maxMem &&
                Storage == BackingStore.Memory)
            {
                Int32 BufferSize = 8 * 1024;
                Byte[] memBuffer = new Byte[BufferSize];
                Int32 memBufferedCount = 0;

                _fileStream = new FileStream(_fileFullPath, FileMode.OpenOrCreate);
                _memStream.Seek(0, SeekOrigin.Begin);
                do
                {
                    memBufferedCount = _memStream.Read(memBuffer, 0, BufferSize);
                    if (memBufferedCount > 0)
                    {
                        _fileStream.Write(memBuffer, 0, memBufferedCount);
                    }
                } while (memBufferedCount > 0);
                _memStream.Close();
                _memStream = null;

                _stream = _fileStream;
                _purgeAtClose = true;
            }
        }

        /// <summary>
        /// Write a buffer of data out of the temp stream
        /// </summary>
        /// <param name="buffer">The destination for data being read out of the temp stream</param>
        /// <param name="offset">The start position in the buffer to write the data</param>
        /// <param name="count">Max count of bytes to write</param>
        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await _stream.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
            if (_stream.Length >= this._maxMem &&
                Storage == BackingStore.Memory)
            {
                Int32 BufferSize = 8 * 1024;
                Byte[] memBuffer = new Byte[BufferSize];
                Int32 memBufferedCount = 0;

                _fileStream = new FileStream(_fileFullPath, FileMode.OpenOrCreate);
                _memStream.Seek(0, SeekOrigin.Begin);
                do
                {
                    memBufferedCount = await _memStream.ReadAsync(memBuffer, 0, BufferSize, cancellationToken).ConfigureAwait(false);
                    if (memBufferedCount > 0)
                    {
                        await _fileStream.WriteAsync(memBuffer, 0, memBufferedCount, cancellationToken).ConfigureAwait(false);
                    }
                } while (memBufferedCount > 0);
                _memStream.Close();
                _memStream = null;

                _stream = _fileStream;
                _purgeAtClose = true;
            }
        }

        #endregion


        #region Other Overloads
        public void SetReadonly(Boolean isReadOnly)
        {
            _canWrite = !isReadOnly;
        }

        public override void Close()
        {
            if (_stream != null)
            {
                _stream.Close();
                _isClosed = true;
            }
            if (_purgeAtClose == true)
            {
                if (File.Exists(_fileFullPath))
                {
                    int CloseAttemptCount = 0;
                    while (CloseAttemptCount < 5)
                    {
                        try
                        {
                            if (File.Exists(_fileFullPath))
                            {
                                File.Delete(_fileFullPath);
                            }
                            CloseAttemptCount = 5;      // we are done
                        }
                        catch (Exception)
                        {
                            CloseAttemptCount++;
                            System.Threading.Thread.Sleep(200);
                        }
                    }
                }
            }
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing == false)
            {
                return;
            }
            else
            {
                this.Close();
                if (_stream != null)
                {
                    _stream.Dispose();
                }
                GC.SuppressFinalize(this);
            }
        }



        #endregion


        #region Destructor

        /// <summary>
        /// SHOULD NOT (MAY NOT) BE CALLED!!!  Use Dispose or Close... this is just to try to cleanup...
        /// </summary>
        ~TempStream()
        {
            Dispose();
        }
        #endregion

        #region Proxy members

        #region Stream Proxy members

        /// <summary>
        /// Gets the current backing store options
        /// </summary>
        public BackingStore Storage
        {
            get
            {
                if (_memStream != null)
                {
                    return BackingStore.Memory;
                }
                if (_fileStream != null)
                {
                    return BackingStore.Disk;
                }
                return BackingStore.Unknown;
            }
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return _isClosed == false; } }
        public override bool CanWrite { get { return _isClosed == false && _canWrite == true; } }
        public override void Flush() { _stream.Flush(); }
        public override long Length { get { return _stream.Length; } }

        public override long Position
        {
            get { return _stream.Position; }
            set { _stream.Position = value; }
        }


        public override int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return _stream.ReadAsync(buffer, offset, count, cancellationToken);
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            return _stream.FlushAsync(cancellationToken);
        }

        public override Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
        {
            return _stream.CopyToAsync(destination, bufferSize, cancellationToken);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _stream.Seek(offset, origin);
        }
        public override void SetLength(long value)
        {
            _stream.SetLength(value);
        }

        #endregion

        #endregion
    }
}
