/*
 * Sends metric events to a PreEmptive analytics server. The constructor builds a configuration
 * from the options, picks a logger, creates the PAClient and calls ApplicationStart, so a session
 * is open for the object's whole life. Each send looks the metric up by id in the catalog, then
 * builds extended keys from the app and farm ids, the metric's fields and any caller values. It
 * reports them through FeatureTick under the metric's name. Dispose stops the session
 * synchronously, and later sends throw.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Metrics;
using PreEmptive.Analytics.Common;
using PreEmptive.Analytics.NET;
using ILogger = PreEmptive.Analytics.Common.ILogger;

namespace Brabefen.Cloud.Telemetry
{
    /// <summary>
    /// Implementation of <see cref="ITelemetryServiceClient"/> that routes
    /// all requests to a PreEmptive server.
    /// </summary>
    /// <exclude />
    public class PreEmptiveTelemetryServiceClient : ITelemetryServiceClient, IDisposable
    {
        private const string _companyName = "Sample Company";
        private readonly Guid _companyId = new Guid("00000000-0000-0000-0000-000000000000");
        private readonly Guid _appId;
        private readonly Guid _farmId;

        private bool _isDisposed;
        private PAClient _client;
        private readonly IMetricCatalogServiceClient _metricCatalogClient;

        /// <summary>
        /// The factory checks options for null before calling; here only metricCatalogClient is
        /// guarded.
        /// </summary>
        internal PreEmptiveTelemetryServiceClient(PreEmptiveClientOptions options, IMetricCatalogServiceClient metricCatalogClient, Core.Server.Interfaces.ITraceEventProvider logger = null)
        {
            Guard.ArgumentNotNull(metricCatalogClient, "metricCatalogClient");
            _metricCatalogClient = metricCatalogClient;
            _appId = options.AppId;
            _farmId = options.FarmId;

            var config = CreateConfiguration(options);
            var preemptiveLogger = CreateLogger(logger);

            // Configuration and logger are built first because PAClient takes both at
            // construction.
            _client = new PAClient(config, preemptiveLogger);

            // Start a new instance
            _client.ApplicationStart();
        }

        #region ITelemetryServiceClient Members

        /// <summary>
        /// Throws ObjectDisposedException after Dispose and InvalidOperationException when the
        /// catalog has no entry for metricId; a null extendedInfo just means no Message key is
        /// added.
        /// </summary>
        public async Task SendEventAsync(Guid metricId, IDictionary<string, string> extendedInfo = null)
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException("PreEmptiveTelemetryServiceClient");
            }

            // Get metric info from metric catalog
            var metric = await _metricCatalogClient.GetMetricByIdAsync(metricId).ConfigureAwait(false);
            if (metric == null)
            {
                throw new InvalidOperationException(string.Format("Unable to find metric for id={0}", metricId));
            }

            // SendEvent
            var extkeys = CreateDefaultExtendedKeys(metric, extendedInfo);
            _client.FeatureTick(metric.Name, extkeys);
        }

        public void SendEvent(Guid metricId)
        {
            // Blocks until the async send completes; GetResult rethrows the original exception
            // rather than wrapping it in an AggregateException.
            this.SendEventAsync(metricId).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public void SendEvent(Guid metricId, IDictionary<string, string> extendedInfo)
        {
            this.SendEventAsync(metricId, extendedInfo).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        #endregion

        #region Private Methods

        private ExtendedKeys CreateDefaultExtendedKeys(MetricCatalogEntryDTO metric, IDictionary<string, string> extendedInfo = null)
        {
            var extKeys = new ExtendedKeys();

            extKeys.Add(WellKnownExtendedKeys.AppId, _appId.ToString());
            extKeys.Add(WellKnownExtendedKeys.FarmId, _farmId.ToString());
            extKeys.Add("Description", metric.Description);
            // Enum names are looked up through the value's runtime type, so the keys carry
            // readable names instead of numbers.
            extKeys.Add("MetricType", Enum.GetName(metric.MetricType.GetType(), metric.MetricType));
            extKeys.Add("QualityOfService", Enum.GetName(metric.QualityOfService.GetType(), metric.QualityOfService));
            extKeys.Add("Units", metric.Units);

            if (extendedInfo != null)
            {
                // Construct final message based on metric's template and extended info key/value pairs
                var finalMessage = metric.MessageTemplate;
                // Each pair fills placeholders of the form $$Key$$ in the template and is also
                // added as its own key, e.g. template "Moved $$Count$$ items" with Count=5 gives
                // Message "Moved 5 items".
                foreach (var item in extendedInfo)
                {
                    var findString = "$$" + item.Key + "$$";
                    finalMessage = finalMessage.Replace(findString, item.Value);
                    extKeys.Add(item.Key, item.Value);
                }

                extKeys.Add("Message", finalMessage);
            }

            return extKeys;
        }

        private void Shutdown()
        {
            // Runs synchronously, so Dispose returns only after the stop call has completed.
            _client.ApplicationStopSync(null, null, true);
        }

        #endregion


        private PreEmptive.Analytics.Common.Configuration CreateConfiguration(PreEmptiveClientOptions options)
        {
            return new PreEmptive.Analytics.Common.Configuration(_companyId, options.AppId)
            {
                UseSSL = true,
                Endpoint = options.Endpoint,
                CompanyName = _companyName,
                ApplicationName = options.AppName,
                ApplicationVersion = options.AppVersion,
                OptIn = options.OptIn,
                InstanceID = GenerateInstanceId(options.FarmId)
            };
        }

        private static ILogger CreateLogger(Core.Server.Interfaces.ITraceEventProvider logger)
        {
            ILogger preemptiveLogger = null;
            // A supplied provider gets the adapter and null falls back to the Trace-based default,
            // so PAClient always receives a logger.
            if (logger != null)
            {
                // Use NCore logger
                preemptiveLogger = new PreEmptiveCoreLogger(logger);
            }
            else
            {
                // Use default logger
                preemptiveLogger = new PreEmptiveDefaultLogger();
            }

            return preemptiveLogger;
        }

        private string GenerateInstanceId(Guid farmId)
        {
            // For example, farm id F on machine HOST gives "~1~F|unknown|HOST|unknown", so the
            // same farm on different machines gets distinct instance ids.
            return string.Format("~1~{0}|unknown|{1}|unknown", farmId, Environment.MachineName);
        }

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                // Only the managed path shuts the session down; nulling _client stops a second
                // Shutdown.
                if (disposing)
                {
                    // dispose resources
                    if (_client != null)
                    {
                        Shutdown();
                        _client = null;
                    }
                }

                // Set even when disposing is false, so any later send throws.
                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
