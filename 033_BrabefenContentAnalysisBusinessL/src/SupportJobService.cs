/*
 * Passes job requests straight through to the data layer: each method creates a fresh JobsData or
 * JobsHistoryData, forwards its arguments, and keeps nothing between calls. The two SubmitJob
 * overloads first build a JobsInfo, converting the name/value dictionary with CustomFieldsHelper
 * and stamping ScheduleDate with the current UTC time.
 */
namespace Brabefen.ContentAnalysis.BusinessLogic
{
    using Brabefen.ContentAnalysis.Data.SupportService;

    using System;
    using System.Collections.Generic;

    using SCommon = Brabefen.ContentAnalysis.Common;
    using SEntities = Brabefen.ContentAnalysis.Common.Entities;
    using SEnums = Brabefen.ContentAnalysis.Common.Enumerations;
    using SUtilities = Brabefen.ContentAnalysis.Utility;

    public class SupportJobService
    {
        /// <summary>
        /// This method calls JobsHistoryData class InsertJobHistory method to insert new JobHistory
        /// </summary>
        /// <param name="historyInfo"> Object of Job History Info model</param>
        public void InsertJobHistory(SEntities.JobsHistoryInfo historyInfo)
        {
            // A new data object is made for every call, so nothing is cached or reused across
            // calls.
            JobsHistoryData objJobsHistoryData = new JobsHistoryData();
            objJobsHistoryData.InsertJobHistory(historyInfo);
        }


        public void UpdateJobStatus(SEntities.JobsInfo jobsInfo)
        {
            JobsData jobsData = new JobsData();
            jobsData.UpdateJobStatus(jobsInfo);
        }


        public void SetStartDateAndEndDate(Guid jobId, DateTime date, bool isStartDate)
        {
            JobsData jobsData = new JobsData();
            // The flag and date go to JobsData unchanged; which of the two dates gets written is
            // decided there.
            jobsData.SetStartDateAndEndDate(jobId, date, isStartDate);
        }


        public bool IsDeletedJob(Guid jobId)
        {
            JobsData jobsData = new JobsData();
            return jobsData.IsDeletedJob(jobId);
        }


        public void UpdateSupendResumeJobs(Guid jobId, int jobStatus)
        {

            JobsData jobsData = new JobsData();
            // jobStatus is passed as a raw int with no check against any status enumeration here.
            jobsData.UpdateSupendResumeJobs(jobId, jobStatus);
        }


        /// <summary>
        /// This method calls JobsData class SubmitJob method to insert new Job
        /// </summary>
        /// <param name="code">Code for the Job to be inserted</param>
        /// <param name="customFieldsList">List of CustomField Name and Values</param>


        public void SubmitJob(SEnums.JobCode code, Dictionary<string, string> customFieldsList)
        {
            JobsData objJobsData = new JobsData();
            // Only Code, CustomFields and ScheduleDate are set; lease, tenant and core job fields
            // stay at their defaults.
            SEntities.JobsInfo jobInfo = new SEntities.JobsInfo()
            {
                Code = code,
                CustomFields = SUtilities.CustomFieldsHelper.AssignCustomFieldsValue(customFieldsList),
                ScheduleDate = DateTime.UtcNow
            };
            objJobsData.SubmitJob(jobInfo);
        }


        public void SubmitJob(
            SEnums.JobCode code,
            Dictionary<string, string> customFieldsList,
            DateTime? leaseExpiryDate,
            string caJobId,
            string tenantId,
            Guid corejobId)
        {
            JobsData objJobsData = new JobsData();
            // Same as the shorter overload plus lease, tenant and core job details; caJobId is
            // stored as TenantJob and tenantId as Tenant, and a corejobId of Guid.Empty becomes a
            // null CoreJobId, so callers pass Guid.Empty to mean no core job.
            SEntities.JobsInfo jobInfo = new SEntities.JobsInfo()
            {
                Code = code,
                CustomFields = SUtilities.CustomFieldsHelper.AssignCustomFieldsValue(customFieldsList),
                LeaseExpiryDate = leaseExpiryDate,
                TenantJob = caJobId,
                Tenant = tenantId,
                CoreJobId = (corejobId != Guid.Empty) ? corejobId : (Guid?)null,
                ScheduleDate = DateTime.UtcNow
            };
            
            objJobsData.SubmitJob(jobInfo);
        }
    }
}
