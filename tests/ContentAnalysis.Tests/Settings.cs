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
            SettingHelper.Properties["FunctionExecutionTimeout"] = "1";
            SettingHelper.Properties["NoOfWordsPerParagraph"] = "50";
            SettingHelper.Properties["OverLappingWordsInParagraph"] = "25";
            SettingHelper.Properties["CopyFileScore"] = "false";
            SettingHelper.Properties["MaxParallelThreads"] = "1";
            SettingHelper.Properties["ParagraphsForHeartbeatUpdate"] = "100";
            SettingHelper.Properties["CorpusWordLength"] = "100";
            SettingHelper.Properties["NumberOfTopRankingWords"] = "10";
            SettingHelper.Properties["CanCollectMatches"] = "false";
        }

        public static void Load() { }
    }
}
