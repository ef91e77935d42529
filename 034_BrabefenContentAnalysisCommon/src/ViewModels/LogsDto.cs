/*
 * Presents one application log entry, copied field by field from a LogsInfo in the constructor.
 */
using Brabefen.ContentAnalysis.Common.Models;
using System;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    /// <summary>
    /// get and clear application error logs
    /// </summary>
    public class LogsDto
    {
        /// <summary>
        /// Key for the entry; the entity's LogId appears here under the name LogID.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public int LogID { get; set; }
        public DateTime LoggedDate { get; set; }
        public string ApplicationName { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
        public string InnerException { get; set; }
        public string LockHost { get; set; }

        /// <summary>
        /// Every instance is built from a LogsInfo, because no parameterless constructor exists; a
        /// null argument throws at the first read.
        /// </summary>
        public LogsDto(LogsInfo logInfo)
        {
            LogID = logInfo.LogId;
            LoggedDate = logInfo.LoggedDate;
            ApplicationName = logInfo.ApplicationName;
            Level = logInfo.Level;
            Message = logInfo.Message;
            Exception = logInfo.Exception;
            InnerException = logInfo.InnerException;
            LockHost = logInfo.LockHost;

        }
    }
}
