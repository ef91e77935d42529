using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Metrics;

namespace Brabefen.Cloud.Telemetry
{
    /// <summary>
    /// Default PreEmptive telemetry service client creation implementation
    /// </summary>
    public class PreEmptiveTelemetryServiceClientFactory : IPreEmptiveTelemetryServiceClientFactory
    {
        /// <summary>
        /// Shared by every client this factory creates.
        /// </summary>
        private readonly IMetricCatalogServiceClient _metricCatalogServiceClient;

        /// <summary>
        /// Constructs a new factory that uses the given metric catalog service client.
        /// </summary>
        public PreEmptiveTelemetryServiceClientFactory(IMetricCatalogServiceClient metricCatalogClient)
        {
            // Rejected early so a null catalogue client fails here rather than on each
            // CreateClient call.
            Guard.ArgumentNotNull(metricCatalogClient, "metricCatalogClient");
            this._metricCatalogServiceClient = metricCatalogClient;
        }

        /// <summary>
        /// Each call builds a new client, which immediately starts its own PreEmptive session;
        /// callers should dispose the returned client through IDisposable to stop it.
        /// </summary>
        public ITelemetryServiceClient CreateClient(PreEmptiveClientOptions options, Core.Server.Interfaces.ITraceEventProvider logger = null)
        {
            // Options are required because the client reads its identifiers and configuration from
            // them.
            Guard.ArgumentNotNull(options, "options");
            // Initialize PreEmptive client
            return new PreEmptiveTelemetryServiceClient(options, _metricCatalogServiceClient, logger);
        }
    }
}
