/*
 * Holds the settings for the metric client and its HTTP layer. The service URL, token provider and
 * tenant provider are required and fixed after construction. The other settings can be changed;
 * they start at 3 retries, a 5-second initial retry interval, a 10-second retry increment, a
 * one-minute request timeout and one-minute aggregation of tracked values.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;

namespace Brabefen.Cloud.Metrics
{
	public class MetricClientOptions
	{
		public MetricClientOptions( Uri serviceUrl, ITokenProvider tokenProvider, ITenantProvider tenantProvider )
		{
			Guard.ArgumentNotNull( serviceUrl, "serviceUrl" );
			Guard.ArgumentNotNull( tokenProvider, "tokenProvider" );
			Guard.ArgumentNotNull( tenantProvider, "tenantProvider" );

			ServiceUrl = serviceUrl;
			TenantProvider = tenantProvider;
			TokenProvider = tokenProvider;
			RetryCount = 3;
			RetryInitialInterval = TimeSpan.FromSeconds(5);
			RetryIncrement = TimeSpan.FromSeconds(10);
			DefaultRequestTimeout = TimeSpan.FromMinutes(1);
			MetricAggregationPeriod = TimeSpan.FromMinutes(1);
		}

		/// <summary>
		/// If this is left null, a new RequestHandler is used.
		/// </summary>
		public IRequestHandler InnerHandler
		{
			get; set;
		}

		/// <summary>
		/// If this is left null, requests are not retried.
		/// </summary>
		public IRetryFactory RetryFactory { get; set; }

		public ITokenProvider TokenProvider { get; private set; }

		public ITenantProvider TenantProvider
		{
			get;
			private set;
		}

		public Uri ServiceUrl { get; private set; }

		public TimeSpan DefaultRequestTimeout { get;  set; }
		public int RetryCount { get;  set; }
		public TimeSpan RetryInitialInterval { get;  set; }
		/// <summary>
		/// Optional; errors from background sends are traced only when a logger is set.
		/// </summary>
		public ITraceEventProvider Logger { get; set; }
		public TimeSpan RetryIncrement { get;set;  }

		public TimeSpan MetricAggregationPeriod { get;  set; }
	}
}
