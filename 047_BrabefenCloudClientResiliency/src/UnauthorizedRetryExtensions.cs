/*
 * Adds a policy that, on a 401 response, fetches a fresh access token and retries once. Before the
 * retry it reads the request and cancellation token from the Polly context that
 * ResilientHttpRequestHandler fills, and writes a Bearer Authorization header onto that same
 * request object, which the retry then sends.
 */
using Polly;
using System;
using System.Net;

namespace Brabefen.Cloud.Client.Resiliency
{
    public static class UnauthorizedRetryExtensions
    {
        public static ResilientHttpRequestHandlerBuilder UseUnauthorizedRetry(this ResilientHttpRequestHandlerBuilder builder, ITokenProvider tokenProvider)
        {
            if (tokenProvider == null)
                throw new ArgumentNullException(nameof(tokenProvider));

            var unauthorizedPolicy = Policy
                .HandleResult<IHttpResponse>(r => r.StatusCode == HttpStatusCode.Unauthorized)
                .RetryAsync(1, async (exception, retryCount, context) =>
                {
                    var cancellation = (System.Threading.CancellationToken)context["cancellationToken"];
                    var request = (IHttpRequest)context["request"];

                    IAccessToken accessToken = await tokenProvider.RetrieveTokenAsync(cancellation).ConfigureAwait(false);
                    request.HttpHeaders["Authorization"] = $"Bearer {accessToken.Token}";
                });

            builder.UsePolicy(unauthorizedPolicy);
            return builder;
        }
    }
}
