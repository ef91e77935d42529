/*
 * Activity of a server on a job, with an integer job type, an optional heartbeat time and remarks.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ServerActivityInfo
    {
        public int ServerId { get; set; } 
        public Guid JobId { get; set; }
        public int JobType { get; set; } 
        public DateTime? HeartBeat { get; set; } 
        public String Remarks { get; set; } 
    }
}
