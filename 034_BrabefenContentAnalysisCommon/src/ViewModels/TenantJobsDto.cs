/*
 * Reports one tenant job with its statistics: the job ids and type, start and end times, parent
 * and child file counts, regex and high-risk search term matches, counts per severity from None to
 * Severe, counts per file outcome, and the modification stamps. The constructor copies each of
 * these from a TenantJobsInfo and turns only the job id into text.
 */
using Brabefen.ContentAnalysis.Common.Models;
using System;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    public class TenantJobsDto
    {

        /// <summary>
        /// The key is the job id as a string, not TenantJobId.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public string JobId { get; set; }
        public string TenantId { get; set; }
        public int JobType { get; set; }
        /// <summary>
        /// CreatedDate is not nullable, unlike the other dates.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public string TenantJobId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? LastFileAnalysedEndDate { get; set; }
        /// <summary>
        /// All counts are nullable and copied as they are, so a count the source leaves null stays
        /// null rather than becoming 0.
        /// </summary>
        public int? ParentFilesCount { get; set; }
        public int? ChildFilesCount { get; set; }
        public int? RegexMatchCount { get; set; }
        public int? HighRiskSearchTermsCount { get; set; }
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

        /// <summary>
        /// A null jobInfo throws on the first property read, and no other constructor exists.
        /// </summary>
        public TenantJobsDto(TenantJobsInfo jobInfo)
        {
            // Convert.ToString gives the text form of the entity's job id.
            JobId = Convert.ToString(jobInfo.JobId);
            TenantId = jobInfo.TenantId;
            JobType = jobInfo.JobType;
            CreatedDate = jobInfo.CreatedDate;
            TenantJobId = jobInfo.TenantJobId;
            StartDate = jobInfo.StartDate;
            EndDate = jobInfo.EndDate;
            LastFileAnalysedEndDate = jobInfo.LastFileAnalysedEndDate;
            ParentFilesCount = jobInfo.ParentFilesCount;
            ChildFilesCount = jobInfo.ChildFilesCount;
            RegexMatchCount = jobInfo.RegexMatchCount;
            HighRiskSearchTermsCount = jobInfo.HighRiskSearchTermsCount;
            NoneCount = jobInfo.NoneCount;
            MildCount = jobInfo.MildCount;
            ModerateCount = jobInfo.ModerateCount;
            SevereCount = jobInfo.SevereCount;
            ErrorFilesCount = jobInfo.ErrorFilesCount;
            UnableToReadCount = jobInfo.UnableToReadCount;
            PendingFilesCount = jobInfo.PendingFilesCount;
            SuccessFilesCount = jobInfo.SuccessFilesCount;
            UnableToDetermineCount = jobInfo.UnableToDetermineCount;
            LastModifiedDate = jobInfo.LastModifiedDate;
            LastStatisticsModifiedDate = jobInfo.LastStatisticsModifiedDate;
            TempLastStatisticsModifiedDate = jobInfo.TempLastStatisticsModifiedDate;
        }
    }
}
