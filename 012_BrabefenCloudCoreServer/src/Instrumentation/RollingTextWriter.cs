/*
 * Writes text to a series of log files that roll over after a set number of minutes or once the
 * current file reaches a size limit, and deletes surplus and over-age files. Ensure must run
 * before writes: it checks expiry through ValidateFileExpiration, then either reopens the newest
 * matching file or creates a timestamped one, and then prunes old files. The open StreamWriter is
 * kept in a static cache keyed by the path template, so every instance with the same template
 * shares one writer. Close or Dispose on any of those instances empties that slot for all of them.
 * Each Write and WriteLine override passes its data to the cached writer and does nothing when no
 * writer is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Instrumentation
{
    public class RollingTextWriter : TextWriter
    {
        private string _filePathTemplate;
        /// <summary>
        /// Number of matching files kept when no size limit is set; Ensure rejects values outside 1
        /// to 100.
        /// </summary>
        private int _logFileCount = LOG_FILE_COUNT;
        /// <summary>
        /// Minutes a file stays current before Ensure rolls to a new one; must be 1 to 1440.
        /// </summary>
        private int _logFileDuration = LOG_FILE_DURATION;
        /// <summary>
        /// Hours after creation past which Ensure deletes a matching file, whatever the file count.
        /// </summary>
        private int _maxFileDuration = MAX_FILE_DURATION;
        private const int MAX_FILE_DURATION = 24;
        private const int LOG_FILE_COUNT = 24;
        private const int LOG_FILE_DURATION = 60;
        /// <summary>
        /// Size limit in units of 1,000,000 bytes; 0 means no limit, and _isMaxFileSizeDefined then
        /// stays false, which also turns on count-based pruning in Ensure.
        /// </summary>
        private int _maxFileSize;
        private bool _isMaxFileSizeDefined;

        /// <summary>
        /// UTC time at which ValidateFileExpiration closes the writer so that the next Ensure opens
        /// a new file.
        /// </summary>
        private DateTime _nextExpiry;
        /// <summary>
        /// Reads and writes the shared cache entry for this template; a stored null means no open
        /// file, and the entry is only ever cleared, never removed.
        /// </summary>
        private TextWriter _currentWriter
        {
            get
            {
                if (!_writerCache.ContainsKey(_filePathTemplate)) return null;
                return _writerCache[_filePathTemplate];
            }
            set
            {
                // Updates run on the static lock because Dictionary does not support concurrent
                // writers.
                lock (_writerCacheUpdateLock)
                {
                    if (_writerCache.ContainsKey(_filePathTemplate)) _writerCache[_filePathTemplate] = value;
                    else _writerCache.Add(_filePathTemplate, value);
                }
            }
        }


        /// <summary>
        /// Uses every default: 24 files, 60-minute rolling, a 24-hour maximum age and no size
        /// limit.
        /// </summary>
        public RollingTextWriter(string filePathTemplate)
        {
            _filePathTemplate = filePathTemplate;

            if (_logFileDuration < 1 || _logFileDuration > 24 * 60)
            {
                throw new Exception(
                    "Logging Configuration Problem - log file duration specified (in minutes) is outside the acceptable range (1-1440) (1 min to 1 day) .");
            }

            // The first expiry counts from construction; Ensure replaces it with the reused file's
            // creation time plus the duration, or with the new file's open time plus the duration.
            _nextExpiry = DateTime.UtcNow.AddMinutes(_logFileDuration);
        }

        /// <summary>
        /// Zero for count, duration or maximum age selects the default, so callers can pass
        /// unparsed values as 0; a negative maxFileSize also means no limit. A negative count is
        /// kept here and is only rejected later by Ensure.
        /// </summary>
        public RollingTextWriter(string filePathTemplate, int logFileCount = LOG_FILE_COUNT, int logFileDuration = LOG_FILE_DURATION, int maxFileSize = 0, int maxFileDuration = MAX_FILE_DURATION)
        {
            _filePathTemplate = filePathTemplate;
            _logFileCount = logFileCount == 0 ? LOG_FILE_COUNT : logFileCount;
            _logFileDuration = logFileDuration == 0 ? LOG_FILE_DURATION : logFileDuration;
            _maxFileSize = maxFileSize > 0 ? maxFileSize : 0;
            _isMaxFileSizeDefined = maxFileSize > 0;
            _maxFileDuration = maxFileDuration == 0 ? MAX_FILE_DURATION : maxFileDuration;

            // Duration is checked once here at construction, while count is checked on every
            // Ensure.
            if (_logFileDuration < 1 || _logFileDuration > (24 * 60))
            {
                throw new Exception("Logging Configuration Problem - log file duration specified (in minutes) is outside the acceptable range (1-1440) (1 min to 1 day) .");
            }

            _nextExpiry = DateTime.UtcNow.AddMinutes(_logFileDuration);

        }

        /// <summary>
        /// Returns false only when the template's directory does not exist; no writer is then
        /// opened and later writes are dropped. Throws on an empty template or an out-of-range
        /// count or duration. When a writer is already open and not expired, it returns true
        /// without touching the disk.
        /// </summary>
        public bool Ensure()
        {
            if (string.IsNullOrEmpty(_filePathTemplate)) throw new Exception("Logging Configuration Problem - no output location specified.");
            if (_logFileCount < 1 || _logFileCount > 100) throw new Exception("Logging Configuration Problem - log file count specified is outside the acceptable range (1-100) no output location specified.");
            if (_logFileDuration < 1 || _logFileDuration > 24 * 60) throw new Exception("Logging Configuration Problem - log file duration specified (in minutes) is outside the acceptable range (1-1440) (1 min to 1 day) .");

            // Closes the writer first if its time or size limit has passed, so the block below
            // opens the next file.
            ValidateFileExpiration();

            if (_currentWriter == null)
            {
                var path = Path.GetDirectoryName(_filePathTemplate);
                if (!Directory.Exists(path)) return false;

                var directory = new DirectoryInfo(path);
                // Matches files named like the template plus a hyphen suffix; for example, app.log
                // gives the pattern app-*.*, which covers the files created below.
                var files = string.Format("{0}-*.*", Path.GetFileNameWithoutExtension(_filePathTemplate));
                var latestFileDate = DateTime.MinValue;

                // The query is deferred: each Count, First or Reverse below lists the directory
                // again, so enumerations after a new file is created include it. Files are ordered
                // newest first by creation time.
                var matchingFiles = directory.EnumerateFiles(files, SearchOption.TopDirectoryOnly)
                    .OrderByDescending(f => f.CreationTime);

                if (matchingFiles.Count() > 0)
                {
                    latestFileDate = matchingFiles.FirstOrDefault().CreationTimeUtc;
                }
                long fileSizeMegaBytes = 0;

                if (matchingFiles.FirstOrDefault() != null)
                {
                    try
                    {
                        FileInfo fi = new FileInfo(matchingFiles.First().FullName);
                        // Integer division rounds down: 2,500,000 bytes counts as 2.
                        fileSizeMegaBytes = fi.Length / 1000000;
                    }
                    catch (Exception ex)
                    {
                        // A failure leaves the size at 0, so size then never blocks reusing the
                        // file.
                        Console.WriteLine($"Couldn't get file info: {ex}");
                    }
                }

                // The newest file is reused only if it was created within the last
                // _logFileDuration minutes and is under the size limit. With no limit set, the cap
                // is Int32.MaxValue, so only age decides. Example: duration 60, newest file
                // created 50 minutes ago at 3 MB, limit 5, gives reuse and an expiry 10 minutes
                // from now.
                var expireDate = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(_logFileDuration));
                var maxAllowedFileSize = _maxFileSize == 0 ? Int32.MaxValue : _maxFileSize;

                if (latestFileDate > expireDate && fileSizeMegaBytes < maxAllowedFileSize)
                {
                    // Checks again under the lock, so two threads that both passed the first null
                    // check open only one writer for the template.
                    lock (_fileLock)
                    {
                        if (_currentWriter == null)
                        {
                            _currentWriter = new StreamWriter(matchingFiles.First().FullName, true, Encoding, 4096);
                        }
                    }
                    //ensure nextExpiry date is valid

                    _nextExpiry = latestFileDate.AddMinutes(_logFileDuration);
                }
                else
                {
                    // Builds directory, separator, template name, a hyphen, local time as
                    // yyyyMMdd-HHmmss and then the extension, so a template logs/app.log yields
                    // logs/app-<timestamp>.log, which the search pattern above matches. Append
                    // mode means a file of the same name from the same second is extended.
                    var file = string.Format("{0}{4}{1}-{2}{3}", Path.GetDirectoryName(_filePathTemplate),
                        Path.GetFileNameWithoutExtension(_filePathTemplate), DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                        Path.GetExtension(_filePathTemplate), Path.DirectorySeparatorChar);
                    ;

                    lock (_fileLock)
                    {
                        if (_currentWriter == null)
                        {
                            _currentWriter = new StreamWriter(file, true, Encoding, 4096);
                        }
                    }
                    // A new file expires one full duration from now.
                    _nextExpiry = DateTime.UtcNow.AddMinutes(_logFileDuration);
                }

                // The count is taken after the writer opened, so a newly created file is included.
                // Example: _logFileCount 24 and 26 matching files give delCount 2; zero or a
                // negative result deletes nothing by count.
                var count = matchingFiles.Count();
                var delCount = count - _logFileCount;


                // Reversing the newest-first order puts the oldest files first, so deleting by
                // index removes the oldest.
                var reordered =
                    matchingFiles.Reverse()
                                 .ToList();

                // Count-based pruning runs only when no size limit is set.
                if (!_isMaxFileSizeDefined)
                {
                    for (var i = 0; i < delCount; i++)
                    {
                        try
                        {
                            reordered[i].Delete();
                        }
                        catch
                        {
                            // Deletion failures are written to the console and do not stop Ensure.
                            Console.WriteLine($"Failed to purge expired log file: {reordered[i].FullName}");
                        }
                    }
                }

                // Deletes every matching file whose creation time is older than _maxFileDuration
                // hours, whatever the count; with the default of 24, anything created more than a
                // day ago is removed.
                for (var i = 0; i < matchingFiles.Count(); i++)
                {
                    if (reordered[i].CreationTimeUtc.AddHours(_maxFileDuration) < DateTime.UtcNow)
                    {
                        try
                        {
                            reordered[i].Delete();
                        }
                        catch
                        {
                            Console.WriteLine($"Failed to purge expired log file: {reordered[i].FullName}");
                        }
                    }
                }

            }

            return true;
        }

        /// <summary>
        /// Closes and clears the shared writer when _nextExpiry has passed or, with a size limit
        /// set, when the underlying stream has reached _maxFileSize megabytes; the next Ensure then
        /// opens a new file. Example: limit 5 and a stream of 5,000,000 bytes give 5 &gt;= 5, so it
        /// rolls. The StreamWriter cast holds because Ensure stores only StreamWriter instances.
        /// </summary>
        private void ValidateFileExpiration()
        {
            try
            {
                if (_currentWriter != null &&
                   (_nextExpiry < DateTime.UtcNow || (_isMaxFileSizeDefined && (((StreamWriter)_currentWriter).BaseStream.Length / 1000000 >= _maxFileSize))))
                {
                    _currentWriter.Flush();
                    _currentWriter.Close();
                    _currentWriter.Dispose();
                    _currentWriter = null;
                }
            }
            catch (Exception ex)
            {
                // Any error still drops the writer, so logging can resume on a fresh file at the
                // next Ensure.
                Console.WriteLine($"Couldn't validate file expiration: {ex}");
                try { _currentWriter?.Dispose(); } catch { }
                _currentWriter = null;
            }

        }

        /// <summary>
        /// Each read builds a new UTF-8 encoding with no byte order mark, whose fallbacks replace
        /// invalid characters instead of throwing; Ensure passes it to each StreamWriter it opens.
        /// </summary>
        public override System.Text.Encoding Encoding
        {
            get
            {
                Encoding _utf8WithFallback = (Encoding)(new UTF8Encoding(false).Clone());
                _utf8WithFallback.EncoderFallback = EncoderFallback.ReplacementFallback;
                _utf8WithFallback.DecoderFallback = DecoderFallback.ReplacementFallback;

                return _utf8WithFallback;
            }
        }

        /// <summary>
        /// FormatProvider and NewLine mirror the open writer; with none open they return null, and
        /// setting NewLine is ignored.
        /// </summary>
        public override IFormatProvider FormatProvider { get { return _currentWriter == null ? null : _currentWriter.FormatProvider; } }

        public override string NewLine { get { return _currentWriter == null ? null : _currentWriter.NewLine; } set { if (_currentWriter == null) return; _currentWriter.NewLine = value; } }

        /// <summary>
        /// Close, Dispose and Dispose(bool) all release the shared writer and clear its cache slot,
        /// which affects every instance with the same template; the next Ensure opens a file again.
        /// </summary>
        public override void Close()
        {
            if (_currentWriter == null) return;
            _currentWriter.Close();
            _currentWriter = null;
        }

        public void Dispose()
        {
            if (_currentWriter == null) return;
            _currentWriter.Dispose();
            _currentWriter = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (_currentWriter == null) return;
            _currentWriter.Dispose();
            _currentWriter = null;
        }

        public override void Flush()
        {
            if (_currentWriter == null) return;
            _currentWriter.Flush();
        }

        /// <summary>
        /// Async members return an already completed task when no file is open, so awaiting callers
        /// never receive null.
        /// </summary>
        [ComVisibleAttribute(false)]
        public override Task FlushAsync()
        {
            return _currentWriter == null ? _completedTask : _currentWriter.FlushAsync();
        }

        /// <summary>
        /// Every Write and WriteLine overload below follows one pattern: pass the data to the
        /// shared writer, or drop it when Ensure has not opened one.
        /// </summary>
        public override void Write(bool value)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(value);
        }

        public override void Write(char value)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(value);
        }

        public override void Write(char[] buffer)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(buffer);
        }

        public override void Write(decimal value)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(value);
        }

        public override void Write(double value)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(value);
        }

        public override void Write(float value)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(value);
        }

        public override void Write(int value)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(value);
        }

        public override void Write(long value)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(value);
        }

        public override void Write(object value)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(value);
        }

        public override void Write(string value)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(value);
        }

        [CLSCompliantAttribute(false)]
        public override void Write(uint value)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(value);
        }

        [CLSCompliantAttribute(false)]
        public override void Write(ulong value)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(value);
        }

        public override void Write(string format, object arg0)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(format, arg0);
        }

        public override void Write(string format, params object[] arg)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(format, arg);
        }

        public override void Write(char[] buffer, int index, int count)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(buffer, index, count);
        }

        public override void Write(string format, object arg0, object arg1)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(format, arg0, arg1);
        }

        public override void Write(string format, object arg0, object arg1, object arg2)
        {
            if (_currentWriter == null) return;
            _currentWriter.Write(format, arg0, arg1, arg2);
        }

        [ComVisibleAttribute(false)]
        public override Task WriteAsync(char value)
        {
            return _currentWriter == null ? _completedTask : _currentWriter.WriteAsync(value);
        }

        /// <summary>
        /// Declared without override, so this overload, like WriteLineAsync(char[]), runs only when
        /// called through a RollingTextWriter-typed reference.
        /// </summary>
        [ComVisibleAttribute(false)]
        public Task WriteAsync(char[] buffer)
        {
            return _currentWriter == null ? _completedTask : _currentWriter.WriteAsync(buffer);
        }

        [ComVisibleAttribute(false)]
        public override Task WriteAsync(string value)
        {
            return _currentWriter == null ? _completedTask : _currentWriter.WriteAsync(value);
        }

        [ComVisibleAttribute(false)]
        public override Task WriteAsync(char[] buffer, int index, int count)
        {
            return _currentWriter == null ? _completedTask : _currentWriter.WriteAsync(buffer, index, count);
        }

        public override void WriteLine()
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine();
        }

        public override void WriteLine(bool value)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(value);
        }

        public override void WriteLine(char value)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(value);
        }

        public override void WriteLine(char[] buffer)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(buffer);
        }

        public override void WriteLine(decimal value)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(value);
        }

        public override void WriteLine(double value)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(value);
        }

        public override void WriteLine(float value)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(value);
        }

        public override void WriteLine(int value)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(value);
        }

        public override void WriteLine(long value)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(value);
        }

        public override void WriteLine(object value)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(value);
        }

        public override void WriteLine(string value)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(value);
        }

        [CLSCompliantAttribute(false)]
        public override void WriteLine(uint value)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(value);
        }

        [CLSCompliantAttribute(false)]
        public override void WriteLine(ulong value)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(value);
        }

        public override void WriteLine(string format, object arg0)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(format, arg0);
        }

        public override void WriteLine(string format, params object[] arg)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(format, arg);
        }

        public override void WriteLine(char[] buffer, int index, int count)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(buffer, index, count);
        }

        public override void WriteLine(string format, object arg0, object arg1)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(format, arg0, arg1);
        }

        public override void WriteLine(string format, object arg0, object arg1, object arg2)
        {
            if (_currentWriter == null) return;
            _currentWriter.WriteLine(format, arg0, arg1, arg2);
        }

        [ComVisibleAttribute(false)]
        public override Task WriteLineAsync()
        {
            return _currentWriter == null ? _completedTask : _currentWriter.WriteLineAsync();
        }

        [ComVisibleAttribute(false)]
        public override Task WriteLineAsync(char value)
        {
            return _currentWriter == null ? _completedTask : _currentWriter.WriteLineAsync(value);
        }

        [ComVisibleAttribute(false)]
        public Task WriteLineAsync(char[] buffer)
        {
            return _currentWriter == null ? _completedTask : _currentWriter.WriteLineAsync(buffer);
        }

        [ComVisibleAttribute(false)]
        public override Task WriteLineAsync(string value)
        {
            return _currentWriter == null ? _completedTask : _currentWriter.WriteLineAsync(value);
        }

        [ComVisibleAttribute(false)]
        public override Task WriteLineAsync(char[] buffer, int index, int count)
        {
            return _currentWriter == null ? _completedTask : _currentWriter.WriteLineAsync(buffer, index, count);
        }
        /// <summary>
        /// Shared by all instances: a completed task for no-op async calls, the lock for cache
        /// updates, the template-keyed writer cache, and the lock around opening files.
        /// </summary>
        private static Task _completedTask = Task.FromResult(false);
        private static object _writerCacheUpdateLock = new object();
        private static Dictionary<string, TextWriter> _writerCache = new Dictionary<string, TextWriter>();
        private static object _fileLock = new object();
    }
}
