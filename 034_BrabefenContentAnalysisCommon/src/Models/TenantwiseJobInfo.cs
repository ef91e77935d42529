using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.ContentAnalysis.Common.Models
{
    /// <summary>
    /// Tenant wise jobs model
    /// </summary>
    [SqlTable("vw_Tenantwise_Jobs")]
    public class TenantwiseJobInfo : ITenantDataEntity
    {
        /// <summary>
        /// job id
        /// </summary>
        public Guid JobId { get; set; }

        /// <summary>
        /// Tenant Job ID
        /// </summary>
        public string TenantJobId { get; set; }

        /// <summary>
        /// job status
        /// </summary>
        public string Status { get; set; }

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
        public DateTime? LastModified { get; set; }
    }
}
