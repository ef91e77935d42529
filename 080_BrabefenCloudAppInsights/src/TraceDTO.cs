/*
 * Holds one trace message with its severity, timestamp and string properties. Also defines the
 * five severity levels, from Verbose to Critical, that traces and exceptions share.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.AppInsights
{
    public class TraceDTO
    {
        public TraceDTO(string message, SeverityLevel severityLevel)
        {
            Message = message;
            SeverityLevel = severityLevel;
            Properties = new Dictionary<string, string>();
        }

        public string Message { get; set; }

        public SeverityLevel SeverityLevel { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public IDictionary<string, string> Properties { get; private set; }
    }

    /// <summary>
    /// Values follow declaration order, from Verbose = 0 up to Critical = 4.
    /// </summary>
    public enum SeverityLevel
    {
        Verbose,
        Information,
        Warning,
        Error,
        Critical
    }
}
