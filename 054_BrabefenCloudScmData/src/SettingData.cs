/*
 * Reads and updates configuration settings through stored procedures. The two reads log and
 * swallow exceptions, returning an empty list or a blank SettingInfo. The update logs and
 * rethrows, so a failed write reaches the caller.
 */
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;


namespace Brabefen.Cloud.Scm.Data
{
    public class SettingData
    {
        public List<SettingInfo> GetSettings()
        {
            DBConnection dataBase = new DBConnection();
            List<SettingInfo> settingsInfo = new List<SettingInfo>();
            try
            {
                using (IDataReader dataReader = dataBase.GetDataReader("proc_GetSettings"))
                {
                    // The null check sits in the loop condition, so a null reader simply yields an
                    // empty list.
                    while (dataReader != null && dataReader.Read())
                    {
                        SettingInfo settingInfo = new SettingInfo();
                        settingInfo.SettingId = dataReader["SettingID"].ConvertToInt32();
                        settingInfo.KeyName= dataReader["KeyName"].ConvertToString();
                        settingInfo.KeyValue = dataReader["KeyValue"].ConvertToString();
                        settingInfo.Remarks = dataReader["Remarks"].ConvertToString();
                        settingsInfo.Add(settingInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return settingsInfo;
        }

        public SettingInfo GetSetting(int settingId)
        {
            DBConnection dataBase = new DBConnection();
            // If the procedure returns no row, the caller gets this new SettingInfo with its
            // fields unset rather than null.
            SettingInfo settingInfo = new SettingInfo();
            try
            {
                using (IDataReader dataReader = dataBase.GetDataReader("proc_GetSettingDetail", settingId))
                {
                    // A while loop is used, so if several rows come back, the last one's values
                    // win.
                    while (dataReader != null && dataReader.Read())
                    {
                        settingInfo.SettingId = dataReader["SettingID"].ConvertToInt32();
                        settingInfo.KeyName = dataReader["KeyName"].ConvertToString();
                        settingInfo.KeyValue = dataReader["KeyValue"].ConvertToString();
                        settingInfo.Remarks = dataReader["Remarks"].ConvertToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return settingInfo;
        }

        public void UpdateSetting(SettingInfo settingInfo)
        {
            DBConnection dataBase = new DBConnection();
            try
            {
                // Only SettingId and KeyValue are sent, so KeyName and Remarks cannot be changed
                // through this method, and the procedure's return value is discarded.
                dataBase.UpdateRecord("proc_UpdateSetting", settingInfo.SettingId, settingInfo.KeyValue);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
        }
    }
}
