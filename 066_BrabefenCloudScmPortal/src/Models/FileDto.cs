using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Brabefen.Cloud.Scm.Common.Enumerations;

namespace Brabefen.Cloud.Scm.Portal.Models
{
    [DataContract]
    public class FileDto
    {
        [DataMember, Key]
        public int FileId { get; set; }

        [DataMember]
        public Guid? JobId { get; set; }

        [DataMember]
        public byte[] FileStream { get; set; }

        [DataMember]
        public string FileType { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string TenantFileId { get; set; }

        [DataMember]
        public int? Score { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public FileAnalysisStatus? AnalysisStatus { get; set; }

        [DataMember]
        public DateTime? StartDate { get; set; }

        [DataMember]
        public DateTime? EndDate { get; set; }

        [DataMember]
        public DateTime? CreatedDate { get; set; }

        [DataMember]
        public int? ParentFileId { get; set; }

        [DataMember]
        public Guid? ConnectionId { get; set; }

        [DataMember]
        public Guid? ControllingJobId { get; set; }

        [DataMember]
        public byte[] HashValue { get; set; }

        [DataMember]
        public string ImpersonateUserId { get; set; }

        [DataMember]
        public int? ProfileId { get; set; }
    }
}
