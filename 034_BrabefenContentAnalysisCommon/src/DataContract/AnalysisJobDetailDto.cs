using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Brabefen.ContentAnalysis.Common.Models;

namespace Brabefen.ContentAnalysis.Common.DataContract
{
    [DataContract]
    public class AnalysisJobDetailDto
    {
        /// <summary>
        /// Gets or sets the tenant job identifier.
        /// </summary>
        /// <value>
        /// The tenant job identifier.
        /// </value>
        [DataMember]
        [Key]
        public string TenantJobId { get; set; }

        /// <summary>
        /// Gets or sets the file identifier.
        /// </summary>
        /// <value>
        /// The file identifier.
        /// </value>
        [DataMember]
        public int FileId { get; set; }

        /// <summary>
        /// Gets or sets the tenant file identifier.
        /// </summary>
        /// <value>
        /// The tenant file identifier.
        /// </value>
        [DataMember]
        public string TenantFileId { get; set; }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>
        /// The name of the file.
        /// </value>
        [DataMember]
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the score level.
        /// </summary>
        /// <value>
        /// The score level.
        /// </value>
        [DataMember]
        public string ScoreLevel { get; set; }

        /// <summary>
        /// Gets or sets the score.
        /// </summary>
        /// <value>
        /// The score.
        /// </value>
        [DataMember]
        public int? Score { get; set; }

        /// <summary>
        /// Gets or sets the analysis status.
        /// </summary>
        /// <value>
        /// The analysis status.
        /// </value>
        [DataMember]
        public string AnalysisStatus { get; set; }

        /// <summary>
        /// Gets or sets the content types.
        /// </summary>
        /// <value>
        /// The content types.
        /// </value>
        [DataMember]
        public string ContentTypes { get; set; }

        /// <summary>
        /// Gets or sets the name of the user.
        /// </summary>
        /// <value>
        /// The name of the user.
        /// </value>
        [DataMember]
        public string UserName { get; set; }

        public AnalysisJobDetailDto(AnalysisJobDetailInfo jobInfo)
        {
            this.FileId = jobInfo.FileId;
            this.TenantFileId = jobInfo.TenantFileId;
            this.FileName = jobInfo.FileName;
            this.ScoreLevel = jobInfo.ScoreLevel;
            this.Score = jobInfo.Score;
            this.AnalysisStatus = jobInfo.AnalysisStatus;
            this.ContentTypes = jobInfo.ContentTypes;
            this.TenantJobId = jobInfo.TenantJobId;
            this.UserName = jobInfo.UserName;
        }
    }

}
