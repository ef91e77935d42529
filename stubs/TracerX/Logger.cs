// Stand-in for the TracerX logging library (not served by NuGet): a small working replacement that
// writes each enabled message as a text line to the binary-file path (Directory\Name.tx1) and to the console.
using System;
using System.Collections.Generic;
using System.IO;

namespace TracerX
{
    public enum TraceLevel { Undefined = 0, Off, Fatal, Error, Warn, Info, Debug, Verbose }

    public enum FullFilePolicy { Wrap, Roll, Close }

    public class Logger
    {
        static readonly Dictionary<string, Logger> loggers = new Dictionary<string, Logger>();

        public static readonly BinaryFile DefaultBinaryFile = new BinaryFile();
        public static readonly OutputFormat ConsoleLogging = new OutputFormat();
        public static readonly EventLogOutput EventLogging = new EventLogOutput();

        public string Name { get; private set; }
        public TraceLevel DebugTraceLevel { get; set; }
        public TraceLevel EventLogTraceLevel { get; set; }
        public TraceLevel TextFileTraceLevel { get; set; }
        public TraceLevel ConsoleTraceLevel { get; set; }
        public TraceLevel BinaryFileTraceLevel { get; set; }
        public BinaryFile BinaryFile { get { return DefaultBinaryFile; } }

        public static Logger GetLogger(string name)
        {
            lock (loggers)
            {
                Logger log;
                if (!loggers.TryGetValue(name, out log))
                    loggers[name] = log = new Logger { Name = name };
                return log;
            }
        }

        TraceLevel Max
        {
            get
            {
                var m = BinaryFileTraceLevel;
                foreach (var l in new[] { DebugTraceLevel, ConsoleTraceLevel, TextFileTraceLevel, EventLogTraceLevel })
                    if (l > m) m = l;
                return m;
            }
        }

        public bool IsVerboseEnabled { get { return Max >= TraceLevel.Verbose; } }
        public bool IsDebugEnabled { get { return Max >= TraceLevel.Debug; } }
        public bool IsInfoEnabled { get { return Max >= TraceLevel.Info; } }
        public bool IsWarnEnabled { get { return Max >= TraceLevel.Warn; } }
        public bool IsErrorEnabled { get { return Max >= TraceLevel.Error; } }
        public bool IsFatalEnabled { get { return Max >= TraceLevel.Fatal; } }

        public void Verbose(object message) { Write(TraceLevel.Verbose, message, null); }
        public void Debug(object message, Exception ex = null) { Write(TraceLevel.Debug, message, ex); }
        public void Info(object message, Exception ex = null) { Write(TraceLevel.Info, message, ex); }
        public void Warn(object message, Exception ex = null) { Write(TraceLevel.Warn, message, ex); }
        public void Error(object message, Exception ex = null) { Write(TraceLevel.Error, message, ex); }
        public void Fatal(object message, Exception ex = null) { Write(TraceLevel.Fatal, message, ex); }

        void Write(TraceLevel level, object message, Exception ex)
        {
            string line = string.Format("{0:u} {1} {2} {3}{4}", DateTime.UtcNow, level, Name, message, ex == null ? "" : Environment.NewLine + ex);
            if (BinaryFileTraceLevel >= level)
                DefaultBinaryFile.WriteLine(line);
            if (ConsoleTraceLevel >= level)
                Console.Error.WriteLine(ConsoleLogging.FormatString == "{msg}" ? Convert.ToString(message) : line);
        }

        public static class Xml
        {
            /// <summary>Reads no XML section here: the levels set in code stay.</summary>
            public static bool Configure() { return false; }
        }
    }

    public class OutputFormat
    {
        public string FormatString { get; set; }
    }

    public class EventLogOutput : OutputFormat
    {
        public System.Diagnostics.EventLog EventLog { get; set; }
    }

    /// <summary>The log file: opened on first write, rolled to Name_01.tx1 by CloseAndReopen.</summary>
    public class BinaryFile
    {
        readonly object sync = new object();
        StreamWriter writer;

        public string Directory { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public string Name { get; set; } = "TracerX";
        public uint MaxSizeMb { get; set; }
        public int Archives { get; set; }
        public FullFilePolicy FullFilePolicy { get; set; }
        public uint CircularStartSizeKb { get; set; }
        public uint CircularStartDelaySeconds { get; set; }
        public bool IsOpen { get { return writer != null; } }
        public string FullPath { get { return Path.Combine(Directory, Name + ".tx1"); } }

        public bool Open()
        {
            lock (sync)
            {
                if (writer == null)
                {
                    System.IO.Directory.CreateDirectory(Directory);
                    writer = new StreamWriter(new FileStream(FullPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                }
                return true;
            }
        }

        public void Close()
        {
            lock (sync)
            {
                if (writer != null) writer.Dispose();
                writer = null;
            }
        }

        public void CloseAndReopen()
        {
            lock (sync)
            {
                Close();
                string archive = Path.Combine(Directory, Name + "_01.tx1");
                if (File.Exists(FullPath))
                {
                    File.Delete(archive);
                    File.Move(FullPath, archive);
                }
                Open();
            }
        }

        internal void WriteLine(string line)
        {
            lock (sync)
            {
                Open();
                writer.WriteLine(line);
            }
        }
    }
}
