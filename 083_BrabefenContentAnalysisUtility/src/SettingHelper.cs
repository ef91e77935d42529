/*
 * Serves configuration values from a shared key-value map, Properties, which must be filled before
 * values are read. GetSettingValue returns an empty string while the map is null or empty, and it
 * retries a missing key several times before failing. ApplicationMode reads the "Mode" setting
 * once and caches the parsed mode for IsCloudMode and IsOnPremMode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brabefen.ContentAnalysis.Common.Enumerations;

namespace Brabefen.ContentAnalysis.Utility
{
    public static class SettingHelper
    {
        private static AppMode _applicationMode = AppMode.Default;
        public static ConcurrentDictionary<string, string> Properties { get; set; }
        public static AppMode ApplicationMode
        {
            get
            {
                // Parsing happens only while the cached value is Default, so once another mode is
                // stored, a later change to the "Mode" setting is not seen.
                if (_applicationMode == AppMode.Default)
                {
                    var mode = GetSettingValue("Mode");
                    _applicationMode = AppMode.Cloud;
                    AppMode enumVal;
                    if (Enum.TryParse(mode, true, out enumVal))
                    {
                        _applicationMode = enumVal;
                    }

                    // The parsed value is kept only if its name is a defined member; a number that
                    // names no member parses but falls back to Cloud here.
                    _applicationMode = Enum.IsDefined(typeof(AppMode), enumVal.ToString()) ? enumVal : AppMode.Cloud;
                }
                return _applicationMode;
            }
        }
        public static string GetSettingValue(string keyName)
        {
            return GetSettingValue(keyName, 0);
        }
        public static Dictionary<string, string> GetSettingCollection(params string[] keyCollection)
        {
            var settingsList = new Dictionary<string, string>();
            foreach (var key in keyCollection)
            {
                // Add throws if the same key is passed twice.
                settingsList.Add(key, GetSettingValue(key));
            }
            return settingsList;
        }
        public static void ModifySettingCollection(Dictionary<string, string> settingsList)
        {
            foreach (var setting in settingsList)
            {
                // The indexer adds missing keys and overwrites existing ones.
                Properties[setting.Key] = setting.Value;
            }
        }
        public static bool IsCloudMode()
        {
            return ApplicationMode == AppMode.Cloud;
        }
        public static bool IsOnPremMode()
        {
            return ApplicationMode == AppMode.OnPrem;
        }

        private static string GetSettingValue(string keyName, int retryCount)
        {
            try
            {
                string value = string.Empty;
                if (Properties != null && Properties.Any())
                {
                    value = Properties[keyName];
                }
                return value;
            }
            catch (Exception ex)
            {
                // A missing key is retried after a one-second sleep. Calls run with counts 0 to 5,
                // so up to six lookups and about five seconds pass before the exception is
                // rethrown. The check depends on the English text of the exception message.
                if (ex.Message.Contains("The given key was not present in the dictionary") && retryCount < 5)
                {
                    Thread.Sleep(1000);
                    retryCount++;
                    return GetSettingValue(keyName, retryCount);
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
