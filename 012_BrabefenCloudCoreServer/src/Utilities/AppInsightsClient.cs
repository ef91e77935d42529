using System;
using System.Diagnostics;
using Brabefen.Cloud.AppInsights;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Writes the telemetry of the core (traces, exceptions, events, metrics ...) to the process's
    /// System.Diagnostics trace listeners, one JSON line per item.
    /// </summary>
    public class AppInsightsClient : IAppInsightsClient
    {
        public void Flush() => Trace.Flush();

        public bool IsEnabled() => Trace.Listeners.Count > 0;

        public void TrackAvailability(AvailabilityDTO availability) => Write("Availability", availability);

        public void TrackDependency(DependencyDTO dependency) => Write("Dependency", dependency);

        public void TrackEvent(EventDTO @event) => Write("Event", @event);

        public void TrackEvent(string eventName) => Write("Event", new { Name = eventName });

        public void TrackException(Exception exception) => Write("Exception", new { Type = exception?.GetType().FullName, exception?.Message, exception?.StackTrace });

        public void TrackException(ExceptionDTO exception) => Write("Exception", exception);

        public void TrackMetrics(AggregateMetricDTO aggregateMetric) => Write("Metric", aggregateMetric);

        public void TrackPageView(PageViewDTO pageView) => Write("PageView", pageView);

        public void TrackPageView(string name) => Write("PageView", new { Name = name });

        public void TrackRequest(RequestDTO request) => Write("Request", request);

        public void TrackTrace(string message, SeverityLevel severityLevel) => TrackTrace(new TraceDTO(message, severityLevel));

        public void TrackTrace(TraceDTO trace)
        {
            if (trace == null) return;
            Write("Trace/" + trace.SeverityLevel, trace);
        }

        private static void Write(string kind, object item)
        {
            if (item == null) return;
            string json;
            try { json = JsonConvert.SerializeObject(item); }
            catch (JsonException) { json = item.ToString(); }
            Trace.WriteLine(json, kind);
        }
    }
}
