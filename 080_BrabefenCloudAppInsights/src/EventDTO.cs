/*
 * Names one custom event and carries string properties and numeric metrics for it. The constructor
 * starts both maps empty, and Timestamp keeps its default until assigned.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.AppInsights
{
    public class EventDTO
    {
        public EventDTO(string name)
        {
            Name = name;
            Properties = new Dictionary<string, string>();
            Metrics = new Dictionary<string, double>();
        }

        public string Name { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public IDictionary<string, string> Properties { get; private set; }

        public IDictionary<string, double> Metrics { get; private set; }
    }
}
