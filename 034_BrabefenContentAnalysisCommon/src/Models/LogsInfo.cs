using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;

namespace Brabefen.ContentAnalysis.Common.Models
{
    /// <summary>
    /// Application log row written by proc_InsertLog
    /// </summary>
    [SqlTable("Logs")]
    public class LogsInfo : ITenantDataEntity
    {
        [SqlKey]
        public int LogId { get; set; }
        public DateTime LoggedDate { get; set; }
        public string ApplicationName { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
        public string InnerException { get; set; }
        public string LockHost { get; set; }
        [StorageIgnore]
        public string Tenant { get; set; }
        [StorageIgnore]
        public DateTime? Created { get; set; }
        [StorageIgnore]
        public DateTime? LastModified { get; set; }
    }
}
