/*
 * Reads and writes tenant sub-questions through stored procedures, each method opening its own
 * DBConnection. The list read maps every returned row into a SubQuestionsInfo, logs any failure
 * and rethrows it. The insert and update calls pass entity fields as positional procedure
 * arguments and return the connection's result directly, without catching.
 */
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Scm.Data
{
    public class QuestionsData
    {
        public List<SubQuestionsInfo> GetTenantSubQuestionsList(string tenantId)
        {
            List<SubQuestionsInfo> questionsInfo = new List<SubQuestionsInfo>();
            DBConnection dataBase = new DBConnection();
            try
            {
                // A null reader is treated as no rows, so the method returns an empty list rather
                // than failing.
                using (var dataReader = dataBase.GetDataReader("proc_GetTenantSubQuestions", tenantId))
                {
                    if (dataReader != null)
                    {
                        while (dataReader.Read())
                        {
                            SubQuestionsInfo subQuestionsInfo = new SubQuestionsInfo();
                            subQuestionsInfo.SubQuestionId = dataReader["SubQuestionID"].ConvertToInt32();
                            subQuestionsInfo.SubQuestionDesc = dataReader["SubQuestionDesc"].ConvertToString();
                            subQuestionsInfo.Title = dataReader["Title"].ConvertToString();
                            // Visibility is kept nullable, so a database null stays null instead
                            // of becoming zero.
                            subQuestionsInfo.Visibility = dataReader["Visibility"].ConvertToNullableInt32();
                            subQuestionsInfo.CreatedBy = dataReader["CreatedBy"].ConvertToString();
                            subQuestionsInfo.TenantId = dataReader["TenantID"].ConvertToString();
                            questionsInfo.Add(subQuestionsInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return questionsInfo;
        }

        public int AddTenantSubQuestions(SubQuestionsInfo subQuestionInfo, string tenantId)
        {
            DBConnection dataBase = new DBConnection();
            // Sub-questions are inserted through the search-term procedure. The arguments are
            // positional, so their order must match the procedure's parameters, and the insert
            // result is converted to an int before it is returned.
            return dataBase.InsertRecord("proc_InsertTenantSearchTerm", subQuestionInfo.Title, subQuestionInfo.SubQuestionDesc, tenantId, subQuestionInfo.Visibility, subQuestionInfo.CreatedBy, subQuestionInfo.RegexId).ConvertToInt32();
        }

        public bool UpdateSearchTerm(SubQuestionsInfo subQuestionInfo)
        {
            DBConnection dataBase = new DBConnection();
            // Only the id, title, description and visibility are sent, so CreatedBy and RegexId on
            // the entity are not changed here.
            return dataBase.UpdateRecord("proc_UpdateSearchTerm", subQuestionInfo.SubQuestionId, subQuestionInfo.Title, subQuestionInfo.SubQuestionDesc, subQuestionInfo.Visibility);
        }
    }
}
