/*
 * Holds one alert as shown in search results: its guid, trigger type, time, subject, last modified
 * date, expired flag and web application name. The constructor copies all seven values, and
 * because the setters are public, callers can still change them afterwards.
 */
using System;
namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class SearchAlertResult
    {
        public System.Guid AlertGuid { get; set; }
        public AlertTriggerType AlertTriggerType { get; set; }
        public DateTime AlertDatetime { get; set; }
        public string Subject { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public bool IsExpired { get; set; }
        public string WebApplicationName { get; set; }
        /// <summary>
        /// Constructor
        /// </summary>
        public SearchAlertResult(System.Guid alertGuid, AlertTriggerType alertTriggerType, System.DateTime alertDatetime, string subject, System.DateTime lastModifiedDate, bool isExpired, string webApplicationName)
        {
           AlertGuid = alertGuid;
           this.AlertTriggerType = alertTriggerType;
           AlertDatetime = alertDatetime;
           Subject = subject;
           LastModifiedDate = lastModifiedDate;
           IsExpired = isExpired;
           WebApplicationName = webApplicationName;
        }
    }
}
