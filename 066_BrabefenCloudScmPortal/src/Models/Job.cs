using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Scm.Portal.Models
{
    [DataContract]
    public class Job
    {
        [DataMember, Key]
        public Guid JobId { get; set; }

        [DataMember]
        public string TenantJobId { get; set; }

        [DataMember]
        public string Submitted { get; set; }

        [DataMember]
        public string Completed { get; set; }

        [DataMember]
        public int ExecutionTime { get; set; }

        [DataMember]
        public int FileSubmitted { get; set; }

        [DataMember]
        public int ScoreMatchesCount { get; set; }

        [DataMember]
        public int RegexMatchesCount { get; set; }

        [DataMember]
        public int InProcessFileCount { get; set; }

        [DataMember]
        public int? ErrorCount { get; set; }

        [DataMember]
        public int? FilesAnalyzed { get; set; }

        [DataMember]
        public string FirstFileStarted { get; set; }

        [DataMember]
        public string LastFileUploaded { get; set; }

        [DataMember]
        public string FirstFileUploaded { get; set; }

        [DataMember]
        public string LastFileCompleted { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string JobStatus { get; set; }
    }
}
