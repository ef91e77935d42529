/*
 * Queue entry for one file to analyze: its identity, name, extension, profile, location, user,
 * parent, job Guids and tenant.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class FileQueueInfo : ICloneable
    {
        public int FileId { get; set; }
        public string FileName { get; set; }
        public string FileExtention { get; set; }
        public int ProfileId { get; set; }
        public string TenantFileId { get; set; }
        public string Username { get; set; }
        public string FileLocation { get; set; }
        public Guid? ConnectionId { get; set; }
        public string ImpersonateUserId { get; set; }
        public int? ParentFileId { get; set; }
        public Guid ControllingJobId { get; set; }
        public Guid CaJobId { get; set; }
        public string Tenant { get; set; }

        /// <summary>
        /// Shallow copy; every field is a value type or an immutable string, so changing the clone
        /// never affects the original.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }
}
