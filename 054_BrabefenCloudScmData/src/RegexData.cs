/*
 * Manages tenant regular expressions and their links to search terms through stored procedures,
 * each call using a new DBConnection. Plain deletes, updates and inserts return the connection's
 * result as is. The association check reduces a scalar to a bool. The model read maps rows into
 * RegexInfo objects and rethrows after logging. DeleteRegex itself performs no association check;
 * IsRegexAssociatedWithProfile is a separate call.
 */
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;


namespace Brabefen.Cloud.Scm.Data
{
    public class RegexData
    {
        public bool DeleteRegex(int regexId)
        {
            DBConnection dataBase = new DBConnection();
            return dataBase.DeleteRecord("proc_DeleteRegex", regexId);
        }

        public bool IsRegexAssociatedWithProfile(int regexId)
        {
            DBConnection dataBase = new DBConnection();
            // Any count above zero means the regex is in use by at least one profile; for example,
            // 2 gives true and 0 gives false.
            return dataBase.GetValue("proc_IsProfileRegex", regexId).ConvertToInt32() > 0;
        }

        public bool UpdateRegex(ProfileRegexInfo regexInfo)
        {
            DBConnection dataBase = new DBConnection();
            return dataBase.UpdateRecord("proc_UpdateRegex", regexInfo.RegexId, regexInfo.Name, regexInfo.RegularExpression, regexInfo.Visibility);
        }

        public List<RegexInfo> GetRegexModel(int subQuestionId)
        {
            DBConnection dataBase = new DBConnection();
            List<RegexInfo> modelRegex = new List<RegexInfo>();
            try
            {
                // Each row carries both the regex id and the id of its link to the search term,
                // and DeleteModelRegex takes the link id.
                using (var dataReader = dataBase.GetDataReader("proc_WS_GetRegexModelsBySearchTerm", subQuestionId))
                {
                    if (dataReader != null)
                    {
                        while (dataReader.Read())
                        {
                            modelRegex.Add(new RegexInfo()
                            {
                                RegexId = dataReader["RegexId"].ConvertToInt32(),
                                ModelRegexId = dataReader["ModelRegexId"].ConvertToInt32(),
                                Name = dataReader["Name"].ConvertToString(),
                                RegularExpression = dataReader["RegularExpression"].ConvertToString(),
                                Visibility = dataReader["Visibility"].ConvertToNullableInt32(),
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return modelRegex;
        }

        public bool DeleteModelRegex(string tenantId, int modelRegexId)
        {
            DBConnection dataBase = new DBConnection();
            // The tenant id is passed first, ahead of the link id, matching the procedure's
            // positional parameters.
            return dataBase.DeleteRecord("proc_DeleteRegexModel", tenantId, modelRegexId);
        }

        public void AddModelRegex(int searchTermId, int regexId)
        {
            DBConnection dataBase = new DBConnection();
            // The insert's return value is discarded, so a caller cannot learn from this method
            // whether the link was created.
            dataBase.InsertRecord("proc_WS_InsertModelRegex", searchTermId, regexId);
        }
    }
}
