/*
 * Describes the result of one availability check: its name, when it ran, how long it took, where
 * it ran, whether it passed and an optional message. String properties and numeric metrics can be
 * attached.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.AppInsights
{
    public class AvailabilityDTO
    {
        /// <summary>
        /// The message is null when omitted. Id is not set here and stays null until a caller
        /// assigns it.
        /// </summary>
        public AvailabilityDTO(string name, DateTimeOffset timeStamp, TimeSpan duration, string runLocation, bool success, string message= null)
        {
            Name = name;
            Timestamp = timeStamp;
            Duration = duration;
            RunLocation = runLocation;
            Success = success;
            Message = message;
            Properties = new Dictionary<string, string>();
            Metrics = new Dictionary<string, double>();
        }

        public string Id { get; set; }

        public TimeSpan Duration { get; set; }

        public string Message { get; set; }

        public string Name { get; set; }

        public IDictionary<string, string> Properties { get; private set; }

        public IDictionary<string, double> Metrics { get; private set; }

        public string RunLocation { get; set; }

        public bool Success { get; set; }

        public DateTimeOffset Timestamp { get; set; }
    }
}
