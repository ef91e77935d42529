using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Data;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.BusinessLogic
{
    /// <summary>
    /// Class containing the logic for Setting Manager
    /// </summary>
    public class SettingManager
    {
        /// <summary>
        /// Method to get  all setting from tblSetting.
        /// </summary>
        public static void LoadSettingsValue()
        {
            var keyValueMap = new Dictionary<string, string>();
            var settingData = new SettingData();
            var settings = settingData.GetSettings();
            if (settings != null)
            {
                foreach (SettingInfo setting in settings)
                {
                    if (!keyValueMap.ContainsKey(setting.KeyName))
                    {
                        keyValueMap.Add(setting.KeyName, setting.KeyValue);
                    }
                }
                SettingHelper.Properties = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(keyValueMap);
            }
        }

        /// <summary>
        /// Method to get settings from tblSetting.
        /// </summary>
        /// <returns></returns>
        public List<SettingInfo> GetSettings()
        {
            var settingData = new SettingData();
            return settingData.GetSettings();
        }

        /// <summary>
        /// Method to get setting from tblSetting by setting id.
        /// </summary>
        /// <param name="settingId"></param>
        /// <returns></returns>
        public SettingInfo GetSetting(int settingId)
        {
            var settingData = new SettingData();
            return settingData.GetSetting(settingId);
        }

        /// <summary>
        /// Method to update setting in tblSetting.
        /// </summary>
        /// <param name="settingInfo"></param>
        public void UpdateSetting(SettingInfo settingInfo)
        {
            var settingData = new SettingData();
            settingData.UpdateSetting(settingInfo);
        }
    }
}
