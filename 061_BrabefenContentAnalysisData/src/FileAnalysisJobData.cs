/*
 * Two job-database calls. DeleteJobsByJobIds runs one delete procedure inside an explicit
 * transaction, and GetFileTenancy reads a file's tenant and user name through a non-transactional
 * connection that has a retry policy.
 */
using Brabefen.ContentAnalysis.Utility;
using System;

namespace Brabefen.ContentAnalysis.Data
{
    /// <summary>
    /// FileAnalysisJobData methods
    /// </summary>
    public class FileAnalysisJobData
    {
        /// <summary>
        /// Deletes jobs by job ids
        /// </summary>
        public void DeleteJobsByJobIds(string tenantId, string tenantJobIds)
        {
            // A transactional connection has no retry policy, so any SqlException here surfaces
            // after a single attempt.
            var dbConnection = new DBConnection(isTransactionEnabled: true);
            try
            {
                dbConnection.DeleteRecordUsingCommand("proc_WS_DeleteJobsByJobID", tenantId, tenantJobIds);
                dbConnection.CommitTransaction();
            }
            catch (Exception ex)
            {
                // Rolls back before logging and rethrowing; the finally block then closes the
                // connection whether or not the delete committed.
                dbConnection.RollbackTransaction();
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                dbConnection.CloseConnection();
            }
        }

        /// <summary>
        /// Returns tenantId and username for specified fileId
        /// </summary>
        public Tuple<string, string> GetFileTenancy(int fileId)
        {
            var dbConnection = new DBConnection();
            using (var reader = dbConnection.GetDataReaderUsingCommand("proc_WS_GetFileTenancy", fileId))
            {
                // Only the first row is read; when there is no row or the reader is null, the
                // method returns null.
                if (reader != null && reader.Read())
                {
                    return new Tuple<string, string>(item1: reader["TenantID"].ConvertToString(), item2: reader["UserName"].ConvertToString());
                }
            }

            return null;
        }
    }
}
