/*
 * A process-wide logging facade: Instance lazily creates the single Logger under a lock,
 * configuring log4net for either a rolling file or a database appender, and each logging method
 * writes through log4net and, if one was registered with UseTraceEventProvider, to a trace
 * provider as well. The constructor records an application name and the machine name as global
 * log4net properties. The logging methods return false instead of throwing when anything fails, so
 * logging does not interrupt callers.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using log4net;
using log4net.Filter;
using log4net.Layout;
using Brabefen.ContentAnalysis.Utility.LoggerAppender;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.ContentAnalysis.Utility
{
    public class Logger
    {
        /// <summary>
        /// One static ILog shared by every call and retrieved by this fixed name whichever appender
        /// is configured.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("AdoNetAppender");
        private static Logger _instance;
        private static object _syncRoot = new Object();
        private static ITraceEventProvider _trace;

        private Logger()
        {
            var appName = string.Empty;

            if (Assembly.GetEntryAssembly() != null)
            {
                appName = Assembly.GetEntryAssembly().GetName().Name;
            }
            else if (!string.IsNullOrEmpty(HostingEnvironment.SiteName))
            {
                appName = HostingEnvironment.SiteName;
            }
            else if (HttpContext.Current != null)
            {
                Type t = HttpContext.Current.ApplicationInstance.GetType();
                // Walks up the base types past those in the ASP namespace, which ASP.NET builds
                // for pages and application files, to reach the application's own class.
                while (t != null && t.Namespace == "ASP")
                {
                    t = t.BaseType;
                }
                // FullName reads "Name, Version=..., ..." so the text before the first comma is
                // the simple assembly name.
                appName = t?.Assembly.FullName.Split(',')[0];
            }
            else
            {
                // Get the entry assembly from the calling assembly;
                // this is on the chance that a test (calling) assembly
                // is hosted by an exe (entry) assembly
                var loggingAssembly = Assembly.GetCallingAssembly() ?? Assembly.GetExecutingAssembly();
                if (loggingAssembly != null)
                {
                    appName = loggingAssembly.GetName().Name;
                }
            }

            // Global properties apply to every event logged afterwards, on every thread.
            log4net.GlobalContext.Properties["ApplicationName"] = appName;
            log4net.GlobalContext.Properties["LockHost"] = Environment.MachineName;
        }

        /// <summary>
        /// Optional logger provider to use telemetry for logging rather than log4net
        /// </summary>
        /// <param name="logger"></param>
        public static void UseTraceEventProvider(ITraceEventProvider logger)
        {
            if (logger == null)
            {
                // Once set, the provider receives every later message; it can only be replaced,
                // not removed.
                throw new ArgumentNullException("logger");
            }
            _trace = logger;
        }

        public static Logger Instance
        {
            get
            {
                // Double-checked locking: the unlocked test skips the lock once created, and the
                // second test inside stops two threads that both saw null from configuring log4net
                // twice.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            var instance = new Logger();
                            //Configure Log4Net with the file system or the storage connection string
                            if (SettingHelper.GetSettingValue("Log4NetAppender").Equals("FileSystem", StringComparison.OrdinalIgnoreCase))
                            {
                                BrabefenRollingFileAppender.ConfigureWithFileSystem();
                            }
                            else
                            {
                                var adoNetConnectionString = ConfigurationManager.ConnectionStrings[WellKnownSettingNames.BrabefenScmStorage];

                                if (adoNetConnectionString == null || adoNetConnectionString.ConnectionString == null)
                                {
                                    throw new Exception("Connection String is not in .config file.");
                                }
                                var connectionString = adoNetConnectionString.ConnectionString;
                                BrabefenAdoNetAppender.ConfigureWithDb(connectionString);
                            }
                            // Assigned only after the appender is configured, so if configuration
                            // throws, _instance stays null and the next access tries again.
                            _instance = instance;
                        }
                    }
                }

                return _instance;
            }
        }

        private string GetInnerException(Exception message)
        {
            // Recursion builds one line per exception in the chain, each preceded by CRLF: inner A
            // wrapping B gives "\r\nA\r\nB"; null gives an empty string.
            var exceptionMessage = string.Empty;

            if (message != null)
            {
                exceptionMessage = exceptionMessage + "\r\n" + message.Message;

                exceptionMessage += GetInnerException(message.InnerException);
            }

            return exceptionMessage;
        }

        #region Public Method

        public bool Error(Exception exception)
        {
            try
            {
                // Only the inner chain goes into the InnerException property; the outer message is
                // the log text itself.
                var innerException = GetInnerException(exception.InnerException);

                log4net.ThreadContext.Properties["InnerException"] = innerException;

                log.Error(exception.Message, exception);

                // Cleared right after logging because ThreadContext properties persist on the
                // thread and would otherwise attach to later, unrelated events.
                log4net.ThreadContext.Properties["InnerException"] = string.Empty;

                _trace?.TraceError(exception);

                return true;
            }
            catch
            {
                // A null exception or any appender failure lands here, and the caller only sees
                // false.
                return false;
            }
        }

        public bool Error(string message)
        {
            try
            {
                log.Error(message);

                _trace?.TraceError(message);

                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Debug(string message)
        {
            try
            {
                log.Debug(message);

                _trace?.TraceDetails(message);

                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Warning(string message)
        {
            try
            {
                log.Warn(message);

                _trace?.TraceWarning(message);

                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Info(string message)
        {
            try
            {
                log.Info(message);

                _trace?.TraceInfo(message);

                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void ReinitiateInstance()
        {
            // Clearing the field forces Instance to rebuild and reconfigure log4net on the next
            // access, which the Info call below triggers at once; this runs without taking
            // _syncRoot.
            _instance = null;
            Instance.Info(string.Format("Reinitiated Logger instance with Level '{0}'", SettingHelper.GetSettingValue("LogLevel")));
        }

        #endregion
    }
}
