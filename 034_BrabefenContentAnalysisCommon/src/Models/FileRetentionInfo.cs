using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.ContentAnalysis.Common.Models
{
    /// <summary>
    /// Files Retention model
    /// </summary>
    [SqlTable("Files_Retention")]
    public class FileRetentionInfo : ITenantDataEntity
    {
        /// <summary>
        /// file Id
        /// </summary>
        [SqlKey()]
        public int FileId { get; set; }

        /// <summary>
        /// storage id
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
        /// file stored date
        /// </summary>
        public DateTime? Stored { get; set; }

        /// <summary>
        /// tenant name
        /// </summary>
        public string Tenant { get; set; }

        /// <summary>
        /// creation date
        /// </summary>
        public DateTime? Created { get; set; }

        /// <summary>
        /// last modified date
        /// </summary>
        [StorageIgnore]
        public DateTime? LastModified { get; set; }
    }
}
