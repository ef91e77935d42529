/*
 * Scheduled job row: code and state enums, custom fields text, created and scheduled times, a
 * deletion flag, an optional lease, and the controlling job, tenant job, tenant and core job Guid.
 */
using Brabefen.ContentAnalysis.Common.Enumerations;
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class JobsInfo
    {
        public Guid JobID { get; set; }
        public JobCode Code { get; set; }
        public string CustomFields { get; set; }
        public JobState State { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime ScheduleDate { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? LeaseExpiryDate { get; set; }
        /// <summary>
        /// ControllingJobId and CoreJobId are nullable Guids that link this job to other jobs.
        /// </summary>
        public Guid? ControllingJobId { get; set; }
        public string TenantJob { get; set; }
        public string Tenant { get; set; }
        public Guid? CoreJobId { get; set; }
    }
}
