/*
 * Reads and writes sub-question records through stored procedures. Every method creates its own
 * DBConnection, so calls share no connection or other state. The list methods each run one
 * procedure and map every row of the returned reader into a SubQuestionsInfo, treating a null
 * reader as no rows. The single-value and write methods return the procedure's result converted to
 * a bool or an int. Error handling differs by method: some log and rethrow, one logs and swallows,
 * and the rest let exceptions pass up unlogged.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;

namespace Brabefen.ContentAnalysis.Data
{
    public class QuestionsData
    {
        /// <summary>
        /// Returns every sub-question with its ID, description and title. A null reader yields an
        /// empty list rather than null. Failures are logged and rethrown, so a caller never
        /// receives a partly filled list.
        /// </summary>
        public List<SubQuestionsInfo> GetAllSubQuestionsList()
        {
            var result = new List<SubQuestionsInfo>();
            // Declared outside the try so the finally block can still release it when
            // GetDataReader or a Read throws.
            IDataReader dataReader = null;
            var dbConnection = new DBConnection();

            try
            {    
                dataReader = dbConnection.GetDataReader("proc_GetCorpusAllSubQuestions");

                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        var subQuestionsInfo = new SubQuestionsInfo();
                        subQuestionsInfo.SubQuestionID = dataReader["SubQuestionID"].ConvertToInt32();
                        subQuestionsInfo.SubQuestionDesc = dataReader["SubQuestionDesc"].ConvertToString();
                        subQuestionsInfo.Title = dataReader["Title"].ConvertToString();
                        result.Add(subQuestionsInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                // Runs on success and on failure alike. The null check covers the case where
                // GetDataReader threw or returned null before any reader existed.
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same mapping as GetAllSubQuestionsList but reads from
        /// proc_GetDefaultSearchTerms. The using statement disposes the reader. There is no catch,
        /// so an exception reaches the caller without being logged.
        /// </summary>
        public List<SubQuestionsInfo> GetDefaultSubQuestionsList()
        {
            var result = new List<SubQuestionsInfo>();
            
            var dbConnection = new DBConnection();

            using (var dataReader = dbConnection.GetDataReader("proc_GetDefaultSearchTerms"))
            {
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        var subQuestionsInfo = new SubQuestionsInfo();
                        subQuestionsInfo.SubQuestionID = dataReader["SubQuestionID"].ConvertToInt32();
                        subQuestionsInfo.SubQuestionDesc = dataReader["SubQuestionDesc"].ConvertToString();
                        subQuestionsInfo.Title = dataReader["Title"].ConvertToString();
                        result.Add(subQuestionsInfo);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the rows that proc_GetCorpusSubQuestions yields for the given ID, mapped to the
        /// same three fields. Failures are logged and rethrown, and the reader is released in
        /// finally on every path.
        /// </summary>
        public List<SubQuestionsInfo> GetCorupsSubQuestions(int subQuestionId)
        {
            var result = new List<SubQuestionsInfo>();
            IDataReader dataReader = null;
            var dbConnection = new DBConnection();

            try
            {
                dataReader = dbConnection.GetDataReader("proc_GetCorpusSubQuestions", subQuestionId);

                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        var subQuestionsInfo = new SubQuestionsInfo();
                        subQuestionsInfo.SubQuestionID = dataReader["SubQuestionID"].ConvertToInt32();
                        subQuestionsInfo.Title = dataReader["Title"].ConvertToString();
                        subQuestionsInfo.SubQuestionDesc = dataReader["SubQuestionDesc"].ConvertToString();
                        result.Add(subQuestionsInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// On failure the exception is logged and not rethrown. The result then stays null, and the
        /// method returns whatever ConvertToBoolean makes of null instead of raising an error.
        /// </summary>
        public bool AddUpdateCorupsSubQuestions(SubQuestionsInfo corpusSubQuestion)
        {
            var dbConnection = new DBConnection();
            object result = null;
            try
            {
                result = dbConnection.InsertRecord("proc_InsertCorpusSubQuestions",
                    corpusSubQuestion.Title, corpusSubQuestion.SubQuestionDesc, corpusSubQuestion.SubQuestionID);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return result.ConvertToBoolean();
        }

        /// <summary>
        /// Passes the title and ID to the duplicate-check procedure and converts its single value
        /// to a bool. Unlike AddUpdateCorupsSubQuestions, a failure here is logged and rethrown.
        /// </summary>
        public bool CheckDuplicateCorupsSubQuestions(SubQuestionsInfo corpusSubQuestion)
        {
            var dbConnection = new DBConnection();
            object result = null;
            try
            {
                result = dbConnection.GetValue("proc_CheckDuplicateSubQuestions",
                    corpusSubQuestion.Title, corpusSubQuestion.SubQuestionID);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return result.ConvertToBoolean();
        }

        /// <summary>
        /// Tenant-scoped variant of the list methods. Besides the usual three fields it maps
        /// Visibility as a nullable int, plus CreatedBy and TenantID, so these objects carry more
        /// fields than the other list methods fill.
        /// </summary>
        public List<SubQuestionsInfo> GetTenantSubQuestionsList(string tenantId)
        {
            var result = new List<SubQuestionsInfo>();
            IDataReader dataReader = null;
            var dbConnection = new DBConnection();

            try
            {
                dataReader = dbConnection.GetDataReader("proc_GetTenantSubQuestions", tenantId);

                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        var subQuestionsInfo = new SubQuestionsInfo();
                        subQuestionsInfo.SubQuestionID = dataReader["SubQuestionID"].ConvertToInt32();
                        subQuestionsInfo.SubQuestionDesc = dataReader["SubQuestionDesc"].ConvertToString();
                        subQuestionsInfo.Title = dataReader["Title"].ConvertToString();
                        subQuestionsInfo.Visibility = dataReader["Visibility"].ConvertToNullableInt32();
                        subQuestionsInfo.CreatedBy = dataReader["CreatedBy"].ConvertToString();
                        subQuestionsInfo.TenantId = dataReader["TenantID"].ConvertToString();
                        result.Add(subQuestionsInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// Hands back the open reader from GetDataReaderUsingCommand without reading or disposing
        /// it. The caller takes ownership and must close it after reading.
        /// </summary>
        public IDataReader GetTenantSubQuestions()
        {
            var dbConnection = new DBConnection();
            return dbConnection.GetDataReaderUsingCommand("proc_Export_Questions");
        }

        /// <summary>
        /// Returns the insert procedure's result converted to an int. There is no exception
        /// handling, so failures propagate unlogged.
        /// </summary>
        public int AddTenantSubQuestions(SubQuestionsInfo subQuestionInfo, String tenantId)
        {
            var dbConnection = new DBConnection();

            return dbConnection.InsertRecord("proc_InsertTenantSearchTerm", subQuestionInfo.Title, subQuestionInfo.SubQuestionDesc
                , tenantId, subQuestionInfo.Visibility, subQuestionInfo.CreatedBy, subQuestionInfo.RegexId).ConvertToInt32();
        }

        /// <summary>
        /// Sends the ID, title, description and visibility to proc_UpdateSearchTerm. No result is
        /// read, and exceptions propagate to the caller.
        /// </summary>
        public void UpdateSearchTerm(SubQuestionsInfo subQuestionInfo)
        {
            var dbConnection = new DBConnection();

            dbConnection.UpdateRecord("proc_UpdateSearchTerm", subQuestionInfo.SubQuestionID, subQuestionInfo.Title, subQuestionInfo.SubQuestionDesc, subQuestionInfo.Visibility);
        }
    }
}
