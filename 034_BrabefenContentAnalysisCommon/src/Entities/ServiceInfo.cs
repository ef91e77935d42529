/*
 * Registered service: its name and endpoint, integer health and type codes, a request type and an
 * optional health date.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ServiceInfo
    {
        public int ServiceID { get; set; }
        public string ServiceName { get; set; }
        public string ServiceEndPoint { get; set; }
        public int ServiceHealth { get; set; }
        public string RequestType { get; set; }
        public DateTime? ServiceHealthDate { get; set; }
        public int ServiceType { get; set; }

    }
}
