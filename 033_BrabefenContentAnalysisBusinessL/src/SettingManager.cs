/*
 * Refreshes the shared settings held in SettingHelper.Properties from the settings store, and
 * writes setting changes back to that store.
 */
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.ContentAnalysis.Common.Entities;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
  public static class SettingManager
    {
        /// <summary>
        /// Merges store values over the current collection: existing keys take the store's value,
        /// new keys are added, and keys absent from the store are kept. Example: current {A:1,B:2}
        /// and store {B:3,C:4} give {A:1,B:3,C:4}. When the store returns null, Properties is left
        /// as it was.
        /// </summary>
        public static void LoadSettingsValue()
        {
            var settingValuePairs = new ConcurrentDictionary<string, string>();
            if (SettingHelper.Properties!=null)
            {
            settingValuePairs = SettingHelper.Properties;
            }
            var settings = new SettingData().GetSettings();
            if (settings != null)
            {
                foreach (SettingInfo setting in settings)
                {
                    if (!settingValuePairs.ContainsKey(setting.KeyName))
                    { 
                        settingValuePairs.TryAdd(setting.KeyName, setting.KeyValue); 
                    }
                    else
                    {
                        settingValuePairs[setting.KeyName] = setting.KeyValue;
                    }
                }
                SettingHelper.Properties = settingValuePairs;
            }
        }

        public static void UpdateSettings(Dictionary<string, string> settingsList)
        {
            SettingData settingData = new SettingData();
            settingData.UpdateSettings(settingsList);
        }
    }
}
