/*
 * Wraps an inner request handler so that each call runs through the policies collected by the
 * builder, composed into one policy at construction. ExecuteAsync stores the request and
 * cancellation token in the Polly context under "request" and "cancellationToken", which the
 * unauthorized-retry policy reads to refresh the Authorization header before resending.
 */
using Polly;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Client.Resiliency
{
    public class ResilientHttpRequestHandler : IHttpRequestHandler
    {
        private readonly IHttpRequestHandler _requestHandler;
        private readonly IAsyncPolicy<IHttpResponse> _policyWrap;

        internal ResilientHttpRequestHandler(
            IHttpRequestHandler innerHandler,
            IEnumerable<IAsyncPolicy<IHttpResponse>> policies)
        {
            _requestHandler = innerHandler;
            _policyWrap = GetCompositePolicy(policies);
        }

        public TimeSpan DefaultTimeout => _requestHandler.DefaultTimeout;

        public async Task<IHttpResponse> ExecuteAsync(IHttpRequest request, CancellationToken cancellationToken)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            IDictionary<string, object> contextData = new Dictionary<string, object>();
            contextData["request"] = request;
            contextData["cancellationToken"] = cancellationToken;

            // Each attempt calls the inner handler with the same request object, so header changes
            // that a policy makes between attempts reach the retry; the token passed on is the one
            // Polly supplies.
            return await _policyWrap
                .ExecuteAsync(
                    (c, token) => _requestHandler.ExecuteAsync(request, token),
                    contextData,
                    cancellationToken,
                    false)
                .ConfigureAwait(false);
        }

        private IAsyncPolicy<IHttpResponse> GetCompositePolicy(IEnumerable<IAsyncPolicy<IHttpResponse>> policies)
        {
            // Policy.WrapAsync requires at least 2 policies to be passed in, so
            // do it ourselves if we only have 1
            if (policies.Count() == 1)
                return policies.First();

            if (!policies.Any())
                return Policy.NoOpAsync<IHttpResponse>();

            // Polly nests the array with the first element outermost, so the order of UsePolicy
            // calls decides which policy sees a result first.
            return Policy.WrapAsync(policies.ToArray());
        }
    }
}
