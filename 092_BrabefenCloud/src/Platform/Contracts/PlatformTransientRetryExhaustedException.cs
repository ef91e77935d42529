/*
 * Retry-exhausted exception for transient server conditions, told apart from the throttled case
 * only by its type. RetriesAttempted, RecommendedDelay and the formatted ToString come from the
 * base class.
 */
using System;

namespace Brabefen.Cloud.Platform.Contracts
{
    /// <summary>
    /// Describes an operation which has exhausted allowable retries for transient server conditions.
    /// </summary>
    public class PlatformTransientRetryExhaustedException : PlatformRetryExhaustedException
    {
        /// <summary>
        /// Chains to the four-argument constructor with an empty message and a null inner
        /// exception.
        /// </summary>
        public PlatformTransientRetryExhaustedException(int retriesAttempted, TimeSpan recommendedDelay) : this(retriesAttempted, recommendedDelay, String.Empty, null) { }
        public PlatformTransientRetryExhaustedException(int retriesAttempted, TimeSpan recommendedDelay, string message) : this(retriesAttempted, recommendedDelay, message, null) { }
        public PlatformTransientRetryExhaustedException(int retriesAttempted, TimeSpan recommendedDelay, string message, Exception innerException) : base(retriesAttempted, recommendedDelay, message, innerException) { }
    }
}
