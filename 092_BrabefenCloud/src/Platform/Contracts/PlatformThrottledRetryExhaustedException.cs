/*
 * Retry-exhausted exception for throttling. It adds no members, so only its type separates it from
 * the transient case, and catching PlatformRetryExhaustedException catches both.
 */
using System;

namespace Brabefen.Cloud.Platform.Contracts
{
    /// <summary>
    /// Describes an operation which has exhausted allowable retries for requests encountering server throttling.
    /// </summary>
    public class PlatformThrottledRetryExhaustedException : PlatformRetryExhaustedException
    {
        public PlatformThrottledRetryExhaustedException(int retriesAttempted, TimeSpan recommendedDelay) : this(retriesAttempted, recommendedDelay, String.Empty, null) { }
        public PlatformThrottledRetryExhaustedException(int retriesAttempted, TimeSpan recommendedDelay, string message) : this(retriesAttempted, recommendedDelay, message, null) { }
        /// <summary>
        /// Passes every argument to the base constructor, which stores the retry count and the
        /// delay.
        /// </summary>
        public PlatformThrottledRetryExhaustedException(int retriesAttempted, TimeSpan recommendedDelay, string message, Exception innerException) : base(retriesAttempted, recommendedDelay, message, innerException) { }
    }
}
