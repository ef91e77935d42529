/*
 * Lists a tenant job with its tenant job id and status, built from a TenantwiseJobInfo.
 */
using Brabefen.ContentAnalysis.Common.Models;
using System;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// Get list of running and started jobs
    /// </summary>
    public class TenantwiseJobsDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public string JobId { get; set; }

        public string TenantJobId { get; set; }

        public string Status { get; set; }

        public TenantwiseJobsDto(TenantwiseJobInfo jobInfo)
        {
            // The Guid job id becomes its 36-character hyphenated text form, with hex digits
            // grouped 8-4-4-4-12.
            JobId = Convert.ToString(jobInfo.JobId);
            TenantJobId = jobInfo.TenantJobId;
            Status = jobInfo.Status;
        }
    }
}
