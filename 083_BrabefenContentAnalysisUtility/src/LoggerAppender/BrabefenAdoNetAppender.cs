/*
 * Sets up log4net so that each log event is written to SQL Server through a stored procedure.
 * ConfigureWithDb is the entry point: it reads the log level from settings, clears the root
 * logger's appenders, and attaches a database appender built by CreateAdoNetAppender. That builder
 * fills in the procedure's parameters through the two private extension helpers, each of which
 * wraps a log4net layout that renders one field of the event.
 */
using log4net.Appender;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using System.Data;
using System.Linq;

namespace Brabefen.ContentAnalysis.Utility.LoggerAppender
{
    public static class BrabefenAdoNetAppender
    {

        /// <summary>
        /// Holds the appender most recently attached by ConfigureWithDb; each call replaces it.
        /// </summary>
        private static IAppender adoAppender;

        private static IAppender CreateAdoNetAppender(string connectionString)
        {
            // BufferSize 1 sends each event to the database as it is logged instead of collecting
            // a batch, and ReconnectOnError lets the appender reopen the connection after a
            // failure.
            var adoNetAppender = new AdoNetAppender
            {
                Name = "AdoNetAppender",
                BufferSize = 1,                
                ConnectionType =
                    "System.Data.SqlClient.SqlConnection, System.Data, Version=1.0.3300.0, " +
                    "Culture=neutral, PublicKeyToken=b77a5c561934e089",
                ConnectionString = connectionString,
                CommandText = "proc_InsertLog",
                CommandType = CommandType.StoredProcedure,
                ReconnectOnError = true
            };
            // Parameter names are bound to the parameters of proc_InsertLog, so renaming one here
            // needs the same change in the procedure; -1 is passed as the size for the long text
            // fields.
            adoNetAppender.AddStringParameterToAppender("Level", 50, "%level");
            adoNetAppender.AddStringParameterToAppender("Message", -1, "%message");
            adoNetAppender.AddErrorParameterToAppender("Exception", -1);
            // These three values come from event properties named ApplicationName, InnerException
            // and LockHost, which have to be set on the logging context elsewhere.
            adoNetAppender.AddStringParameterToAppender("ApplicationName", 250, "%property{ApplicationName}");
            adoNetAppender.AddStringParameterToAppender("InnerException", -1, "%property{InnerException}");
            adoNetAppender.AddStringParameterToAppender("LockHost", 250, "%property{LockHost}");
            

            // Must run after all parameters are added, because log4net applies the configured
            // options only on activation.
            adoNetAppender.ActivateOptions();

            return adoNetAppender;
        }

       

        /// <summary>
        /// Adds a string parameter whose value is the event rendered through the given conversion
        /// pattern; the adapter is needed because parameters take a raw layout, not a text layout.
        /// </summary>
        private static void AddStringParameterToAppender(this AdoNetAppender appender, string paramName, int size, string conversionPattern)
        {
            var adoNetAppenderParameter = new AdoNetAppenderParameter
            {
                ParameterName = paramName,
                DbType = DbType.String,
                Size = size,
                Layout = new Layout2RawLayoutAdapter(new PatternLayout(conversionPattern))
            };
            appender.AddParameter(adoNetAppenderParameter);
        }

        /// <summary>
        /// Works like the string helper but renders the event's exception text through
        /// ExceptionLayout instead of a pattern.
        /// </summary>
        private static void AddErrorParameterToAppender(this AdoNetAppender appender, string paramName, int size)
        {
            var adoNetAppenderParameter = new AdoNetAppenderParameter
            {
                ParameterName = paramName,
                DbType = DbType.String,
                Size = size,
                Layout = new Layout2RawLayoutAdapter(new ExceptionLayout())
            };
            appender.AddParameter(adoNetAppenderParameter);
        }
        public static void ConfigureWithDb(string connectionString)
        {
            var levelconfig = SettingHelper.GetSettingValue("LogLevel");
            var logHierarchy = (Hierarchy)log4net.LogManager.GetRepository();
            // Clearing first means a repeated call replaces the database appender instead of
            // writing each event twice.
            if (logHierarchy.Root.Appenders.Count > 0)
            {
                logHierarchy.Root.RemoveAllAppenders();
            }
            var repository = log4net.Core.LoggerManager.GetAllRepositories().First();
            // The LogLevel setting is looked up by level name, for example "INFO", in the
            // repository's level map.
            logHierarchy.Root.Level = repository.LevelMap[levelconfig];
            adoAppender = CreateAdoNetAppender(connectionString);
            logHierarchy.Root.AddAppender(adoAppender);
            // Marks the hierarchy as configured, so log4net treats this programmatic setup as
            // complete.
            logHierarchy.Configured = true;
        }
    }
}
