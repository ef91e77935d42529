/*
 * Sends telemetry events for metrics defined in a catalog. Each send looks the metric up by id
 * through the catalog client, builds an event named after the metric with its catalog fields as
 * properties, and hands it to the insights client's TrackEvent. The synchronous overloads block on
 * that async path. Both clients are required at construction, and disposal does nothing.
 */
using Brabefen.Cloud.AppInsights;
using Brabefen.Cloud.Metrics;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Telemetry.Client
{
    public class AppInsightsTelemetryClient : ITelemetryServiceClient, IDisposable
    {
        private readonly IAppInsightsClient _appInsightsClient;
        private readonly IMetricCatalogServiceClient _metricCatalogClient;

        public AppInsightsTelemetryClient(IAppInsightsClient appInsightsClient, IMetricCatalogServiceClient metricCatalogClient)
        {
            if (appInsightsClient == null)
            {
                throw new ArgumentNullException(nameof(appInsightsClient));
            }
            if (metricCatalogClient == null)
            {
                throw new ArgumentNullException(nameof(metricCatalogClient));
            }

            this._appInsightsClient = appInsightsClient;
            this._metricCatalogClient = metricCatalogClient;
        }

        public void Dispose()
        {
            return;
        }

        public async Task SendEventAsync(Guid metricId, IDictionary<string, string> extendedInfo = null)
        {
            // The lookup happens on every send, so each event reflects the catalog entry as it is
            // at send time.
            MetricCatalogEntryDTO metric = await _metricCatalogClient.GetMetricByIdAsync(metricId).ConfigureAwait(false);
            // An unknown id throws before any event is built or tracked.
            if (metric == null)
            {
                throw new InvalidOperationException(string.Format("Unable to find metric for id={0}", metricId));
            }

            EventDTO appInsightsEvent = GetEventDto(metric, extendedInfo);
            _appInsightsClient.TrackEvent(appInsightsEvent);
        }

        public void SendEvent(Guid metricId)
        {
            // Blocks until lookup and tracking finish; GetResult rethrows the original exception
            // rather than wrapping it.
            this.SendEventAsync(metricId).ConfigureAwait(false).GetAwaiter().GetResult();

            return;
        }

        public void SendEvent(Guid metricId, IDictionary<string, string> extendedInfo)
        {
            this.SendEventAsync(metricId, extendedInfo).ConfigureAwait(false).GetAwaiter().GetResult();

            return;
        }

        private static EventDTO GetEventDto(MetricCatalogEntryDTO metric, IDictionary<string, string> extendedInfo)
        {
            EventDTO appInsightsEvent = new EventDTO(metric.Name);
            appInsightsEvent.Properties.Add("AppId", metric.AppId.ToString());
            appInsightsEvent.Properties.Add("Description", metric.Description);
            // Enum.GetName stores the member name as text, or null when the value has no named
            // member.
            appInsightsEvent.Properties.Add("MetricType", Enum.GetName(metric.MetricType.GetType(), metric.MetricType));
            appInsightsEvent.Properties.Add("QualityOfService", Enum.GetName(metric.QualityOfService.GetType(), metric.QualityOfService));
            appInsightsEvent.Properties.Add("Units", metric.Units);

            if (extendedInfo != null)
            {
                // Placeholders take the form $$key$$; for example, the template "Failed on
                // $$host$$" with host = "a1" becomes "Failed on a1".
                string message = metric.MessageTemplate;
                foreach (KeyValuePair<string, string> pair in extendedInfo)
                {
                    string key = string.Format("$${0}$$", pair.Key);
                    message = message.Replace(key, pair.Value);
                    appInsightsEvent.Properties.Add(pair.Key, pair.Value);
                }
                // Message is added only when extendedInfo is non-null; an empty dictionary sends
                // the template unchanged.
                appInsightsEvent.Properties.Add("Message", message);
            }

            return appInsightsEvent;
        }
    }
}
