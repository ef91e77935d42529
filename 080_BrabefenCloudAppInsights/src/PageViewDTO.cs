/*
 * Describes one page view: the page name, its URL, how long it took and when, with string
 * properties and numeric metrics.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.AppInsights
{
    public class PageViewDTO
    {
        /// <summary>
        /// Only the name is set here. Url stays null and Duration stays zero until assigned.
        /// </summary>
        public PageViewDTO(string pageName)
        {
            Name = pageName;
            Properties = new Dictionary<string, string>();
            Metrics = new Dictionary<string, double>();
        }

        public TimeSpan Duration { get; set; }

        public string Name { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public Uri Url { get; set; }
        
        public IDictionary<string, string> Properties { get; private set; }

        public IDictionary<string, double> Metrics { get; private set; }
    }
}
