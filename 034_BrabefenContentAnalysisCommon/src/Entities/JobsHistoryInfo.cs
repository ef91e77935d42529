/*
 * A message and a stack trace recorded against a job, each with its own history Guid.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class JobsHistoryInfo
    {
        public Guid JobHistoryID { get; set; }
        public Guid JobID { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }
}
