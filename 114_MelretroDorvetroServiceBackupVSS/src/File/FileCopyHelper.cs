/*
 * Copies whole or partial files for a backup component through a copy engine, then logs the copy's
 * throughput. Each public overload either takes a VssFileHeader, whose SourceDirectory and
 * SourceFilename supply the source location, or plain source paths with a null header. Both kinds
 * funnel into one private method per copy kind, which picks the engine call according to whether a
 * header is present. On an encryption-key or IO failure the engine is reset before the exception
 * propagates. On success, the id the engine returns is used to fetch the copy's statistics from
 * the engine's thread monitor.
 */
using System;
using System.IO;

namespace Melretro.Dorvetro.Service.Backup.VSS.File
{
    internal static class FileCopyHelper
    {
        /// <summary>
        /// The header supplies the source location and is also passed to the engine's header-based
        /// CopyFile overload.
        /// </summary>
        internal static void CopyFileForComponent(IO.CopyEngineBase copyEngine, VssFileHeader vssFileHeader, string destinationFilePath, string destinationFilename)
        {
            CopyFileForComponent(copyEngine, vssFileHeader, vssFileHeader.SourceDirectory, vssFileHeader.SourceFilename, destinationFilePath, destinationFilename);
        }

        internal static void CopyFileForComponent(IO.CopyEngineBase copyEngine, string sourceFilePath, string sourceFilename, string destinationFilePath, string destinationFilename)
        {
            // A null header makes the private overload call the engine's path-based CopyFile.
            CopyFileForComponent(copyEngine, null, sourceFilePath, sourceFilename, destinationFilePath, destinationFilename);
        }

        private static void CopyFileForComponent(IO.CopyEngineBase copyEngine, VssFileHeader vssFileHeader, string sourceFilePath, string sourceFilename, string destinationFilePath, string destinationFilename)
        { 
            Shared.Logger.Instance.Verbose(String.Format("Copying file {0} from {1} to destination {2}", sourceFilename, sourceFilePath, destinationFilePath));
            Guid fileCopyGuid; 
            
            try
            {
                if (vssFileHeader != null)
                {
                    fileCopyGuid = copyEngine.CopyFile(vssFileHeader, destinationFilePath, destinationFilename);
                }
                else
                {
                    fileCopyGuid = copyEngine.CopyFile(sourceFilePath, sourceFilename, destinationFilePath, destinationFilename);
                }
            }
            catch (IO.EncryptionKeyException)
            {
                // The engine is reset before rethrowing; a bare throw keeps the original stack
                // trace. Exception types other than these two pass through without resetting the
                // engine.
                copyEngine.Reset();
                throw;
            }
            catch (IOException e)
            {
                copyEngine.Reset();
                // throw e rethrows the same exception object, but its stack trace now starts at
                // this line.
                throw e;
            }

            // Reached only when the copy returned without throwing, so fileCopyGuid is always
            // assigned here.
            ProcessFileCopyStats(copyEngine, fileCopyGuid, sourceFilename);
        }

        /// <summary>
        /// Same flow as the whole-file copy, with fileRanges handed through to the engine unparsed.
        /// </summary>
        internal static void CopyPartialFileForComponent(IO.CopyEngineBase copyEngine, VssFileHeader vssFileHeader, string destinationFilePath, string destinationFilename, string fileRanges)
        {
            CopyPartialFileForComponent(copyEngine, vssFileHeader, vssFileHeader.SourceDirectory, vssFileHeader.SourceFilename, destinationFilePath, destinationFilename, fileRanges);
        }

        internal static void CopyPartialFileForComponent(IO.CopyEngineBase copyEngine, string sourceFilePath, string sourceFilename, string destinationFilePath, string destinationFilename, string fileRanges)
        {
            CopyPartialFileForComponent(copyEngine, null, sourceFilePath, sourceFilename, destinationFilePath, destinationFilename, fileRanges);
        }

        private static void CopyPartialFileForComponent(IO.CopyEngineBase copyEngine, VssFileHeader vssFileHeader, string sourceFilePath, string sourceFilename, string destinationFilePath, string destinationFilename, string fileRanges)
        {
            // The ranges are logged on their own line after the destination path.
            Shared.Logger.Instance.Debug(String.Format("Copying partial file {0} to destination {1} {2} {3}", sourceFilename, destinationFilePath, Environment.NewLine, fileRanges));
            Guid fileCopyGuid;
            
            try
            {
                if (vssFileHeader != null)
                {
                    fileCopyGuid = copyEngine.CopyPartialFile(vssFileHeader, destinationFilePath, destinationFilename, fileRanges);
                }
                else
                {
                    fileCopyGuid = copyEngine.CopyPartialFile(sourceFilePath, sourceFilename, destinationFilePath, destinationFilename, fileRanges);
                }
            }
            catch (IO.EncryptionKeyException)
            {
                // As with whole-file copies, the engine is reset before the failure leaves this
                // method.
                copyEngine.Reset();
                throw;
            }
            catch (IOException e)
            {
                copyEngine.Reset();
                throw e;
            }

            ProcessFileCopyStats(copyEngine, fileCopyGuid, sourceFilename); //Shared with partial
        }

        /// <summary>
        /// Looks up the statistics recorded for this copy id and logs length, time and speed, each
        /// with three decimals.
        /// </summary>
        private static void ProcessFileCopyStats(IO.CopyEngineBase copyEngine, Guid fileCopyGuid, string sourceFilename)
        {
            var stats = copyEngine.ThreadMonitor.GetFileCopyStats(fileCopyGuid);
            Shared.Logger.Instance.Debug(String.Format("Copied file {0} with length {1:0.000} KB in {2:0.000} seconds ({3:0.000} MB/s)", sourceFilename, stats.OriginalFileLengthInKB, stats.CopyTime.TotalSeconds, stats.CopySpeedInMBPerSec));
        }
    }
}
