/*
 * Compact status snapshot of a job run, holding the same state, counter and timing fields as
 * JobDetailsDTO without its definition data, metrics, journal or routes.
 */
using System;

namespace Brabefen.Cloud.Client.JobService.Models
{
    public class JobStatusDTO
    {
        public Guid id { get; set; }

        public Guid definitionId { get; set;  }

        public string verb { get; set; }

        public string state { get; set; }

        public string lastWarning { get; set; }

        public string lastError { get; set; }

        public int warningCount { get; set; }

        public int errorCount { get; set; }

        public DateTimeOffset? started { get; set; }

        public DateTimeOffset? completed { get; set; }

        public DateTimeOffset? scheduledFor { get; set; }
    }
}
