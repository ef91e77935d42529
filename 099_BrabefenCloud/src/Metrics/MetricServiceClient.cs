/*
 * Public entry point for metrics. Sends are buffered rather than issued at once: each value is
 * added to a TenantMetric kept for its metric id and tenant, which posts the summed batch through
 * the shared MetricServiceClientImpl once per aggregation period. Total queries go straight to
 * that implementation. Dispose flags every TenantMetric so that each one sends its last batch and
 * stops.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using Brabefen.Cloud.Metric.Client;

namespace Brabefen.Cloud.Metrics
{
    public class MetricServiceClient : IMetricServiceClient, IDisposable
	{
		private readonly ITenantProvider _tenantProvider;
		private readonly ITraceEventProvider _logger;

		internal IMetricServiceClientImpl _clientImplementation;
		private readonly TimeSpan _metricAggregationPeriod;
		/// <summary>
		/// Keyed by metric id and tenant joined with an underscore, for example "&lt;guid&gt;_eu".
		/// Entries are added on first use and are not removed here.
		/// </summary>
		private IDictionary<string, TenantMetric> _metrics = new Dictionary<string, TenantMetric>();
		private object _locker = new object();

		public const string ServiceName = "MetricService";

		public MetricServiceClient(MetricClientOptions options)
		{
			Guard.ArgumentNotNull( options, "options" );

			_tenantProvider = options.TenantProvider;
			_logger = options.Logger;
			_metricAggregationPeriod = options.MetricAggregationPeriod;
			_clientImplementation = new MetricServiceClientImpl(options);
		}

		public Task<double> GetTotalMetrics( Guid metricId )
		{
			return _clientImplementation.GetTotalMetricsAsync( metricId, CancellationToken.None );
		}

		public Task<double> GetTotalMetricsAsync( Guid metricId, System.Threading.CancellationToken cancellationToken, string tenant = null )
		{
			return _clientImplementation.GetTotalMetricsAsync( metricId, cancellationToken, tenant );
		}

		public Task<double> GetTotalMetricsByTenant(Guid metricId, string tenant)
		{
			return _clientImplementation.GetTotalMetricsAsync( metricId, CancellationToken.None, tenant);
		}

		public Task SendMetricAsync(Guid metricId, double metricValue)
		{
			return SendMetricAsync( metricId, metricValue, CancellationToken.None, null);
		}

		public Task SendMetricAsync(Guid metricId, double metricValue, string tenant = null)
		{
			return SendMetricAsync( metricId, metricValue, CancellationToken.None, tenant );
		}

		public Task SendMetricAsync( Guid metricId, double metricValue, CancellationToken cancellationToken, string tenant = null)
		{
			Guard.ArgumentNotDefaultValue( metricId, "metricId" );


			// A null or empty tenant is replaced by the provider's current tenant before grouping;
			// if that is also null or empty, TenantMetric's argument check throws.
			if(string.IsNullOrEmpty(tenant))
			{
				tenant = _tenantProvider.CurrentTenant;
			}
			var metric = GetMetric( metricId, tenant );
			metric.TrackValue( metricValue );

			// Completes at once because the value is only buffered. Any send error shows up later
			// in the background loop's log, not in this task.
			return Task.FromResult(0);
		}

		private TenantMetric GetMetric(Guid metricId, string tenantName )
		{
			lock(_locker)
			{
				var metricIndex = metricId.ToString() + "_" + tenantName;

				if (!_metrics.ContainsKey(metricIndex))
				{
					_metrics[metricIndex] = new TenantMetric(metricId, tenantName, _metricAggregationPeriod,
						_clientImplementation, _logger);
				}

				return _metrics[metricIndex];
			}
		}

		public void Dispose()
		{
			lock (_locker)
			{
				foreach (var metric in _metrics)
					metric.Value.Dispose();
			}
		}
    }
}
