/*
 * Reads dashboard figures for one tenant. Each method opens its own DBConnection, runs a single
 * stored procedure keyed by tenantId, and maps the reader's columns into a dictionary, a list or a
 * scalar. Using blocks dispose every reader before the method returns. Single-row methods return
 * an empty or default result when the procedure yields no rows, and list methods return an empty
 * list.
 */
using System.Collections.Generic;
using System.Data;
using Brabefen.Cloud.Scm.Common;
using Enumerations = Brabefen.Cloud.Scm.Common.Enumerations;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Data
{
    /// <summary>
    /// Data class for dsahboard
    /// </summary>
    public class DashboardData
    {
        #region GetFileAnalysisThresholdCount

        /// <summary>
        /// Get FileAnalysis Threshold Count
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public Dictionary<string, long> GetFileAnalysisThresholdCount(string tenantId)
        {
            DBConnection dbConnection = new DBConnection();

            Dictionary<string, long> thresholdCount = new Dictionary<string, long>();

            // The loop adds the same fixed keys for each row, and Dictionary.Add throws
            // ArgumentException on a repeated key. So only a result of at most one row completes
            // without error, and no rows gives an empty dictionary.
            using (IDataReader dataReader = dbConnection.GetDataReader("proc_WS_GetFileAnalysisThresholdCount", tenantId))
            {
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        // Keys come from ThresholdName values through ConvertToString, plus the
                        // literal FilesAnalyzed; callers look counts up by these names.
                        thresholdCount.Add(Enumerations.ThresholdName.Severe.ConvertToString(), dataReader["Severe"].ConvertToInt64());
                        thresholdCount.Add(Enumerations.ThresholdName.Moderate.ConvertToString(), dataReader["Moderate"].ConvertToInt64());
                        thresholdCount.Add(Enumerations.ThresholdName.Mild.ConvertToString(), dataReader["Mild"].ConvertToInt64());
                        thresholdCount.Add("FilesAnalyzed", dataReader["FilesAnalyzed"].ConvertToInt64());
                    }
                }
            }
            return thresholdCount;
        }
        #endregion

        #region GetLastJobAnalysisCount

        /// <summary>
        /// Get LastJob Analysis Info
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetLastJobAnalysisCount(string tenantId)
        {
            DBConnection dbConnection = new DBConnection();

            Dictionary<string, string> thresholdCount = new Dictionary<string, string>();

            using (IDataReader dataReader = dbConnection.GetDataReader("proc_WS_GetLastJobAnalysisCount", tenantId))
            {
                // Only the first row is read and any further rows are ignored; with no rows the
                // dictionary comes back empty.
                if (dataReader != null && dataReader.Read())
                {
                    // Keys here come from ToString() on the enum. Every value is stored as a
                    // string, including the end date, which ConvertToDateTimeFormat formats under
                    // LastScanningDate.
                    thresholdCount.Add(Enumerations.ThresholdName.Severe.ToString(), dataReader["SevereCount"].ConvertToString());
                    thresholdCount.Add(Enumerations.ThresholdName.Moderate.ToString(), dataReader["ModerateCount"].ConvertToString());
                    thresholdCount.Add(Enumerations.ThresholdName.Mild.ToString(), dataReader["MildCount"].ConvertToString());
                    thresholdCount.Add(Enumerations.ThresholdName.None.ToString(), dataReader["NoneCount"].ConvertToString());
                    thresholdCount.Add("LastScanningDate", dataReader["EndDate"].ConvertToDateTimeFormat());
                }
            }
            return thresholdCount;
        }
        #endregion

        #region GetAnalysisJobs

        /// <summary>
        /// Get AnalysisJobs
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public List<FileAnalysisJobInfo> GetAnalysisJobs(string tenantId)
        {
            DBConnection dbConnection = new DBConnection();
            List<FileAnalysisJobInfo> jobInfoList = new List<FileAnalysisJobInfo>();
            // Only TenantJobID is mapped, so every other FileAnalysisJobInfo property in these
            // entries keeps its default.
            using (IDataReader dataReader = dbConnection.GetDataReader("proc_WS_GetAnalysisJobs", tenantId))
            {
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        FileAnalysisJobInfo jobInfo = new FileAnalysisJobInfo();
                        jobInfo.TenantJobId = dataReader["TenantJobID"].ConvertToString();
                        
                        jobInfoList.Add(jobInfo);
                    }
                }
            }
            return jobInfoList;
        }

        #endregion

        #region GetSearchTermsCount

        /// <summary>
        /// Get search terms count
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public List<SubQuestionsInfo> GetSearchTermsCount(string tenantId)
        {
            DBConnection dbConnection = new DBConnection();
            List<SubQuestionsInfo> searchTermsCountList = new List<SubQuestionsInfo>();
            // Builds one SubQuestionsInfo per row, pairing the term text with its count, in the
            // order the procedure returns the rows.
            using (IDataReader dataReader = dbConnection.GetDataReader("proc_WS_GetSearchTermsCount", tenantId))
            {
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        SubQuestionsInfo subQuestionsInfo = new SubQuestionsInfo();
                        subQuestionsInfo.SearchTermsCount = dataReader["SearchTermCount"].ConvertToInt32();
                        subQuestionsInfo.Title = dataReader["SearchTerms"].ConvertToString();
                        searchTermsCountList.Add(subQuestionsInfo);
                    }
                }
            }
            return searchTermsCountList;
        }

        #endregion

        #region GetHighRiskSearchTermsCount

        /// <summary>
        /// Get HighRisk search terms count
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public Dictionary<string, long> GetHighRiskSearchTerms(string tenantId)
        {
            DBConnection dbConnection = new DBConnection();

            Dictionary<string, long> thresholdCount = new Dictionary<string, long>();

            using (IDataReader dataReader = dbConnection.GetDataReader("proc_WS_GetHighRiskSearchTermsCount", tenantId))
            {
                // Reads one row with two counts. With no rows both keys are absent rather than
                // zero, so callers must check before indexing.
                if (dataReader != null && dataReader.Read())
                {
                    thresholdCount.Add("HighRiskSearchTermsCount", dataReader["HighRiskSearchTermsCount"].ConvertToInt64());
                    thresholdCount.Add("NoRiskSearchTermsCount", dataReader["NoRiskSearchTermsCount"].ConvertToInt64());
                }
            }
            return thresholdCount;
        }
        #endregion

        #region GetRiskScore

        /// <summary>
        /// Get Risk Score
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public KeyValuePair<string, double> GetRiskScore(string tenantId,int scanSequence)
        {
            DBConnection dbConnection = new DBConnection();

            // tenantId and scanSequence are bound by position, so their order must match the
            // procedure's parameters.
            using (IDataReader dataReader = dbConnection.GetDataReader("proc_WS_GetRiskScore", tenantId, scanSequence))
            {
                if (dataReader != null)
                {
                    // The loop returns on its first row, so only that row counts; returning from
                    // inside the using block still disposes the reader.
                    while (dataReader.Read())
                    {
                        return new KeyValuePair<string, double>(dataReader["TenantJobID"].ConvertToString(), dataReader["RiskScore"].ConvertToDouble());
                    }
                }
            }
            // Reached only when no row was read. The default pair has a null key and a score of
            // 0.0, e.g. Key null, Value 0.
            return new KeyValuePair<string, double>();
        }
        #endregion

        #region GetScanCount

        /// <summary>
        /// Get Scan Count
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public int GetScanCount(string tenantId)
        {
            DBConnection dbConnection = new DBConnection();
            // Starts at 0 so that a tenant with no result row reports zero scans.
            int scanCount = 0;
            using (IDataReader dataReader = dbConnection.GetDataReader("proc_WS_GetScanCount", tenantId))
            {
                if (dataReader != null && dataReader.Read())
                {
                    scanCount = dataReader["ScanCount"].ConvertToInt32();
                }
            }
            return scanCount;
        }
        #endregion
    }
}
