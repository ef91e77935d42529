namespace Brabefen.ContentAnalysis.Data.SupportService
{
    using System;
    using Common.Entities;
    using Utility;

    /// <summary>
    /// To carry out job history operations.
    /// </summary>
    public class JobsHistoryData
    {
        /// <summary>
        /// Inserts the job history.
        /// </summary>
        /// <param name="historyInfo">The history.</param>
        public void InsertJobHistory(JobsHistoryInfo historyInfo)
        {
            DBConnection conn = new DBConnection();
            try
            {
                conn.InsertRecord("proc_SS_InsertJobHistory", historyInfo.JobID, historyInfo.Message, historyInfo.StackTrace);
            }
            catch(Exception exp)
            {
                Logger.Instance.Error(exp);
            }
        }
    }
}
