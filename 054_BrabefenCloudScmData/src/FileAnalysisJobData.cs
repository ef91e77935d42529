/*
 * Loads file-analysis job records: a page of job history for a tenant, one job's details, a job
 * count and one file's details. Each method opens its own DBConnection, runs one stored procedure
 * with positional parameters, and maps reader columns onto FileAnalysisJobInfo or FileInfo. The
 * history, detail and file methods log any exception and rethrow it. The single-record methods
 * return a default-filled object rather than null when no row comes back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Data
{
    /// <summary>
    /// FileAnalysisJobData
    /// </summary>
    public class FileAnalysisJobData
    {
        #region GetJobHistory

        /// <summary>
        /// GetJobHistory.
        /// </summary>
        /// <param name="tenantId">tenantId passed as parameter</param>
        /// <param name="skipRecords">skipRecords passed as parameter</param>
        /// <param name="topRecords">topRecords passed as parameter</param> 
        /// <returns>returns jobInfoList object as collection</returns>               
        public List<FileAnalysisJobInfo> GetJobHistory(string tenantId, int skipRecords, int topRecords)
        {
            List<FileAnalysisJobInfo> jobInfoList = new List<FileAnalysisJobInfo>();

            DBConnection dbConnection = new DBConnection();

            try
            {

                // tenantId, skipRecords and topRecords are bound in that order, so the paging
                // window is applied inside the procedure, not in this loop.
                using (IDataReader dataReader = dbConnection.GetDataReader("proc_GetFileAnalysisJobHistory", tenantId, skipRecords, topRecords))
                {
                    if (dataReader != null)
                    {
                        while (dataReader.Read())
                        {
                            FileAnalysisJobInfo jobInfo = new FileAnalysisJobInfo();
                            jobInfo.JobId = dataReader["JobID"].ConvertToGuid();
                            jobInfo.TenantJobId = dataReader["TenantJobID"].ConvertToString();
                            // Completed goes through the nullable conversion, unlike Submitted, so
                            // the property can hold no value.
                            jobInfo.Submitted = dataReader["Submitted"].ConvertToDateTime();
                            jobInfo.Completed = dataReader["Completed"].ConvertToNullableDateTime();
                            jobInfo.ExecutionTime = dataReader["ExecutionTime"].ConvertToInt32();
                            jobInfo.FileSubmitted = dataReader["FileSubmitted"].ConvertToInt32();
                            // The two match counts come from the ContentScanMatches and
                            // RegexMatches columns of the history result.
                            jobInfo.ScoreMatchesCount = dataReader["ContentScanMatches"].ConvertToInt32();
                            jobInfo.RegexMatchesCount = dataReader["RegexMatches"].ConvertToInt32();
                            jobInfoList.Add(jobInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return jobInfoList;
        }
        #endregion

        #region GetJobDetail

        /// <summary>
        /// GetJobDetail.
        /// </summary>
        /// <param name="jobId">id of the job</param>
        /// <param name="userName">id of the user</param> 
        /// <returns></returns>
        public FileAnalysisJobInfo GetJobDetail(Guid jobId, string userName)
        {
            // Created before the query, so a missing job yields a default-filled object rather
            // than null, and a null check cannot tell the two cases apart.
            FileAnalysisJobInfo jobInfo = new FileAnalysisJobInfo();
            DBConnection dbConnection = new DBConnection();

            try
            {

                // jobId and userName are both sent to the procedure. With no matching row nothing
                // is copied, not even userName.
                using (IDataReader dataReader = dbConnection.GetDataReader("proc_GetJobDetail", jobId, userName))
                {
                    if (dataReader != null && dataReader.Read())
                    {
                        jobInfo.TenantJobId = dataReader["TenantJobID"].ConvertToString();
                        jobInfo.ScoreMatchesCount = dataReader["ContentScanMatches"].ConvertToInt32();
                        // This procedure's column is read as RegexMatchs, while the history method
                        // reads RegexMatches, so each read must keep its own name.
                        jobInfo.RegexMatchesCount = dataReader["RegexMatchs"].ConvertToInt32();
                        jobInfo.InProcessFileCount = dataReader["TotalInProcessFileCount"].ConvertToInt32();
                        jobInfo.ErrorCount = dataReader["TotalFileErrorCount"].ConvertToInt32();
                        jobInfo.FileSubmitted = dataReader["FileSubmitted"].ConvertToInt32();
                        // The four file timestamps each use a nullable conversion, so any one of
                        // them can be empty without affecting the others.
                        jobInfo.FirstFileStarted = dataReader["FirstFileStarted"].ConvertToNullableDateTime();
                        jobInfo.LastFileUploaded = dataReader["LastFileUploaded"].ConvertToNullableDateTime();
                        jobInfo.FirstFileUploaded = dataReader["FirstFileUploaded"].ConvertToNullableDateTime();
                        jobInfo.LastFileCompleted = dataReader["LastFileCompleted"].ConvertToNullableDateTime();
                        jobInfo.FilesAnalyzed = dataReader["TotalAnalyzedFileCount"].ConvertToInt32();
                        jobInfo.UserName = userName;
                        jobInfo.JobStatus = dataReader["JobStatus"].ConvertToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return jobInfo;
        }
        #endregion

        /// <summary>
        /// Get Job Count for tenant
        /// </summary>
        /// <param name="tenantId">tenant Id for job count</param>
        /// <returns>Job count</returns>
        public int GetJobCount(string tenantId)
        {
            DBConnection dbConnection = new DBConnection();
            // No try/catch wraps this call, so errors from GetValue reach the caller without being
            // logged; a null scalar is handled by ConvertToInt32.
            return dbConnection.GetValue("proc_WS_GetJobCount", tenantId).ConvertToInt32();
        }

        #region GetFileDetails

        /// <summary>
        /// get file details
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="tenantId">tenant the file must belong to</param>
        /// <returns></returns>
        public FileInfo GetFileDetails(int fileId, string tenantId)
        {
            DBConnection dbConnection = new DBConnection();
            FileInfo fileInfo = new FileInfo();
            // FileId is set before the query so the returned object carries the requested id even
            // when no row matches.
            fileInfo.FileId = fileId;
            try
            {
                // tenantId is passed along with fileId. When no row comes back, only FileId is
                // filled.
                using (IDataReader dataReader = dbConnection.GetDataReader("proc_WS_GetFileDetails", fileId, tenantId))
                {
                    if (dataReader != null && dataReader.Read())
                    {
                        fileInfo.TenantFileId = dataReader["TenantFileID"].ConvertToString();
                        // Score goes through the nullable conversion, so the property can stay
                        // empty instead of taking a number.
                        fileInfo.Score = dataReader["Score"].ConvertToNullableInt32();
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
                throw;
            }

            return fileInfo;
        }

        #endregion
    }
}
