/*
 * Registers a Polly wait-and-retry policy on the builder that resends a request when it throws
 * RequestException or when its response passes the retry predicate. Callers may supply their own
 * predicate and delay function; otherwise timeout and server-side statuses are retried with delays
 * growing threefold per attempt.
 */
using Polly;
using System;
using System.Net;

namespace Brabefen.Cloud.Client.Resiliency
{
    public static class DefaultRetryExtensions
    {
        public static ResilientHttpRequestHandlerBuilder UseDefaultWaitAndRetry(
            this ResilientHttpRequestHandlerBuilder builder,
            int retryCount = 3,
            Func<int, TimeSpan> sleepDurationProvider = null,
            Func<IHttpResponse, bool> shouldRetry = null)
        {
            Func<IHttpResponse, bool> retryPredicate = shouldRetry ?? ShouldRetry;
            Func<int, TimeSpan> sleepDuration = sleepDurationProvider ?? GetSleepDuration;

            var policy = Policy
                .HandleResult<IHttpResponse>(retryPredicate)
                .Or<RequestException>()
                .WaitAndRetryAsync(retryCount, sleepDuration);

            builder.UsePolicy(policy);
            return builder;
        }

        /// <summary>
        /// Delay is 3^attempt × 100 ms plus 0–99 ms of jitter, so attempt 1 waits 300–399 ms,
        /// attempt 2 900–999 ms and attempt 3 2700–2799 ms.
        /// </summary>
        private static TimeSpan GetSleepDuration(int retryAttempt)
        {
            Random generator = new Random();
            return TimeSpan.FromMilliseconds(Math.Pow(3, retryAttempt) * 100)
                + TimeSpan.FromMilliseconds(generator.Next(0, 100));
        }

        private static bool ShouldRetry(IHttpResponse response)
        {
            int code = (int)response.StatusCode;

            // Success, redirect and client-error codes are final, except 408, which goes on to be
            // retried.
            if (code >= 200 && code < 500 && code != (int)HttpStatusCode.RequestTimeout)
                return false;

            if (code == (int)HttpStatusCode.NotImplemented
                || code == (int)HttpStatusCode.HttpVersionNotSupported)
                return false;

            return true;
        }
    }
}
