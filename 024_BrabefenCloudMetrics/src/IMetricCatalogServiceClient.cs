/*
 * Declares a disposable client for reading metric catalog entries asynchronously, either one entry
 * by metric id or all entries for an app id. Each lookup also has an overload that takes a
 * cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Metrics
{
	public interface IMetricCatalogServiceClient : IDisposable
	{
		Task<MetricCatalogEntryDTO> GetMetricByIdAsync(Guid metricId);

		Task<MetricCatalogEntryDTO> GetMetricByIdAsync(Guid metricId, CancellationToken cancellationToken);

		Task<List<MetricCatalogEntryDTO>> GetMetricsByAppIdAsync(Guid appId);

		/// <summary>
		/// This overload returns IEnumerable, while the overload without a token returns a List.
		/// </summary>
		Task<IEnumerable<MetricCatalogEntryDTO>> GetMetricsByAppIdAsync(Guid appId, CancellationToken cancellationToken);
	}
}
