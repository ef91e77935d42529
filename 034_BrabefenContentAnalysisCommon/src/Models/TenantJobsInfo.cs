/*
 * Tenant-scoped job row that SqlTable maps to vw_Tenant_Jobs; it implements ITenantDataEntity and
 * holds the job identity, type, timing, file counts by severity and status, and modification times
 * for the job and its statistics.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.ContentAnalysis.Common.Models
{
    [SqlTable("vw_Tenant_Jobs")]
    public class TenantJobsInfo : ITenantDataEntity
    {
        public Guid JobId { get; set; }
        public string TenantId { get; set; }
        /// <summary>
        /// JobType is a raw int here, whereas JobQueueInfo and FileAnalysisInfo use the
        /// AnalysisJobType enum.
        /// </summary>
        public int JobType { get; set; }
        public DateTime CreatedDate { get; set; }
        public string TenantJobId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? LastFileAnalysedEndDate { get; set; }
        /// <summary>
        /// Every count is nullable, so a missing count reads as null rather than 0.
        /// </summary>
        public int? ParentFilesCount { get; set; }
        public int? ChildFilesCount { get; set; }
        public int? RegexMatchCount { get; set; }
        public int? HighRiskSearchTermsCount { get; set; }
        /// <summary>
        /// NoneCount through SevereCount cover the same four levels that ReportDetailInfo counts.
        /// </summary>
        public int? NoneCount { get; set; }
        public int? MildCount { get; set; }
        public int? ModerateCount { get; set; }
        public int? SevereCount { get; set; }
        public int? ErrorFilesCount { get; set; }
        public int? UnableToReadCount { get; set; }
        public int? PendingFilesCount { get; set; }
        public int? SuccessFilesCount { get; set; }
        public int? UnableToDetermineCount { get; set; }
        public DateTime? LastModifiedDate { get; set; }
        public DateTime? LastStatisticsModifiedDate { get; set; }
        public DateTime? TempLastStatisticsModifiedDate { get; set; }
        public string Tenant { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? LastModified { get; set; }
    }
}
