using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Data;
using System.Collections.Generic;
using System;

namespace Brabefen.Cloud.Scm.BusinessLogic
{
    /// <summary>
    /// Class containing the logic for File analysis job.
    /// </summary>
    public class FileAnalysisJobService
    {
        /// <summary>
        /// This function returns the job history details for job summary page.
        /// </summary>
        /// <param name="tenantId">tenant id</param>
        /// <param name="skipRecords">no of records to skip</param>
        /// <param name="topRecords">top records or page size</param>
        /// <returns>List of FileAnalysisJobInfo</returns>
        public List<FileAnalysisJobInfo> GetJobHistory(string tenantId, int skipRecords, int topRecords)
        {
            FileAnalysisJobData jobDataAccecss = new FileAnalysisJobData();
            return jobDataAccecss.GetJobHistory(tenantId, skipRecords, topRecords);            
        }

        /// <summary>
        /// This function returns the job details for job details page.
        /// </summary>
        /// <param name="jobId">job id</param>
        /// <param name="userName">userName</param>
        /// <returns>FileAnalysisJobInfo</returns>
        public FileAnalysisJobInfo GetJobDetail(Guid jobId, string userName)
        {
            FileAnalysisJobData jobDataAccecss = new FileAnalysisJobData();
            return jobDataAccecss.GetJobDetail(jobId, userName);
        }

        /// <summary>
        /// This function returns the job count of current tenant.
        /// </summary>
        /// <param name="tenantId">tenant id</param>
        /// <returns>int expression</returns>
        public int GetJobCount(string tenantId)
        {
            FileAnalysisJobData jobDataAccecss = new FileAnalysisJobData();
            return jobDataAccecss.GetJobCount(tenantId);
        }
    }
}
