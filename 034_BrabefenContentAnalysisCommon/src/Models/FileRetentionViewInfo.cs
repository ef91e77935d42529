using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.ContentAnalysis.Common.Models
{
    /// <summary>
    /// Files Retention View model
    /// </summary>
    [SqlTable("vw_Files_Retention")]
    public class FileRetentionViewInfo : ITenantDataEntity
    {
        /// <summary>
        /// file Id
        /// </summary>
        public int FileId { get; set; }

        /// <summary>
        /// storage Id
        /// </summary>
        public Guid StorageId { get; set; }

        /// <summary>
        /// file retention date
        /// </summary>
        public DateTime? FileRetention { get; set; }

        /// <summary>
        /// file matches retention date
        /// </summary>
        public DateTime? MatchesRetention { get; set; }

        /// <summary>
        /// file type
        /// </summary>
        public string FileType { get; set; }

        /// <summary>
        /// tenant name
        /// </summary>
        public string Tenant { get; set; }

        /// <summary>
        /// created date
        /// </summary>
        public DateTime? Created { get; set; }

        /// <summary>
        /// last modified date
        /// </summary>
        public DateTime? LastModified { get; set; }
    }
}
