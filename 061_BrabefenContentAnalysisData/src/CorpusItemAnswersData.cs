/*
 * Reads and writes analysts' answers to a corpus item's sub-questions through stored procedures,
 * using a new DBConnection for each call. AddUpdateCorpusItemAnswers sends the answer as two
 * caller-built strings of checked and unchecked sub-question ids. SaveCorpusAnswers sends a whole
 * set of answers as a DataTable built by GenerateCorpusAnswers and then calls a second procedure
 * that updates the item's source status. The read methods log failures and return the list as
 * filled so far, while the write methods let exceptions reach the caller.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Data
{
    public class CorpusItemAnswersData
    {
        /// <summary>
        /// AddUpdateCorpusItemAnswers
        /// </summary>
        /// <param name="itemAnswerInfo"></param>
        public void AddUpdateCorpusItemAnswers(CorpusItemAnswersInfo itemAnswerInfo, string checkedSubQuesionId, string unCheckedSubQuesionId)
        {
            IDataReader dataReader = null;
            var dbConnection = new DBConnection();
            try
            {
                // The checked and unchecked id strings are passed through exactly as the caller
                // built them, and the insert result is discarded.
                dbConnection.InsertRecord("proc_InsertCorpusAnswer", itemAnswerInfo.ItemId, checkedSubQuesionId, unCheckedSubQuesionId, itemAnswerInfo.AnswerBy);
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
                // Logs the error and then rethrows it, so a failed answer save still reaches the
                // caller.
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
        }

        /// <summary>
        /// GetCorpusItemAnswers
        /// </summary>
        /// <returns></returns>
        public List<CorpusItemAnswersInfo> GetCorpusItemAnswers(int itemId)
        {
            IDataReader dataReader = null;
            var dbConnection = new DBConnection();
            var corpusItemAnswersInfos = new List<CorpusItemAnswersInfo>();
            try
            {
                // Every row for itemId becomes one entry, so an item with several answered
                // sub-questions yields several entries.
                dataReader = dbConnection.GetDataReader("proc_GetCorpusItemAnswers", itemId);
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        var corpusItemAnswersInfo = new CorpusItemAnswersInfo();
                        corpusItemAnswersInfo.AnswerBy = dataReader["AnswerBy"].ConvertToString();
                        corpusItemAnswersInfo.ItemId = dataReader["ItemID"].ConvertToInt32();
                        corpusItemAnswersInfo.SubQuestionId = dataReader["SubQuestionID"].ConvertToInt32();
                        // ItemAnswer is read as an int, matching the int value that
                        // GenerateCorpusAnswers writes back.
                        corpusItemAnswersInfo.ItemAnswer = dataReader["ItemAnswer"].ConvertToInt32();
                        corpusItemAnswersInfos.Add(corpusItemAnswersInfo);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            return corpusItemAnswersInfos;
        }

        /// <summary>
        /// GetAnalystRanking 
        /// </summary>
        /// <returns></returns>
        public List<CorpusItemAnswersInfo> GetAnalystRanking(Tuple<DateTime, DateTime> thisWeekDate)
        {
            IDataReader dataReader = null;
            var dbConnection = new DBConnection();
            var corpusItemAnswersInfos = new List<CorpusItemAnswersInfo>();
            try
            {
                // Item1 and Item2 of the tuple are passed as the two dates in that order, so
                // callers must put the earlier bound in Item1 if the procedure expects that.
                dataReader = dbConnection.GetDataReader("proc_GetAnalystStatus", thisWeekDate.Item1, thisWeekDate.Item2);
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        var corpusItemAnswersInfo = new CorpusItemAnswersInfo();
                        corpusItemAnswersInfo.AnswerBy = dataReader["AnswerBy"].ConvertToString();
                        // Only AnswerBy, AnalyzedCount and Ranking are filled; ItemId and
                        // SubQuestionId stay at their defaults.
                        corpusItemAnswersInfo.AnalyzedCount = dataReader["AnalyzedCount"].ConvertToInt32();
                        corpusItemAnswersInfo.Ranking = dataReader["Ranking"].ConvertToInt32();
                        corpusItemAnswersInfos.Add(corpusItemAnswersInfo);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            return corpusItemAnswersInfos;
        }

        /// <summary>
        /// Saves the answers of a corpus item and then updates the status of its source.
        /// </summary>
        /// <param name="corpusItemAnswersInfos"></param>
        /// <param name="itemId"></param>
        public void SaveCorpusAnswers(List<CorpusItemAnswersInfo> corpusItemAnswersInfos,int itemId)
        {
            // The answer table is built before any database call, so an error while building it
            // happens before anything is written.
            DataTable corpusAnswersDT = GenerateCorpusAnswers(corpusItemAnswersInfos);
            var dbConnection = new DBConnection();
            List<KeyValuePair<string, DataTable>> dts = new List<KeyValuePair<string, DataTable>>();
            // The table goes under the parameter name "@CorpusAnswers", while scalar values travel
            // separately as name and string pairs.
            dts.Add(new KeyValuePair<string, DataTable>("@CorpusAnswers", corpusAnswersDT));
            List<KeyValuePair<string, string>> sqlParameters = new List<KeyValuePair<string, string>>();
            // itemId is sent as a string because this list only holds string values.
            sqlParameters.Add(new KeyValuePair<string, string>("@CorpusItemID", itemId.ConvertToString()));
            dbConnection.UpsertRecordUsingDataTables("proc_UpdateCorpusAnswers", dts, sqlParameters);
            // Runs only if the upsert returned without throwing. With no try here, a failed upsert
            // skips this status update and the exception reaches the caller.
            dbConnection.UpdateRecord("proc_UpdateCorpusSourceStatus", itemId);
        }

        /// <summary>
        /// This method is used to generate the datatable of corpus answers passed to the database.
        /// </summary>
        /// <param name="corpusItemAnswersInfos"></param>
        /// <returns>DataTable</returns>
        private DataTable GenerateCorpusAnswers(List<CorpusItemAnswersInfo> corpusItemAnswersInfos)
        {
            // Columns are added without a type, so each one takes DataColumn's default type of
            // string, and the int values set below are stored as text.
            using (DataTable dt = new DataTable("CorpusAnswers"))
            {
                dt.Columns.Add(new DataColumn("SubQuestionID"));
                dt.Columns.Add(new DataColumn("ItemAnswer"));
                dt.Columns.Add(new DataColumn("AnswerBy"));
                // Adds one row per answer in list order; an empty list gives a table that has the
                // three columns but no rows.
                foreach (CorpusItemAnswersInfo corpusItemAnswer in corpusItemAnswersInfos)
                {
                    DataRow dr = dt.NewRow();                    
                    // ItemId is not a column here; SaveCorpusAnswers sends the item id separately
                    // as @CorpusItemID.
                    dr["SubQuestionID"] = corpusItemAnswer.SubQuestionId;
                    dr["ItemAnswer"] = corpusItemAnswer.ItemAnswer;
                    dr["AnswerBy"] = corpusItemAnswer.AnswerBy;
                    dt.Rows.Add(dr);
                }
                return dt;
            }
        }
    }
}
