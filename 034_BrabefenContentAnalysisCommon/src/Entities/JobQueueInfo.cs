/*
 * Queued job message: tenant job ID, core Guid, tenant, job type, correlation ID, reply queue,
 * user context and lease expiry.
 */
using Brabefen.ContentAnalysis.Common.Enumerations;
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class JobQueueInfo
    {
        public string TenantJobId { get; set; }
        public Guid CoreJobId { get; set; }
        public string Tenant { get; set; }
        public AnalysisJobType JobType { get; set; }
        public string CorrelationId { get; set; }
        public string ReplyQueue { get; set; }
        public string UserContext { get; set; }
        /// <summary>
        /// LeaseExpiryDate is nullable, so an entry may have no lease set.
        /// </summary>
        public DateTime? LeaseExpiryDate { get; set; }
    }
}
