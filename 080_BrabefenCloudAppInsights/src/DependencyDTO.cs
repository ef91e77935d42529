/*
 * Records one call from the application to a dependency: its type, target, name and call data,
 * with timing, result code and outcome when known. Both public constructors chain to the private
 * one that creates the empty property and metric maps, so those maps are never null after
 * construction.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.AppInsights
{
    public class DependencyDTO
    {
        /// <summary>
        /// Private, so every instance also gets its type, target, name and data from a public
        /// constructor.
        /// </summary>
        private DependencyDTO()
        {
            Metrics = new Dictionary<string, double>();
            Properties = new Dictionary<string, string>();
        }

        /// <summary>
        /// Leaves Timestamp, Duration and ResultCode at their defaults. Success stays null, so "not
        /// set" stays distinct from false.
        /// </summary>
        public DependencyDTO(string dependencyType, string target, string dependencyName, string data)
            : this()
        {
            DependencyType = dependencyType;
            Target = target;
            Name = dependencyName;
            Data = data;
        }

        public DependencyDTO(string dependencyType, string target, string dependencyName, string data, DateTimeOffset startTime, TimeSpan duration, string resultCode, bool success)
            : this()
        {
            DependencyType = dependencyType;
            Target = target;
            Name = dependencyName;
            Data = data;
            Timestamp = startTime;
            Duration = duration;
            ResultCode = resultCode;
            Success = success;
        }

        public string Data { get; set; }

        public TimeSpan Duration { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public IDictionary<string, string> Properties { get; private set; }

        public IDictionary<string, double> Metrics { get; private set; }

        public string ResultCode { get; set; }

        public bool? Success { get; set; }

        public string Target { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public string DependencyType { get; set; }
    }
}
