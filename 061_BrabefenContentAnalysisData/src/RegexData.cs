/*
 * Manages regex records and their links to search terms through stored procedures; each method
 * opens its own DBConnection, and no state is shared. GetRegexModel maps the rows linked to one
 * search term into RegexInfo objects. The two model methods add or remove such links, and the
 * remaining methods delete, update or test a single regex.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;

namespace Brabefen.ContentAnalysis.Data
{
    public class RegexData
    {
        #region Delete Regex    
        public void DeleteRegex(int regexId)
        {
            var dbConnection = new DBConnection();
            dbConnection.DeleteRecord("proc_DeleteRegex", regexId);
        }
        #endregion

        #region Is Profile Regex
        /// <summary>
        /// True when the procedure's single value converts to a count above zero; for example, 2
        /// gives true and 0 gives false.
        /// </summary>
        public bool IsRegexAssociatedWithProfile(int regexId)
        {
            var dbConnection = new DBConnection();
            return dbConnection.GetValue("proc_IsProfileRegex", regexId).ConvertToInt32() > 0;
        }
        #endregion Is Profile Regex

        #region Update Regex    
        public void UpdateRegex(ProfileRegexInfo regexInfo)
        {
            var dbConnection = new DBConnection();
            dbConnection.UpdateRecord("proc_UpdateRegex", regexInfo.RegexId, regexInfo.Name, regexInfo.RegularExpression, regexInfo.Visibility);
        }
        #endregion

        #region Get Regex Model
        /// <summary>
        /// The using statement disposes the reader even if mapping throws. A null reader leaves the
        /// list empty, and any failure is logged and rethrown.
        /// </summary>
        public List<RegexInfo> GetRegexModel(int subQuestionId)
        {
            var dbConnection = new DBConnection();
            List<RegexInfo> result = new List<RegexInfo>();

            try
            {
                using (IDataReader reader = dbConnection.GetDataReader("proc_WS_GetRegexModelsBySearchTerm", subQuestionId))
                {
                    if (reader != null)
                    {
                        while (reader.Read())
                        {
                            result.Add(new RegexInfo
                            {
                                RegexId = reader["RegexId"].ConvertToInt32(),
                                ModelRegexId = reader["ModelRegexId"].ConvertToInt32(),
                                Name = reader["Name"].ConvertToString(),
                                RegularExpression = reader["RegularExpression"].ConvertToString(),
                                Visibility = reader["Visibility"].ConvertToNullableInt32()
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
            return result;
        }
        #endregion

        #region Delete Regex Model    
        /// <summary>
        /// Removal is keyed by both the tenant ID and the model-regex ID, passed in that order.
        /// </summary>
        public void DeleteModelRegex(string tenantId, int modelRegexId)
        {
            var dbConnection = new DBConnection();
            dbConnection.DeleteRecord("proc_DeleteRegexModel", tenantId, modelRegexId);
        }
        #endregion

        #region Add Regex Model
        /// <summary>
        /// The insert procedure's return value is discarded, so the caller gets no confirmation
        /// beyond the absence of an exception.
        /// </summary>
        public void AddModelRegex(int searchTermId, int regexId)
        {
            var dbConnection = new DBConnection();
            dbConnection.InsertRecord("proc_WS_InsertModelRegex", searchTermId, regexId);
        }
        #endregion
    }
}
