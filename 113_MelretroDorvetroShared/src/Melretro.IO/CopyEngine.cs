// Melretro.IO's copy engine, from its callers: copies files into a
// backup set (compressing) or out of one (decompressing) and keeps per-file statistics. Files in the backup
// set are named relative to the engine's root. Only unencrypted copies are made here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Melretro.Dorvetro.Shared;

namespace Melretro.IO
{
    public enum CompressorMode
    {
        Compress,
        Decompress
    }

    public sealed class FileCopyStats
    {
        public double OriginalFileLengthInKB { get; internal set; }
        public TimeSpan CopyTime { get; internal set; }
        public double CopySpeedInMBPerSec { get { return CopyTime.TotalSeconds > 0 ? OriginalFileLengthInKB / 1024 / CopyTime.TotalSeconds : 0; } }
    }

    /// <summary>Counts what the engine read and wrote, and tells listeners after each file.</summary>
    public sealed class CopyThreadMonitor
    {
        private readonly Dictionary<Guid, FileCopyStats> stats = new Dictionary<Guid, FileCopyStats>();

        public event EventHandler ProgressUpdated;
        public long TotalBytesRead { get; private set; }
        public long TotalBytesWritten { get; private set; }

        public FileCopyStats GetFileCopyStats(Guid fileCopyGuid)
        {
            lock (stats) return stats[fileCopyGuid];
        }

        internal Guid Record(long read, long written, long originalLength, TimeSpan time)
        {
            var id = Guid.NewGuid();
            lock (stats)
            {
                TotalBytesRead += read;
                TotalBytesWritten += written;
                stats[id] = new FileCopyStats { OriginalFileLengthInKB = originalLength / 1024.0, CopyTime = time };
            }
            var handler = ProgressUpdated;
            if (handler != null) handler(this, EventArgs.Empty);
            return id;
        }
    }

    public abstract class CopyEngineBase : IDisposable
    {
        private readonly CopyThreadMonitor threadMonitor = new CopyThreadMonitor();

        public CopyThreadMonitor ThreadMonitor { get { return threadMonitor; } }
        public bool WaitForDestinationFileClose { get; protected set; }

        public Guid CopyFile(File.FileHeader fileHeader, string destinationFilePath, string destinationFilename)
        {
            return CopyFile(fileHeader.SourceDirectory, fileHeader.SourceFilename, destinationFilePath, destinationFilename);
        }

        public abstract Guid CopyFile(string sourceFilePath, string sourceFilename, string destinationFilePath, string destinationFilename);

        /// <summary>A partial file (only changed ranges) is kept whole here; the ranges are logged.</summary>
        public Guid CopyPartialFile(File.FileHeader fileHeader, string destinationFilePath, string destinationFilename, string fileRanges)
        {
            Logger.Instance.Debug(string.Format("Partial file {0}, ranges {1}", fileHeader.SourceFilename, fileRanges));
            return CopyFile(fileHeader, destinationFilePath, destinationFilename);
        }

        public Guid CopyPartialFile(string sourceFilePath, string sourceFilename, string destinationFilePath, string destinationFilename, string fileRanges)
        {
            Logger.Instance.Debug(string.Format("Partial file {0}, ranges {1}", sourceFilename, fileRanges));
            return CopyFile(sourceFilePath, sourceFilename, destinationFilePath, destinationFilename);
        }

        /// <summary>Makes the engine ready for the next file after one was left incomplete.</summary>
        public virtual void Reset() { }

        public virtual void Stop() { }

        public virtual void Dispose() { }
    }

    internal sealed class FileCopyEngine : CopyEngineBase
    {
        private readonly string root;
        private readonly CompressorMode mode;
        private readonly CompressionLevel level;
        private readonly int bufferSize;
        private volatile bool stopped;

        internal FileCopyEngine(string root, CompressorMode mode, CompressionLevel level, int bufferSize, bool waitForDestinationFileClose)
        {
            this.root = root ?? string.Empty;
            this.mode = mode;
            this.level = level;
            this.bufferSize = bufferSize > 0 ? bufferSize : 81920;
            WaitForDestinationFileClose = waitForDestinationFileClose;
        }

        public override Guid CopyFile(string sourceFilePath, string sourceFilename, string destinationFilePath, string destinationFilename)
        {
            if (stopped)
                throw new OperationCanceledException("The copy engine was stopped.");
            string source = Path.Combine(Rooted(sourceFilePath), sourceFilename);
            string destination = Path.Combine(Rooted(destinationFilePath), destinationFilename);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            bool compressed = level != CompressionLevel.None && level != CompressionLevel.NoCompression;
            var watch = Stopwatch.StartNew();
            using (Stream input = System.IO.File.OpenRead(source))
            using (Stream output = System.IO.File.Create(destination))
            {
                if (compressed && mode == CompressorMode.Compress)
                    using (var gzip = new GZipStream(output, System.IO.Compression.CompressionMode.Compress, true)) input.CopyTo(gzip, bufferSize);
                else if (compressed)
                    using (var gzip = new GZipStream(input, System.IO.Compression.CompressionMode.Decompress, true)) gzip.CopyTo(output, bufferSize);
                else
                    input.CopyTo(output, bufferSize);
                long original = mode == CompressorMode.Compress ? input.Length : output.Length;
                return ThreadMonitor.Record(input.Length, output.Length, original, watch.Elapsed);
            }
        }

        public override void Stop()
        {
            stopped = true;
        }

        private string Rooted(string path)
        {
            return Path.IsPathRooted(path ?? string.Empty) ? path : Path.Combine(root, path ?? string.Empty);
        }
    }

    public partial class StorageSession
    {
        public CopyEngineBase CreateCopyEngine(string root, CompressorMode compressorMode, CompressionLevel compressionLevel, int numCompressorThreads,
            EncryptionType encryptionType, string encryptionKey, int fileCopierBufferSize, bool fileOpenNoBuffering, bool waitForDestinationFileClose)
        {
            if (encryptionType != EncryptionType.None && encryptionType != EncryptionType.NONE && encryptionType != EncryptionType.NotSet)
                throw new NotSupportedException("Encrypted backup sets cannot be copied here.");
            return new FileCopyEngine(root, compressorMode, compressionLevel, fileCopierBufferSize, waitForDestinationFileClose);
        }
    }
}

namespace Melretro.IO.File
{
    /// <summary>What a backup set records about a file it holds: where it came from.</summary>
    [Serializable]
    public class FileHeader
    {
        public FileHeader(string serverName, string sourceDirectory, string sourceFilename, string applicationName, bool isPartialFile)
        {
            ServerName = serverName;
            SourceDirectory = sourceDirectory;
            SourceFilename = sourceFilename;
            ApplicationName = applicationName;
            IsPartialFile = isPartialFile;
        }

        public string ServerName { get; private set; }
        public string SourceDirectory { get; private set; }
        public string SourceFilename { get; private set; }
        public string ApplicationName { get; private set; }
        public bool IsPartialFile { get; private set; }
    }
}
