/*
 * Job count for each tenant, with a tenant job ID and an optional number of available jobs.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class TenatWiseJobInfo
    {
        public string TenantId { get; set; }
        public string TenantJobId { get; set; }
        public int Count { get; set; }
        public int? AvailableJobs { get; set; }
    }
}
