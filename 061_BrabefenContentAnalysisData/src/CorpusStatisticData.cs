/*
 * Reads dashboard figures from stored procedures into CorpusStatisticInfo lists and into one
 * CorpusProcessStatusInfo, using a new DBConnection per call. The two list methods have the same
 * shape and differ only in the procedure they call and in the label they fill: Title for model
 * figures and AnswerBy for analyst figures. GetCorpusStatus reads a single summary row through
 * GetDataReaderUsingCommand. Each method logs exceptions and returns what it has so far, so a
 * failure shows up as empty or zero values.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;

namespace Brabefen.ContentAnalysis.Data
{
    public class CorpusStatisticData
    {
        /// <summary>
        /// GetCorpusModelStatistic
        /// </summary>
        /// <returns>List<CorpusStatisticInfo></returns>
        public List<CorpusStatisticInfo> GetCorpusModelStatistic(Tuple<DateTime,DateTime> filterDate)
        {
            var corpusStatisticInfos = new List<CorpusStatisticInfo>();
            IDataReader dataReader = null;
            var dbConnection = new DBConnection();
            try
            {
                // The tuple's Item1 and Item2 are passed as the two filter dates in that order.
                dataReader = dbConnection.GetDataReader("proc_GetModelAnalyzedData", filterDate.Item1, filterDate.Item2);
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        var corpusStatisticInfo = new CorpusStatisticInfo();
                        // Only Title is set as the label here; AnswerBy is left at its default,
                        // which is the reverse of GetCorpusUserStatistic.
                        corpusStatisticInfo.Title = dataReader["Title"].ConvertToString();
                        corpusStatisticInfo.TotalAnalyzed = dataReader["TotalAnalyzed"].ConvertToInt32();
                        corpusStatisticInfo.PresenceDetected = dataReader["PresenceDetected"].ConvertToInt32();
                        corpusStatisticInfo.PresenceNotDetected = dataReader["PresenceNotDetected"].ConvertToInt32();
                        corpusStatisticInfos.Add(corpusStatisticInfo);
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

            return corpusStatisticInfos;
        }

        /// <summary>
        /// GetCorpusUserStatistic
        /// </summary>
        /// <returns>List<CorpusStatisticInfo></returns>
        public List<CorpusStatisticInfo> GetCorpusUserStatistic(Tuple<DateTime, DateTime> filterDate)
        {
            var corpusStatisticInfos = new List<CorpusStatisticInfo>();
            IDataReader dataReader = null;
            var dbConnection = new DBConnection();
            try
            {
                // Takes the same date pair as the model statistics but calls the analyst
                // procedure, giving one entry per AnswerBy row.
                dataReader = dbConnection.GetDataReader("proc_GetAnalystData", filterDate.Item1, filterDate.Item2);
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        var corpusStatisticInfo = new CorpusStatisticInfo();
                        // AnswerBy is the label here, and Title stays at its default.
                        corpusStatisticInfo.AnswerBy = dataReader["AnswerBy"].ConvertToString();
                        corpusStatisticInfo.TotalAnalyzed = dataReader["TotalAnalyzed"].ConvertToInt32();
                        corpusStatisticInfo.PresenceDetected = dataReader["PresenceDetected"].ConvertToInt32();
                        corpusStatisticInfo.PresenceNotDetected = dataReader["PresenceNotDetected"].ConvertToInt32();
                        corpusStatisticInfos.Add(corpusStatisticInfo);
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

            return corpusStatisticInfos;
        }
        

        /// <summary>
        /// This method is used to get total remaining files and items and total files & items processed and partially processed
        /// </summary>
        /// <returns>CorpusProcessStatusInfo</returns>
        public CorpusProcessStatusInfo GetCorpusStatus()
        {
            CorpusProcessStatusInfo statisticPortal = new CorpusProcessStatusInfo();
            IDataReader dataReader = null;
            DBConnection dbConnection = new DBConnection();
            try
            {
                // Unlike the other readers, this uses GetDataReaderUsingCommand and sends no
                // parameters.
                dataReader = dbConnection.GetDataReaderUsingCommand("proc_GetCorpusProcessStatus");
                // Only the first row is read; when there are no rows, the object is returned with
                // every count at its default of zero.
                if (dataReader != null && dataReader.Read())
                {
                    statisticPortal.NoOfFilesPartiallyProcessed = dataReader["NoOfFilesPartiallyProcessed"].ConvertToInt32();
                    statisticPortal.NoOfFilesProcessed = dataReader["NoOfFilesProcessed"].ConvertToInt32();
                    // The property and column names differ: NoOfRemainingFiles is filled from
                    // NoOfFilesWaiting, and NoOfRemainingItems from NoOfItemsWaiting.
                    statisticPortal.NoOfRemainingFiles = dataReader["NoOfFilesWaiting"].ConvertToInt32();
                    statisticPortal.NoOfItemsProcessed = dataReader["NoOfItemsProcessed"].ConvertToInt32();
                    statisticPortal.NoOfRemainingItems = dataReader["NoOfItemsWaiting"].ConvertToInt32();
                    statisticPortal.NoOfItemsPartiallyProcessed = dataReader["NoOfItemsPartiallyProcessed"].ConvertToInt32();
                }
                // Returning from inside the try still runs the finally block, so the reader is
                // closed before the caller gets the result.
                return statisticPortal;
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
            // Reached only after a logged exception, so the returned object may be partly filled
            // if the error happened midway through the row.
            return statisticPortal;
        }
    }
}
