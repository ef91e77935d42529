/*
 * Batches the values for one metric and tenant and sends their sum once per aggregation period.
 * The constructor starts a background loop, and TrackValue adds each value to the current
 * MetricAggregator. At the end of each period the loop swaps in a fresh aggregator under the same
 * lock and sends the old aggregator's sum if it saw any values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Metric.Client
{
	internal class TenantMetric : IDisposable
	{
		private readonly TimeSpan _aggregationPeriod;
		private bool _isDisposed;
		private MetricAggregator _aggregator;
		private readonly IMetricServiceClientImpl _client;
		private readonly ITraceEventProvider _logger;
		private readonly object _lock = new object();

		public Guid MetricId { get; private set; }
		public string TenantName { get; private set; }

		public TenantMetric( Guid metricId, string tenantName, TimeSpan aggregationPeriod, IMetricServiceClientImpl client, ITraceEventProvider logger )
		{
			Guard.ArgumentNotDefaultValue( metricId, "metricId" );
			Guard.ArgumentNotNullOrEmptyString( tenantName, "tenantName" );
			if (aggregationPeriod < TimeSpan.Zero)
			{
				throw new ArgumentOutOfRangeException("aggregationPeriod");
			}

			_aggregationPeriod = aggregationPeriod;
			_aggregator = new MetricAggregator( DateTimeOffset.UtcNow );
			_client = client;
			_logger = logger;
			MetricId = metricId;
			TenantName = tenantName;

			Task.Run( AggregatorLoopAsync );
		}

		public void TrackValue(double value)
		{
			lock (_lock)
			{
				_aggregator?.TrackValue( value );
			}
		}

		private async Task AggregatorLoopAsync()
		{
			var running = true;
			while (running)
			{
				try
				{
					await Task.Delay(_aggregationPeriod).ConfigureAwait(false);
					var newAggregator = new MetricAggregator(DateTimeOffset.UtcNow);
					MetricAggregator oldAggregator;
					lock (_lock)
					{
						// After Dispose, this swap leaves no aggregator. Later TrackValue calls
						// are then dropped, the last batch is still sent, and the loop ends.
						running = !_isDisposed;
						oldAggregator = _aggregator;
						_aggregator = running ? newAggregator : null;
					}

					if ((oldAggregator != null) && (oldAggregator.Count > 0))
					{
						// Only the sum is sent, so values 2 and 3 tracked in one period are posted
						// as 5 for this tenant.
						await _client.SendMetricAsync(MetricId, oldAggregator.Sum, CancellationToken.None, TenantName).ConfigureAwait(false);
					}
				}
				catch (Exception e)
				{
					// A failed send is logged and that batch is lost, but the loop carries on to
					// the next period.
					_logger?.TraceError(e);
				}
			}
		}

		public void Dispose()
		{
			lock (_lock)
			{
				_isDisposed = true;
			}
		}
	}
}
