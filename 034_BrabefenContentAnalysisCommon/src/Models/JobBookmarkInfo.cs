using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;
using System.ComponentModel.DataAnnotations;

namespace Brabefen.ContentAnalysis.Common.Models
{
    /// <summary>
    /// Jobs Bookmark model
    /// </summary>
    [SqlTable("JobsBookmark")]
    public class JobBookmarkInfo : ITenantDataEntity
    {
        /// <summary>
        /// job id
        /// </summary>
        [SqlKey()]
        public Guid JobId { get; set; }

        /// <summary>
        /// bookmark code
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// bookmark object
        /// </summary>
        [StorageIgnore]
        public object BookmarkStateObj { get; set; }

        /// <summary>
        /// bookmark state
        /// </summary>
        public string BookmarkState { get; set; }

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
