using System.Collections.Concurrent;
using Brabefen.ContentAnalysis.Utility;

namespace ContentAnalysis.Tests
{
    /// <summary>The settings the code reads, as the support service loads them from the Settings table.</summary>
    static class Settings
    {
        static Settings()
        {
            SettingHelper.Properties = new ConcurrentDictionary<string, string>();
            SettingHelper.Properties["Log4NetAppender"] = "FileSystem";
            SettingHelper.Properties["LogLevel"] = "ALL";
            SettingHelper.Properties["RegexTimeout"] = "1000";
            SettingHelper.Properties["Mode"] = "OnPrem";
            SettingHelper.Properties["SqlRetryAttempts"] = "0";
        }

        public static void Load() { }
    }
}
