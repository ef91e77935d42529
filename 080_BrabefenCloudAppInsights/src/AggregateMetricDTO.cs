/*
 * Carries one pre-aggregated metric: a name with the count, sum, min, max and standard deviation
 * of its samples, plus a timestamp and string properties.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.AppInsights
{
    public class AggregateMetricDTO
    {
        /// <summary>
        /// Every statistic is set here. Count, Min, Max and StandardDeviation are nullable and can
        /// be cleared later, but Sum cannot. Timestamp keeps its default until assigned.
        /// </summary>
        public AggregateMetricDTO(string name, int count, double sum, double min, double max, double standardDeviation)
        {
            Name = name;
            Count = count;
            Sum = sum;
            Min = min;
            Max = max;
            StandardDeviation = standardDeviation;
            Properties = new Dictionary<string, string>();
        }

        public int? Count { get; set; }

        public double? Max { get; set; }

        public double? Min { get; set; }

        public string Name { get; set; }

        public double? StandardDeviation { get; set; }

        public double Sum { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public IDictionary<string, string> Properties { get; private set; }
    }
}
