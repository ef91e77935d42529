/*
 * Wraps a single TracerX logger behind one process-wide instance so the rest of the program logs
 * through one object. One of the two initialize methods must run first. Both get the named TracerX
 * logger and share InitializeCommon for file naming, rolling and event-log setup. They then set
 * output levels either from defaults plus app.config or from the caller's arguments. The severity
 * methods forward to TracerX only when that level is enabled, and attach exception details only
 * when Debug is also enabled. Archive rolls the binary file and records where the closed file
 * should be, which GetCompressedArchive later zips into memory.
 */
using System;
using TracerX;

namespace Melretro.Dorvetro.Shared
{
    /// <summary>
    /// Implements IDisposable so the shared TracerX binary file can be closed at shutdown; because
    /// there is a single instance, Dispose affects every caller.
    /// </summary>
    public sealed class Logger
        : IDisposable, Melretro.IO.ILogger
    {
        /// <summary>
        /// Shared by console and event-log output so each entry carries only the message text.
        /// </summary>
        private const string FormatString = "{msg}";
        /// <summary>
        /// Size at which TracerX rolls the binary file; 4095 MB stays just under 4 GB.
        /// </summary>
        private const int BinaryFileMaxSizeMb = 4095; //4gb
        /// <summary>
        /// How many rolled binary files TracerX is told to keep.
        /// </summary>
        private const int BinaryFileMaxNumArchives = 10;

        #region FIELDS

        /// <summary>
        /// Created once during type initialization; with the private constructor this is the only
        /// instance that can exist.
        /// </summary>
        private static readonly Logger instance = new Logger();

        private Logger()
        {
        }

        /// <summary>
        /// Null until Initialize or InitializeWithoutAppConfig runs, so every logging method throws
        /// NullReferenceException if called earlier.
        /// </summary>
        private TracerX.Logger log;
        /// <summary>
        /// Base name of the binary log, set in InitializeCommon; log file enumeration, pruning and
        /// archive paths are all built from it.
        /// </summary>
        private string binaryFileName = null;
        /// <summary>
        /// Set by Archive and read by GetCompressedArchive; it stays null until Archive has run,
        /// and opening the file stream then fails.
        /// </summary>
        private String lastArchivedBinaryFileFullPath;

        #endregion FIELDS

        #region PROPERTIES

        public static Logger Instance
        {
            get { return instance; }
        }

        public string BinaryFileName
        {
            get { return this.binaryFileName; }
        }

        #endregion PROPERTIES

        // Returned files will be sorted with highest log number first.
        private string[] EnumerateLogFiles(string suffixPattern)
        {
            // Stays null if the directory lookup throws, and DeleteAgedLogFiles treats null as
            // nothing to process.
            string[] logFiles = null;

            try
            {
                // Example: base name 'App - HOST' with suffix '_?*.tx1' gives 'App - HOST_?*.tx1',
                // which matches 'App - HOST_01.tx1' but not the current unnumbered 'App -
                // HOST.tx1'.
                string searchPattern = instance.binaryFileName + suffixPattern;
                logFiles = System.IO.Directory.GetFiles(
                    TracerX.Logger.DefaultBinaryFile.Directory, 
                    searchPattern,
                    System.IO.SearchOption.TopDirectoryOnly);

                // An ordinal case-insensitive sort followed by a reverse gives descending name
                // order, for example '_03', '_02', '_01' for zero-padded numbers.
                Array.Sort(logFiles, System.StringComparer.OrdinalIgnoreCase);
                Array.Reverse(logFiles);
            }
            catch (Exception ex)
            {
                // Includes the directory and the full exception text so the failure can be traced
                // from the debug output alone.
                string msg = String.Format("An exception occurred enumerating old log files in\n{0}\n\n{1}",
                    TracerX.Logger.DefaultBinaryFile.Directory, ex);
                // Writes straight to TracerX rather than through this class's Debug wrapper, so it
                // still relies on log having been set.
                log.Debug(msg);
            }

            return logFiles;
        }

        #region LOG Methods

        /// <summary>
        /// Called to set up log TraceLevels, etc. using settings in app.config.
        /// </summary>
        /// <param name="applicationName"></param>
        public void Initialize(string applicationName)
        {
            // Point at the default logger.
            this.log = TracerX.Logger.GetLogger(applicationName);

            // Runs before the levels and directory are set, because it sets the file name and
            // rolling policy the binary file uses.
            this.InitializeCommon(applicationName);

            #region Check and fix the log levels

            // Set default levels before reading levels from file.
            log.DebugTraceLevel = TraceLevel.Off;
            // By default the event log records Info and above and every other output is off;
            // app.config can then turn outputs on.
            log.EventLogTraceLevel = TraceLevel.Info;
            log.TextFileTraceLevel = TraceLevel.Off;
            log.ConsoleTraceLevel = TraceLevel.Off;
            log.BinaryFileTraceLevel = TraceLevel.Off;

            // This is optional. The default dir is wherever the EXE is.
            TracerX.Logger.DefaultBinaryFile.Directory =
                System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "Logs");

            // Read config settings from app.config file. Must be called AFTER setting levels.
            TracerX.Logger.Xml.Configure();

            #endregion Check and fix the log levels
        }

        /// <summary>
        /// Called to set up log TraceLevels, etc. without using app.config.
        /// </summary>
        /// <param name="applicationName">Name of executable generating the logs</param>
        /// <param name="logPath">Path where to store log files(without log filename)</param>
        /// <param name="logDebug">Enable Debug Logging</param>
        public void InitializeWithoutAppConfig(string applicationName, string logPath, bool logDebug)
        {
            // Point at the default logger.
            this.log = TracerX.Logger.GetLogger(applicationName);

            // Shares naming, rolling and event-log setup with Initialize; nothing here reads
            // app.config, so only the levels set below apply.
            this.InitializeCommon(applicationName);

            #region Set the log levels
            // Debug turns on both debugger output and the binary file at Debug level; otherwise
            // both are off and only the event log records anything.
            if (logDebug == true)
            {
                log.DebugTraceLevel = TraceLevel.Debug;
                log.BinaryFileTraceLevel = TraceLevel.Debug;
            }
            else
            {
                log.DebugTraceLevel = TraceLevel.Off;
                log.BinaryFileTraceLevel = TraceLevel.Off;
                
            }

            // Set the same way in both branches: the event log gets Info and above, and the
            // console stays off until LogToConsole is called.
            log.EventLogTraceLevel = TraceLevel.Info;
            log.ConsoleTraceLevel = TraceLevel.Off;
            #endregion Set the log levels

            // This is optional. The default dir is wherever the EXE is.
            if (!String.IsNullOrEmpty(logPath)) 
            {
                // Example: logPath 'D:\Data' gives 'D:\Data\Logs'; the log file name itself comes
                // from InitializeCommon.
                TracerX.Logger.DefaultBinaryFile.Directory = System.IO.Path.Combine(logPath, "Logs");
            }
            else
            {
                // A null or empty logPath falls back to the process's current working directory,
                // not the executable's folder that Initialize uses.
                TracerX.Logger.DefaultBinaryFile.Directory =
                System.IO.Path.Combine(
                System.IO.Directory.GetCurrentDirectory(), "Logs");
            }
        }

        /// <summary>
        /// The settings here are static TracerX state, so they are process-wide and the last
        /// initialize call wins.
        /// </summary>
        private void InitializeCommon(String applicationName)
        {
            #region Check and fix the log settings

            //back up log files are named this:
            this.binaryFileName = string.Format("{0} - {1}", applicationName, System.Environment.MachineName);

            // Example: application 'App' on machine 'HOST' yields 'App - HOST'; DeleteAgedLogFiles
            // strips this prefix plus one character to read the log number.
            TracerX.Logger.DefaultBinaryFile.Name = this.binaryFileName;

            //The number of MB at which TracerX starts to close the current file, rename it, and start a new one.
            TracerX.Logger.DefaultBinaryFile.MaxSizeMb = BinaryFileMaxSizeMb;

            //The number of backup files to keep; 0 means unlimited.
            TracerX.Logger.DefaultBinaryFile.Archives = BinaryFileMaxNumArchives;

            // Roll closes the full file and starts a new one instead of wrapping within a circular
            // region, which is why the circular settings below are zeroed.
            TracerX.Logger.DefaultBinaryFile.FullFilePolicy = FullFilePolicy.Roll;
            TracerX.Logger.DefaultBinaryFile.CircularStartSizeKb = 0;   // CircularStartSizeKb has no effect in this policy
            TracerX.Logger.DefaultBinaryFile.CircularStartDelaySeconds = 0;

            // Configures the ConsoleLogging interface to use a certain log message format.
            TracerX.Logger.ConsoleLogging.FormatString = FormatString;

            // Configures the EventLogging interface. Uses the "Application" log on the local machine with the application name as source.
            TracerX.Logger.EventLogging.EventLog
                = new System.Diagnostics.EventLog("Application", ".", applicationName);

            // The format string "{msg}" tells it to output the event message only, not any other log stuff.
            TracerX.Logger.EventLogging.FormatString = FormatString;

            #endregion Check and fix the log settings
        }

        /// <summary>
        /// Called (probably for Debug Builds) by the calling codebase to manually allow console logging.
        /// </summary>
        public void LogToConsole()
        {
            // Only Error and Fatal messages reach the console; an initialize method must have run
            // first.
            log.ConsoleTraceLevel = TraceLevel.Error;
        }

        /// <summary>
        /// Called (probably for Debug Builds) by the calling codebase to manually allow debug logging.
        /// </summary>
        public void LogToDebugFile()
        {
            // Compares first so the binary file level is only ever raised, never lowered.
            if (log.BinaryFileTraceLevel < TraceLevel.Debug)
            {
                log.BinaryFileTraceLevel = TraceLevel.Debug;
            }

            // Guarded by IsOpen so repeated calls do not reopen a file that is already open.
            if (!TracerX.Logger.DefaultBinaryFile.IsOpen)
            {
                TracerX.Logger.DefaultBinaryFile.Open();
            }            
        } 
       
        #region Debug, Info, Error, Warn, Fatal

        /// <summary>
        /// Write to log file enables on debug level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="message"></param>
        public void Debug(String message)
        {
            // Checks the level before calling TracerX so a disabled level costs only this test.
            if (this.log.IsDebugEnabled)
            {
                this.log.Debug(message);
            }
        }


        /// <summary>
        /// Write to log file enables on debug level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="exception"></param>
        public void Debug(System.Exception exception)
        {
            //LOGGED on DEBUG

            if (exception == null)
            {
                // The null check comes before the level check, so a null exception throws
                // PBException even when Debug output is off.
                throw new PBException(SharedResources.Exception_NullObject);
            }
            if (this.log.IsDebugEnabled)
            {
                // Delegates to the two-argument overload, using the exception's own message as the
                // text.
                Debug(exception.Message, exception);
            }
        }

        /// <summary>
        /// Write to log file enables on debug level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="message"></param>
        public void Debug(String message, System.Exception exception)
        {
            //LOGGED on DEBUG

            if (this.log.IsDebugEnabled)
            {
                this.log.Debug(message, exception);
            }
        }

        /// <summary>
        /// Check if the debug level has been set 
        /// </summary>
        /// <returns></returns>
        public bool IsDebugEnabled()
        {
            // Lets callers skip building costly debug text that would be discarded anyway.
            return this.log.IsDebugEnabled;
        }

        /// <summary>
        /// Check if the verbose level has been set
        /// </summary>
        public bool IsLogTraceLevelVerbose()
        {
            return this.log.IsVerboseEnabled;
        }

        /// <summary>
        /// Write to log file enables on verbose level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="strMessage"></param>
        public void Verbose(String strMessage)
        {
            // Verbose has its own level check and no exception overloads.
            if (this.log.IsVerboseEnabled)
            {
                this.log.Verbose(strMessage);
            }
        }

        /// <summary>
        /// Write to log file enables on info level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="message"></param>
        public void Info(String message)
        {
            //LOGGED on DEBUG and INFO

            if (this.log.IsInfoEnabled)
            {
                this.log.Info(message);
            }
        }

        /// <summary>
        /// Write to log file enables on info level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="exception"></param>
        public void Info(System.Exception exception)
        {
            // As with Debug, a null exception throws before the Info level is checked.
            if (exception == null)
            {
                throw new PBException(SharedResources.Exception_NullObject);
            }

            if (this.log.IsInfoEnabled)
            {
                Info(exception.Message, exception);
            }
        }

        /// <summary>
        /// Write to log file enables on info level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public void Info(String message, System.Exception exception)
        {
            if (this.log.IsInfoEnabled)
            {
                // Exception details are attached only when Debug is also enabled; at plain Info
                // level just the message text is written.
                if(this.log.IsDebugEnabled)
                {
                    this.log.Info(message, exception);
                }
                else
                {
                    this.log.Info(message);
                }
            }
        }

        /// <summary>
        /// Write to log file enables on warning level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="message"></param>
        public void Warn(String message)
        {
            //LOGGED on DEBUG, INFO and WARN
            if (this.log.IsWarnEnabled)
            {
                this.log.Warn(message);
            }
        }

        /// <summary>
        /// Write to log file enables on warn level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="exception"></param>
        public void Warn(System.Exception exception)
        {
            // A null exception throws PBException whether or not Warn is enabled.
            if (exception == null)
            {
                throw new PBException(SharedResources.Exception_NullObject);
            }

            if (this.log.IsWarnEnabled)
            {
                Warn(exception.Message, exception);
            }
        }

        /// <summary>
        /// Write to log file enables on warn level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public void Warn(String message, System.Exception exception)
        {
            if (this.log.IsWarnEnabled)
            {
                // Same rule as Info: the stack trace goes out only with Debug on.
                if(this.log.IsDebugEnabled)
                {
                    this.log.Warn(message, exception);
                }
                else
                {
                    this.log.Warn(message);
                }
            }
        }

        /// <summary>
        /// Write error to log file.
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="message"></param>
        public void Error(String message)
        {
            //LOGGED on DEBUG, INFO, WARN and ERROR
            if (this.log.IsErrorEnabled)
            {
                this.log.Error(message);
            }
        }

        /// <summary>
        /// Write error to log file if exception is not null
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="exception"></param>
        public void Error(System.Exception exception)
        {
            // A null exception throws PBException whether or not Error is enabled.
            if (exception == null)
            {
                throw new PBException(SharedResources.Exception_NullObject);
            }

            if (this.log.IsErrorEnabled)
            {
                Error(exception.Message, exception);
            }
        }

        /// <summary>
        /// Write error to log file.
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public void Error(String message, System.Exception exception)
        {
            if (this.log.IsErrorEnabled)
            {
                // Same rule as Info: the exception is passed on only when Debug is on; otherwise
                // only the message is written.
                if(this.log.IsDebugEnabled)
                {
                    this.log.Error(message, exception);
                }
                else
                {
                    this.log.Error(message);
                }
            }
        }

        /// <summary>
        /// Write to log file enables on fatal level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="message"></param>
        public void Fatal(String message)
        {
            //LOGGED on DEBUG, INFO, WARN, ERROR and FATAL
            if (this.log.IsFatalEnabled)
            {
                this.log.Fatal(message);
            }
        }

        /// <summary>
        /// Write to log file enables on fatal level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="exception"></param>
        public void Fatal(System.Exception exception)
        {
            // A null exception throws PBException whether or not Fatal is enabled.
            if (exception == null)
            {
                throw new PBException(SharedResources.Exception_NullObject);
            }

            if (this.log.IsFatalEnabled)
            {
                Fatal(exception.Message, exception);
            }
        }

        /// <summary>
        /// Write to log file enables on fatal level. 
        /// This function should NOT be called multiple times from the same [CATCH] block.
        /// Use re-throw instead!
        /// </summary>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public void Fatal(String message, System.Exception exception)
        {
            if (this.log.IsFatalEnabled)
            {
                // Same rule as Info: the exception is attached only at Debug.
                if(this.log.IsDebugEnabled)
                {
                    this.log.Fatal(message, exception);
                }
                else
                {
                    this.log.Fatal(message);
                }
            }
        }


        /// <summary>
        /// Delete aged log files. leave only x number of them. 
        /// Files that don't fit the numbered naming convention are left alone.
        /// </summary>
        /// <param name="numOfLogsToArchive"></param>
        public void DeleteAgedLogFiles(int numOfLogsToArchive)
        {
            // Matches the base name, an underscore, at least one more character and the .tx1
            // extension.
            string suffixPattern = "_?*.tx1";

            // Array will be sorted with highest log number first.
            string[] logFiles = EnumerateLogFiles(suffixPattern);

            // A null list means enumeration failed. A zero or negative count would satisfy the
            // delete test for every numbered file, so that case is skipped entirely.
            if (logFiles != null && numOfLogsToArchive > 0) // Nothing can be deleted if !> 0.
            {
                foreach (string fullFileName in logFiles)
                {
                    string fileName = System.IO.Path.GetFileNameWithoutExtension(fullFileName);
                    // Example: removes 'App - HOST_' from 'App - HOST_03', leaving '03'.
                    string barename = fileName.Substring((instance.binaryFileName.Length + 1)); // +1 for the underscore.
                    
                    // Only one- or two-character suffixes are considered, so files with longer
                    // suffixes are never deleted.
                    if (barename.Length == 1 || barename.Length == 2)
                    {
                        int logNum;
                        // TryParse rejects non-numeric suffixes without throwing, and such files
                        // are left alone.
                        if (Int32.TryParse(barename, out logNum))
                        {
                            // Worked example with numOfLogsToArchive 3: '01' and '02' are kept,
                            // while '03' through '10' are deleted; a suffix of 0 is never deleted.
                            if (logNum > 0 && logNum >= numOfLogsToArchive)
                            {
                                try
                                {
                                    // Each delete is wrapped on its own, so one locked file does
                                    // not stop the rest from being removed.
                                    System.IO.File.Delete(fullFileName);
                                }
                                catch (Exception ex)
                                {
                                    // This is not a fatal error. Don't throw here. We're about to cut off logging. 
                                    string msg = String.Format("An exception occurred while deleting the old log file\n{0}\n\n{1}",
                                        fullFileName, ex);

                                    // Logged through the wrapper, so the failure appears only when
                                    // Debug is enabled.
                                    this.Debug(msg);
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Flush, close file and archive current log
        /// </summary>
        public void Archive()
        {
            // Example: directory 'C:\App\Logs' and base name 'App - HOST' give 'C:\App\Logs\App -
            // HOST_01.tx1', the path GetCompressedArchive will open.
            lastArchivedBinaryFileFullPath = String.Format("{0}{1}{2}{3}{4}",
                TracerX.Logger.DefaultBinaryFile.Directory, System.IO.Path.DirectorySeparatorChar,
                this.BinaryFileName,  "_01", ".tx1");

            // Written before rolling, so the message lands in the file being archived.
            log.Debug(String.Format("Rolling log to archive {0}...", lastArchivedBinaryFileFullPath));

            // Closes the current binary file and opens a fresh one; the path recorded above is
            // expected to name the file just closed.
            log.BinaryFile.CloseAndReopen();
        }

        /// <summary>
        /// Returns a Compresses BinaryFile that was last closed by subsequent logging
        /// </summary>
        /// <returns>File as a compressed MemoryStream</returns>
        public System.IO.MemoryStream GetCompressedArchive()
        {
            // Copy buffer only: the file is read in 1 MB chunks and is not limited to 1 MB in
            // total.
            byte[] b = new byte[(1024 * 1024)]; // 1MB threshold
            System.IO.MemoryStream compressedStream = new System.IO.MemoryStream();

            // FileShare.None opens the file exclusively, so this throws if another handle has it
            // open; it also throws if Archive has not set the path.
            using (System.IO.FileStream logFileStream = new System.IO.FileStream(
            this.lastArchivedBinaryFileFullPath, System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.None))
            {
                // The true argument leaves compressedStream open after the zip stream is disposed,
                // and disposing the zip stream finishes the archive before the rewind below.
                using (Ionic.Zip.ZipOutputStream zipOutputStream = new Ionic.Zip.ZipOutputStream(compressedStream, true))
                {
                    // The entry is named from the base name plus .tx1, without the archive number.
                    zipOutputStream.PutNextEntry(string.Format("{0}{1}", this.BinaryFileName, ".tx1"));

                    int n;
                    // Read returns 0 only at end of file, so each partial read is copied with its
                    // actual count n.
                    while ((n = logFileStream.Read(b, 0, b.Length)) != 0)
                    {
                        //Write to Zip Stream
                        zipOutputStream.Write(b, 0, n);
                    }
                }
            }

            // Reset the Zip Stream for subsequent readers
            compressedStream.Seek(0, System.IO.SeekOrigin.Begin);

            // The caller owns the returned stream, which is positioned at 0, and must dispose it.
            return compressedStream;
        }

        /// <summary>
        /// Helper function. Enumerates a Source Stream and writes  into a Destination Stream . 
        /// Intentended to be called after GetCompressedArchive. Must be externally 
        /// closed. No Flushing and No FileStream intantiation. 
        /// </summary>
        /// <param name="sourceStream">Binary Archive Stream source</param>
        /// <param name="destinationStream">Compressed Destination Stream</param>
        public static void WriteIntoArchiveStream(System.IO.Stream sourceStream, System.IO.Stream destinationStream)
        {
            // Copies from the source's current position; after GetCompressedArchive that position
            // is the start.
            byte[] b = new byte[(1024 * 64)]; // 64KB threshold

            int n;
            // Neither stream is flushed, rewound or closed here; the caller does all of that.
            while ((n = sourceStream.Read(b, 0, b.Length)) != 0)
            {
                //Write to Zip Stream
                destinationStream.Write(b, 0, n);
            }
        }

        #endregion Debug, Info, Error, Warn, Fatal

        #endregion Log methods

        #region IDISPOSABLE PART

        /// <summary>
        /// Guards against closing the binary file twice when Dispose or Close is called more than
        /// once.
        /// </summary>
        bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            // Once Dispose has run, the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Only an explicit Dispose closes the file; the finalizer path skips this block.
                if (disposing)
                {
                    #region SYSTEM RESOURCES

                    // DefaultBinaryFile is static TracerX state, so closing it stops binary
                    // logging for the whole process.
                    if (TracerX.Logger.DefaultBinaryFile.IsOpen)
                    {
                        TracerX.Logger.DefaultBinaryFile.Close();
                    }

                    #endregion SYSTEM RESOURCES
                }

                this.disposed = true;
            }
        }

        ~Logger()
        {
            // Passes false, so only the disposed flag is set and TracerX objects are not touched
            // during finalization.
            Dispose(false);
        }

        public void Close()
        {
            // Same as Dispose, for callers that expect a Close method.
            Dispose();
        }

        #endregion IDISPOSABLE
    }
}
