/*
 * Registers a policy that retries responses judged throttled, by default those with status 429, up
 * to five times. The wait before each retry comes from the response's Retry-After header when it
 * holds a whole number of seconds or a future date, and otherwise from a delay function that
 * defaults to exponential backoff with jitter. Thrown exceptions are not handled by this policy.
 */
using Polly;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Client.Resiliency
{
    public static class ThrottledRetryExtensions
    {
        public static ResilientHttpRequestHandlerBuilder UseThrottledRetry(this ResilientHttpRequestHandlerBuilder builder,
            int retryCount = 5,
            Func<int, TimeSpan> sleepDurationProvider = null,
            Func<IHttpResponse, bool> isThrottled = null)
        {
            Func<int, TimeSpan> sleepDuration = sleepDurationProvider ?? GetSleepDuration;
            Func<IHttpResponse, bool> retryPredicate = isThrottled ?? IsThrottled;

            var policy = Policy
                .HandleResult<IHttpResponse>(retryPredicate)
                .WaitAndRetryAsync(retryCount,
                    (retryAttempt, response, context) => ParseRetryAfterValue(retryAttempt, response, sleepDuration),
                    (r, ts, a, c) => Task.FromResult(0));

            builder.UsePolicy(policy);
            return builder;
        }

        private static bool IsThrottled(IHttpResponse response)
        {
            return response.StatusCode == (HttpStatusCode)429;
        }

        private static TimeSpan ParseRetryAfterValue(int retryAttempt, DelegateResult<IHttpResponse> response, Func<int, TimeSpan> sleepDurationProvider)
        {
            // Only handled results reach this method, since the policy handles no exceptions, so
            // response.Result is set. A header value of "120" yields a wait of 120 seconds.
            if (response.Result.Headers.Keys.Any(k => k.Equals("Retry-After", StringComparison.InvariantCultureIgnoreCase)))
            {
                string header = response.Result.Headers["Retry-After"];
                int delaySeconds = 0;
                if (int.TryParse(header, out delaySeconds))
                {
                    return TimeSpan.FromSeconds(delaySeconds);
                }

                DateTime date;
                if (DateTime.TryParse(header, CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.None, out date))
                {
                    // A date that has already passed gives a zero or negative span, so the code
                    // falls through to the computed delay.
                    var t = date.ToUniversalTime() - DateTime.UtcNow;
                    if (t > TimeSpan.Zero)
                    {
                        return t;
                    }
                }
            }

            return sleepDurationProvider.Invoke(retryAttempt);
        }

        /// <summary>
        /// Attempt n waits 2^n seconds plus 0–99 ms: 2 s, 4 s, 8 s, 16 s, then 32 s before the
        /// fifth retry.
        /// </summary>
        private static TimeSpan GetSleepDuration(int retryAttempt)
        {
            Random generator = new Random();
            return TimeSpan.FromSeconds(Math.Pow(2, retryAttempt))
                + TimeSpan.FromMilliseconds(generator.Next(0, 100));
        }
    }
}
