using System;
using System.Runtime.Serialization;
using Brabefen.Cloud.Scm.Data.Models;
using System.ComponentModel.DataAnnotations;
using static System.String;

namespace Brabefen.Cloud.Scm.Portal.Controllers.ViewModels
{
    [DataContract]
    public class AnalysisJobDto
    {
        /// <summary>
        /// JobId
        /// </summary>
        [DataMember, Key]
        public Guid JobId { get; set; }

        /// <summary>
        /// Alphanumeric JobId.
        /// </summary>
        [DataMember]
        public string TenantJobId { get; set; }

        /// <summary>
        /// The date the job was added to the queue.
        /// </summary>
        [DataMember]
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// The date the job ended.
        /// </summary>
        [DataMember]
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// This records the execution time.
        /// </summary>
        [DataMember]
        public int? ExecutionTime { get; set; }

        /// <summary>
        /// The number of parent files.
        /// </summary>
        [DataMember]
        public int? ParentFilesCount { get; set; }

        /// <summary>
        /// The number of content scan matches.
        /// </summary>
        [DataMember]
        public int? ContentScanMatches { get; set; }

        /// <summary>
        /// The number of regex matches.
        /// </summary>
        [DataMember]
        public int? RegexMatchCount { get; set; }

        /// <summary>
        /// The Job Type
        /// </summary>
        [DataMember]
        public string JobType { get; set; }

        /// <summary>
        /// Converts the DTO representation of an analysis job to it's data representation.
        /// </summary>
        /// <returns></returns>
        public AnalysisJobInfo ToAnalysisJob()
        {
            return new AnalysisJobInfo
            {
                JobId = JobId,
                TenantJobId = TenantJobId,
                CreatedDate = CreatedDate,
                EndDate = EndDate,
                ExecutionTime = ExecutionTime,
                ParentFilesCount = ParentFilesCount,
                ContentScanMatches = ContentScanMatches,
                RegexMatchCount = RegexMatchCount
            };
        }

        /// <summary>
        /// Converts data representation of a Analysis Job to it's DTO Representation.
        /// </summary>
        /// <param name="jobInfo"></param>
        /// <returns></returns>
        public static AnalysisJobDto FromAnalysisJob(AnalysisJobInfo jobInfo)
        {
            return new AnalysisJobDto()
            {
                JobId = jobInfo.JobId,
                TenantJobId = jobInfo.TenantJobId,
                CreatedDate = jobInfo.CreatedDate,
                EndDate = jobInfo.EndDate,
                ExecutionTime = jobInfo.ExecutionTime,
                ParentFilesCount = jobInfo.ParentFilesCount,
                ContentScanMatches = jobInfo.ContentScanMatches,
                RegexMatchCount = jobInfo.RegexMatchCount
            };
        }
    }
}
