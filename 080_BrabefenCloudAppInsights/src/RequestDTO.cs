/*
 * Describes one handled request: its name, start time, duration, response code and success, with
 * an optional id, source and URL, plus string properties and numeric metrics.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.AppInsights
{
    public class RequestDTO
    {
        /// <summary>
        /// The startTime is stored as Timestamp. Id, Source and Url stay null until a caller sets
        /// them. Success is nullable but always set here, so only later code can clear it.
        /// </summary>
        public RequestDTO(string name, DateTimeOffset startTime, TimeSpan duration, string responseCode, bool success)
        {
            Name = name;
            Timestamp = startTime;
            Duration = duration;
            ResponseCode = responseCode;
            Success = success;
            Metrics = new Dictionary<string, double>();
            Properties = new Dictionary<string, string>();
        }

        public TimeSpan Duration { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string ResponseCode { get; set; }

        public string Source { get; set; }

        public bool? Success { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public Uri Url { get; set; }

        public IDictionary<string, string> Properties { get; private set; }

        public IDictionary<string, double> Metrics { get; private set; }
    }
}
