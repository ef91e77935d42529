using System;
using System.IO;
using System.Linq;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Brabefen.ContentAnalysis.Utility.LoggerAppender
{
    public static class BrabefenRollingFileAppender
    {
        private static IAppender fileAppender;

        private static IAppender CreateRollingFileAppender()
        {
            var layout = new PatternLayout("%date [%thread] %-5level %property{ApplicationName} %property{LockHost} - %message%newline%exception");
            layout.ActivateOptions();
            var appender = new RollingFileAppender
            {
                Name = "RollingFileAppender",
                File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs",
                    (log4net.GlobalContext.Properties["ApplicationName"] as string ?? "Brabefen.ContentAnalysis") + ".log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 10,
                MaximumFileSize = "10MB",
                StaticLogFileName = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            appender.ActivateOptions();
            return appender;
        }

        public static void ConfigureWithFileSystem()
        {
            var levelconfig = SettingHelper.GetSettingValue("LogLevel");
            var logHierarchy = (Hierarchy)log4net.LogManager.GetRepository();
            if (logHierarchy.Root.Appenders.Count > 0)
            {
                logHierarchy.Root.RemoveAllAppenders();
            }
            var repository = log4net.Core.LoggerManager.GetAllRepositories().First();
            logHierarchy.Root.Level = repository.LevelMap[levelconfig] ?? log4net.Core.Level.All;
            fileAppender = CreateRollingFileAppender();
            logHierarchy.Root.AddAppender(fileAppender);
            logHierarchy.Configured = true;
        }
    }
}
