using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System.Collections.Generic;
using System.Linq;

namespace Brabefen.Cloud.Telemetry.Client.AppInsights
{
    public class TraceTelemetryFilter : ITelemetryProcessor
    {
        private const string SOURCE = "SourceName";

        private ITelemetryProcessor Next { get; set; }

        /// <summary>
        /// Context-specific filters. Note that these filters will just be ignored, if the context isn't provided on the configuration.
        /// </summary>
        public List<TraceSource> Sources { get; set; }

		public TraceTelemetryFilter(ITelemetryProcessor next)
        {
            // next will point to the next TelemetryProcessor in the chain.
            Next = next;
        }

        public void Process(ITelemetry item)
        {
            if(ShouldSend(item))
            {
                Next.Process(item);
            }
        }

        private bool ShouldSend(ITelemetry item)
        {
            var trace = item as TraceTelemetry;

            // If this isn't traced, just send it
            if (trace == null)
                return true;

            // If there's a context, see if it matches to a defined context to apply reduced severity filtering
            if(trace.Properties.ContainsKey(SOURCE) && trace.Properties[SOURCE] != null)
            {
                var source = Sources?.FirstOrDefault(s => s.Name.ToLowerInvariant() == trace.Properties[SOURCE].ToLowerInvariant());

                if(source != null)
                {
                    return (trace.SeverityLevel >= source.Severity);
                }
            }

            // If there's no context at all or the context isn't configured, just send it
            return true;
        }
    }

    public class TraceSource
    {
        public Microsoft.ApplicationInsights.DataContracts.SeverityLevel Severity { get; set; }

        public string Name { get; set; }
    }
}
