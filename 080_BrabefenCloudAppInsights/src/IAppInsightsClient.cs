/*
 * Defines a telemetry client with one Track method per telemetry kind, each taking the matching
 * object. Events, exceptions, page views and traces also have string or exception shortcuts, and
 * the client offers Flush and an IsEnabled check.
 */
using System;

namespace Brabefen.Cloud.AppInsights
{
    public interface IAppInsightsClient
    {
        void Flush();

        bool IsEnabled();

        void TrackAvailability(AvailabilityDTO availability);

        void TrackDependency(DependencyDTO dependency);

        void TrackEvent(EventDTO @event);

        void TrackEvent(string eventName);

        void TrackException(Exception exception);

        void TrackException(ExceptionDTO exception);

        void TrackMetrics(AggregateMetricDTO aggregateMetric);

        void TrackPageView(PageViewDTO pageView);

        void TrackPageView(string name);

        void TrackRequest(RequestDTO request);

        void TrackTrace(string message, SeverityLevel severityLevel);

        void TrackTrace(TraceDTO trace);
    }
}
