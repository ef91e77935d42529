using System.Diagnostics;
using System.Security;

namespace Melretro.WebHelp
{
    internal static class Logger
    {
        // Member variables
        private static readonly bool logOK = false;
        private static string source = "Brabefen Web Help";

        static Logger()
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }

                logOK = true;
            }
            catch (SecurityException)
            {
                logOK = false;
            }
        }

        /// <summary>
        /// Puts a message in the application log.
        /// </summary>
        /// <param name="message">Message to put into the log.</param>
        public static void Info(string message)
        {
            if (logOK)
            {
                EventLog.WriteEntry(source, message, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Puts a formatted message in the application log.
        /// </summary>
        /// <param name="format">Formatting information</param>
        /// <param name="obj">Information to format the parameters.</param>
        public static void Info(string format, params object[] obj)
        {
            if (logOK)
            {
                EventLog.WriteEntry(source, string.Format(format, obj), EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Puts a warning message in the application log.
        /// </summary>
        /// <param name="message">Message to put into the log.</param>
        public static void Warn(string message)
        {
            if (logOK)
            {
                EventLog.WriteEntry(source, message, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Puts a formatted warning message in the application log.
        /// </summary>
        /// <param name="format">Formatting information</param>
        /// <param name="obj">Information to format the parameters.</param>
        public static void Warn(string format, params object[] obj)
        {
            if (logOK)
            {
                EventLog.WriteEntry(source, string.Format(format, obj), EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Puts an error message in the application log.
        /// </summary>
        /// <param name="message">Message to put into the log.</param>
        public static void Error(string message)
        {
            if (logOK)
            {
                EventLog.WriteEntry(source, message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Puts a formatted error message in the application log.
        /// </summary>
        /// <param name="format">Formatting information</param>
        /// <param name="obj">Information to format the parameters.</param>
        public static void Error(string format, params object[] obj)
        {
            if (logOK)
            {
                EventLog.WriteEntry(source, string.Format(format, obj), EventLogEntryType.Error);
            }
        }
    }
}
