/*
 * Reads and writes application settings held as SettingId, KeyName, KeyValue and Remarks rows
 * through stored procedures, and each method opens its own DBConnection. GetSettings and
 * GetSetting map reader columns onto SettingInfo objects, UpdateSetting changes one value by id,
 * and UpdateSettings sends many values keyed by name in one table-based call. Error handling
 * differs per method: GetSettings and UpdateSettings log and swallow, UpdateSetting logs and
 * rethrows, and GetSetting lets exceptions pass straight to the caller.
 */
namespace Brabefen.ContentAnalysis.Data
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Common.Entities;
    using Utility;

    /// <summary>
    /// To carry out setting operations.
    /// </summary>
    public class SettingData
    {
        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <returns></returns>
        public List<SettingInfo> GetSettings()
        {
            DBConnection conn = new DBConnection();
            List<SettingInfo> settingList = new List<SettingInfo>();
            // Failures are logged and not rethrown, so callers get the rows read before the error,
            // possibly an empty list, and cannot tell that apart from a table with no settings.
            try
            {
                using (IDataReader dataReader = conn.GetDataReader("proc_GetSettings"))
                {
                    // The null check sits in the loop condition, so a null reader yields an empty
                    // list instead of an exception.
                    while (dataReader != null && dataReader.Read())
                    {
                        SettingInfo settingInfo = new SettingInfo();
                        settingInfo.SettingId = dataReader["SettingID"].ConvertToInt32();
                        settingInfo.KeyName = dataReader["KeyName"].ConvertToString();
                        settingInfo.KeyValue = dataReader["KeyValue"].ConvertToString();
                        settingInfo.Remarks = dataReader["Remarks"].ConvertToString();
                        settingList.Add(settingInfo);
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Error(exp);
            }
            return settingList;
        }

        /// <summary>
        /// Gets the setting.
        /// </summary>
        /// <param name="settingId">The setting id.</param>
        /// <returns></returns>
        public SettingInfo GetSetting(int settingId)
        {
            DBConnection conn = new DBConnection();
            // Created before the query, so an unknown id returns a SettingInfo with default field
            // values rather than null.
            SettingInfo settingInfo = new SettingInfo();
            using (IDataReader dataReader = conn.GetDataReader("proc_GetSettingDetail", settingId))
            {
                if (dataReader != null && dataReader.Read())
                {
                    settingInfo.SettingId = dataReader["SettingID"].ConvertToInt32();
                    settingInfo.KeyName = dataReader["KeyName"].ConvertToString();
                    settingInfo.KeyValue = dataReader["KeyValue"].ConvertToString();
                    settingInfo.Remarks = dataReader["Remarks"].ConvertToString();
                }
            }
            return settingInfo;

        }

        /// <summary>
        /// Updates the setting.
        /// </summary>
        /// <param name="settingInfo">The setting info.</param>
        public void UpdateSetting(SettingInfo settingInfo)
        {
            DBConnection conn = new DBConnection();
            try
            {
                // Only SettingId and KeyValue are sent; KeyName and Remarks on the passed object
                // are not written.
                conn.UpdateRecord("proc_UpdateSetting", settingInfo.SettingId, settingInfo.KeyValue);
            }
            catch (Exception exp)
            {
                Logger.Instance.Error(exp);
                // Rethrown after logging so the caller sees the failure, unlike UpdateSettings,
                // which hides it.
                throw;
            }
        }

        /// <summary>
        /// Updates the settings.
        /// </summary>
        /// <param name="settingsList">The settings list.</param>
        public void UpdateSettings(Dictionary<string, string> settingsList)
        {
            DBConnection conn = new DBConnection();
            try
            {
                using (DataTable dt = new DataTable())
                {
                    // The columns are created without a type, so both default to string; their
                    // names form the shape of the table the procedure receives.
                    dt.Columns.Add(new DataColumn("KeyName"));
                    dt.Columns.Add(new DataColumn("KeyValue"));

                    // Dictionary keys are unique, so each KeyName appears in at most one row; an
                    // empty dictionary still sends a table with no rows.
                    foreach (KeyValuePair<string, string> kvp in settingsList)
                    {
                        DataRow drow = dt.NewRow();
                        drow["KeyName"] = kvp.Key;
                        drow["KeyValue"] = kvp.Value;
                        dt.Rows.Add(drow);
                    }
                    conn.UpsertRecordUsingDataTable("proc_UpdateSettingByKey", dt, "CA_Settings", null);
                }
            }
            catch (Exception exp)
            {
                // Errors are logged and swallowed, so a failed batch update is silent to the
                // caller.
                Logger.Instance.Error(exp);
            }
        }
    }
}
