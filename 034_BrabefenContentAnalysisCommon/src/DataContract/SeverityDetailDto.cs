using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Brabefen.ContentAnalysis.Common.Models;

namespace Brabefen.ContentAnalysis.Common.DataContract
{
    public class SeverityDetailDto
    {        
        /// <summary>
        /// Get/ set ScoreLevel value
        /// </summary>
        [Key]           
        public string ScoreLevel { get; set; }

        /// <summary>
        /// Get/ set file Id 
        /// </summary>
        public int FileId { get; set; }

        /// <summary>
        /// Get/ set file name
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Get/ set user name
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Get/ set tenant file id
        /// </summary>
        public string TenantFileId { get; set; }

        /// <summary>
        /// Get/ set tenant job id
        /// </summary>
        public string TenantJobId { get; set; }

        /// <summary>
        /// Get/ set end date
        /// </summary>
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Get/ set Score value
        /// </summary>
        public int? Score { get; set; }

        public SeverityDetailDto(SeverityDetailInfo jobInfo)
        {
            this.TenantJobId = jobInfo.TenantJobId;
            this.FileId = jobInfo.FileId;
            this.FileName = jobInfo.FileName;
            this.UserName = jobInfo.UserName;
            this.ScoreLevel = jobInfo.ScoreLevel;
            this.TenantFileId = jobInfo.TenantFileId;
            this.Score = jobInfo.Score;
            this.EndDate = jobInfo.EndDate;
        }

    }    

}
