/*
 * Provides a trace listener that sends its output to a RollingTextWriter, so System.Diagnostics
 * traces land in rolling log files configured through listener attributes. The writer is built
 * lazily because the attributes are only filled in after construction; first use reads them, opens
 * the file through Ensure and writes a header. Every Write, WriteLine and Flush goes through
 * EnsureWriter, which calls Ensure each time and so lets the file roll on schedule. Relative file
 * names are resolved against the directory of the configuration file.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Permissions;
using System.Text;

namespace Brabefen.Cloud.Core.Server.Instrumentation
{
    [HostProtection(SecurityAction.LinkDemand, Synchronization = true)]
    public class TextWriterTraceListenerBase : TraceListener
    {
        string fileName;
        /// <summary>
        /// Names of the custom listener attributes; GetSupportedAttributes declares them so the
        /// configuration system accepts them.
        /// </summary>
        internal class AttributeNames
        {
            public const string LogFileCount = "logFileCount";
            public const string LogFileDuration = "logFileDuration";
            public const string MaxFileSize = "maxFileSize";
            public const string MaxFileDuration = "maxFileDuration";

        }

        Lazy<TextWriter> writer;

        public TextWriterTraceListenerBase(String fileName)
        {
            this.fileName = MungeFileName(fileName);
            CreateWriter();
        }

        public TextWriterTraceListenerBase(String fileName, String name)
            : base(name)
        {
            this.fileName = MungeFileName(fileName);
            CreateWriter();
        }

        void CreateWriter()
        {
            // Runs on the first access to Value. TryParse leaves 0 for a missing or non-numeric
            // attribute, and RollingTextWriter treats 0 as its default.
            writer = new Lazy<TextWriter>(() =>
            {
                int.TryParse(this.Attributes["logFileCount"], out var logFileCount);
                int.TryParse(this.Attributes["logFileDuration"], out var logFileDuration);
                int.TryParse(this.Attributes["maxFileSize"], out var maxFileSize);
                int.TryParse(this.Attributes["maxFileDuration"], out var maxFileDuration);

                var filewriter = new RollingTextWriter(this.fileName, logFileCount, logFileDuration, maxFileSize, maxFileDuration);

                // If the directory does not exist, Ensure opens nothing and the header lines below
                // are dropped.
                filewriter.Ensure();

                filewriter.WriteLine($"Logging Started for \nProcess: {Process.GetCurrentProcess().MainModule.FileName} \n(version: {Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion}) \nat {DateTime.UtcNow}\n");
                filewriter.WriteLine("Date Time\t\tEventId\tProcessId\tThreadId EventSource\tLevel\t\tMessage");

                return filewriter;
            });
        }
        /// <summary>
        /// Custom names come first, followed by any the base class declares.
        /// </summary>
        protected override string[] GetSupportedAttributes()
        {
            List<string> attributes = new List<string>
            {
                AttributeNames.LogFileCount,
                AttributeNames.LogFileDuration,
                AttributeNames.MaxFileSize,
                AttributeNames.MaxFileDuration
            };
            var supportedAttributes = base.GetSupportedAttributes();
            if (supportedAttributes != null)
                attributes.AddRange(supportedAttributes);

            return attributes.ToArray();
        }

        /// <summary>
        /// Calls EnsureWriter before returning, so reading the property can create the writer and
        /// roll the file.
        /// </summary>
        public Lazy<TextWriter> Writer
        {
            get
            {
                EnsureWriter();
                return writer;
            }
        }

        /// <summary>
        /// Reading Value runs the factory if nothing has been written yet; afterwards writer is
        /// null, so EnsureWriter returns false and later writes are ignored.
        /// </summary>
        public override void Close()
        {
            if (writer != null)
            {
                writer.Value.Close();
            }
            writer = null;
        }
        
        public override void Flush()
        {
            if (EnsureWriter())
            {
                writer.Value.Flush();
            }
        }

        public override void Write(string message)
        {
            if (EnsureWriter())
            {
                if (NeedIndent)
                {
                    WriteIndent();
                }

                writer.Value.Write(message);
            }
        }

        public override void WriteLine(string message)
        {
            if (EnsureWriter())
            {
                if (NeedIndent)
                {
                    WriteIndent();
                }

                writer.Value.WriteLine(message);
                // Marks the next write as the start of a line, so WriteIndent applies the current
                // indent.
                NeedIndent = true;
            }
        }

        /// <summary>
        /// Dispose on the writer clears its shared slot, so the following Close finds no open file
        /// and only sets the lazy field to null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (writer != null)
                {
                    writer.Value.Dispose();
                }
                Close();
            }
        }

        /// <summary>
        /// Returns a copy of the encoding whose fallbacks replace invalid characters instead of
        /// throwing.
        /// </summary>
        static Encoding GetEncodingWithFallback(Encoding encoding)
        {
            Encoding fallbackEncoding = (Encoding)encoding.Clone();
            fallbackEncoding.EncoderFallback = EncoderFallback.ReplacementFallback;
            fallbackEncoding.DecoderFallback = DecoderFallback.ReplacementFallback;
            return fallbackEncoding;
        }

        /// <summary>
        /// Leaves rooted paths and names starting with a separator unchanged. Example: app.log,
        /// with the system.diagnostics section read from a config file in C:\svc, becomes
        /// C:\svc\app.log; with no section or no source, the name is returned as given.
        /// </summary>
        static string MungeFileName(string fileName)
        {
            string result = fileName;

            // Don't munge the string if it is already fully qualified...
            if (fileName[0] != Path.DirectorySeparatorChar && fileName[0] != Path.AltDirectorySeparatorChar && !Path.IsPathRooted(fileName))
            {
                // 
                // We pull the document location of the System.Diagnostics from the System.Diagnostics section
                // itself since AppSetting section is disabled for partial trust scenarios (by design), while 
                // System.Diagnostics section is not protected and thus could be accessed.
                // 
                System.Configuration.ConfigurationSection section = (System.Configuration.ConfigurationSection)ConfigurationManager.GetSection("system.diagnostics");
                if (null != section)
                {
                    string filePath = section.ElementInformation.Source;
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        string fileDirectory = Path.GetDirectoryName(filePath);
                        if (fileDirectory != null)
                        {
                            result = Path.Combine(fileDirectory, fileName);
                        }
                    }
                }
            }

            return result;
        }

        [SuppressMessage("Microsoft.Design", "CA1031", Justification = "Generally, we don't trace config errors to bring down the app.")]
        private bool EnsureWriter()
        {
            // Returns false once Close has set the field to null or when Ensure reports a missing
            // directory; otherwise it forces creation of the writer and lets it roll.
            return this.writer != null && (this.writer.Value as RollingTextWriter).Ensure();
        }
    }
}
