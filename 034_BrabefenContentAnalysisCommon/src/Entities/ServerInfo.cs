/*
 * Server record: host name, IP address, an integer Active flag, an optional heartbeat, remarks,
 * and the tenant and tenant job IDs.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ServerInfo
    {
        public int ServerId { get; set; }
        public string HostName { get; set; }
        public string IPAddress { get; set; }
        public int Active { get; set; }
        public DateTime? HeartBeat { get; set; }
        public string Remarks { get; set; }
        public string TenantId { get; set; }
        public string TenantJobId { get; set; }
    }
}
