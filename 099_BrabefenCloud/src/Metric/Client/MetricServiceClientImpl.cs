/*
 * Sends metric values to the configured service and queries metric totals from it over HTTP. The
 * constructor registers named routes with a shared RequestConfig and picks a retry policy and a
 * request handler. Each call resolves a route by name and builds an authorized request through
 * CreateRequestAsync. It then runs that request through the handler under the retry policy, and
 * RetryPolicy_OnIsTransient decides which failures the policy may retry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;
using Brabefen.Cloud.Core.Web;
using Newtonsoft.Json;
using Brabefen.Cloud.Core.Web.Extensions;
using Brabefen.Cloud.Metric.Client;

namespace Brabefen.Cloud.Metric.Client
{
	internal interface IMetricServiceClientImpl
	{
		Task SendMetricAsync( Guid metricId, double metricValue, CancellationToken cancellationToken, string tenant = null );
		Task<double> GetTotalMetricsAsync( Guid metricId, CancellationToken cancellationToken, string tenant = null );
	}
}

namespace Brabefen.Cloud.Metrics
{
	internal partial class MetricServiceClientImpl : IMetricServiceClientImpl
	{
		private readonly RequestConfig _callContext;
		private readonly IRequestHandler _handler;
		private readonly ITokenProvider _tokenProvider;
		private readonly IRetryPolicy _retryPolicy;
		private  TimeSpan _requestTimeout;

		/// <summary>
		/// Route templates keyed by name: {0} takes the metric id and {1} takes the tenant, which
		/// the tenant route wraps in single quotes.
		/// </summary>
		Dictionary<string, string> API_URIS = new Dictionary<string, string>()
		{
		   { "SendMetric", @"/api/v1.0/MetricEvents" },
		   { "GetTotalMetrics", @"/api/v1.0/MetricEvents/Default.GetTotalMetrics(MetricId={0})" },
		   { "GetTotalMetricsByTenant", @"/api/v1.0/MetricEvents/Default.GetTotalMetrics(MetricId={0},Tenant='{1}')" },
		};

		public MetricServiceClientImpl(MetricClientOptions options)
		{
			Guard.ArgumentNotNull( options, "options" );

			_callContext = new RequestConfig( options.ServiceUrl );
			_callContext.AddApiUris( API_URIS );

			// With a retry factory, the transient check below is attached so the policy can ask it
			// about each failure; without one, requests run once under NoRetryPolicy.
			if (options.RetryFactory != null)
			{
				_retryPolicy = options.RetryFactory.GetRetryPolicy("JobServiceClient", options.RetryCount,
					options.RetryInitialInterval, options.RetryIncrement, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2),
					TimeSpan.FromSeconds(3));
				_retryPolicy.OnIsTransient += RetryPolicy_OnIsTransient;
			}
			else
			{
				_retryPolicy = new NoRetryPolicy();
			}

			_tokenProvider = options.TokenProvider;
			_handler = options.InnerHandler ?? new RequestHandler();
			_requestTimeout = options.DefaultRequestTimeout;
		}

		public async Task SendMetricAsync(Guid metricId, double metricValue, CancellationToken cancellationToken,
			 string tenant = null)
		{
			// The DTO's constructor supplies the event id and the UTC collection time; only the
			// metric id, the value and the tenant come from the caller, and a null tenant replaces
			// the DTO's empty default.
			var content = new StringContent( JsonConvert.SerializeObject( new MetricEventDTO
			{
				MetricId = metricId,
				Value = metricValue,
				Tenant = tenant
			} ) );

			var uri = _callContext.GetUri( "SendMetric" );

			var request = await CreateRequestAsync( uri, HttpMethod.Post, "application/json", content ).ConfigureAwait( false );

			var response = await _handler.ExecuteAsync<string>( request, _retryPolicy, cancellationToken ).ConfigureAwait( false );
			// The response body is not used; only the error check runs before the task completes.
			response.ThrowNakedResponseExceptionOnError();
		}

		public Task<double> GetTotalMetricsAsync(Guid metricId, CancellationToken cancellationToken, string tenant = null )
		{
			// Only a null tenant selects the route without a tenant, so an empty string still
			// produces Tenant=''. For tenant "eu", the path ends in
			// Default.GetTotalMetrics(MetricId=<guid>,Tenant='eu').
			Uri uri = tenant == null ? _callContext.GetUri("GetTotalMetrics", metricId) : _callContext.GetUri("GetTotalMetricsByTenant", metricId, tenant);

			return RequestMetricValueAsync(uri, cancellationToken);
		}

		private async Task<IRequest> CreateRequestAsync( Uri uri, HttpMethod method, string contentType = "application/json", HttpContent content = null )
		{
			// A token is fetched for every request and written into the shared call context, and
			// the new request then takes its Authorization value from there.
			var accessToken = await _tokenProvider.RetrieveTokenAsync().ConfigureAwait( false );
			_callContext.AccessToken = accessToken.Token;
			_callContext.ClientId = accessToken.ClientId;
			var request = new Request( uri )
			{
				Method = method,
				Content = content,
				Authorization = _callContext.AccessToken,
				Timeout = _requestTimeout,
				SessionId = _callContext.SessionId,
				ContentType = contentType,
			};
			return request;
		}

		private void RetryPolicy_OnIsTransient(object sender, OnIsTransientEventArgs e)
		{
			HttpStatusCode[] errors = {
									  HttpStatusCode.BadRequest,
									  HttpStatusCode.NotFound,
									  HttpStatusCode.Forbidden,
								  };
			var responseException = e.Exception as ResponseException;
			if (responseException != null)
			{
				var response = responseException.Response;
				// A response failure counts as transient unless its status is one of the three
				// listed, so 400, 403 and 404 stop retries while a 503 is retried.
				e.Result = !errors.Contains( response.StatusCode );
			}
			else if (e.Exception is TimeoutException
			   || e.Exception.IsSocketException()
			   || e.Exception.IsConnectionException())
			{
				// Timeouts and socket or connection failures are retried; for any other exception,
				// e.Result is left as the policy set it.
				e.Result = true;
			}
		}
	}
}
