/*
 * Reports that an operation gave up after reaching its retry limit, and carries how many retries
 * ran and a suggested wait before trying again. It is a PlatformOperationCanceledException, so
 * cancellation handlers also catch it.
 */
using System;
using System.Text;

namespace Brabefen.Cloud.Platform.Contracts
{
    /// <summary>
    /// Describes an operation which has exhausted allowable retries for accessing a given resource.
    /// </summary>
    public class PlatformRetryExhaustedException : PlatformOperationCanceledException
    {
        public TimeSpan RecommendedDelay { get; }
        public int RetriesAttempted { get; }

        /// <summary>
        /// Chains to the full constructor with an empty message and no inner exception.
        /// </summary>
        public PlatformRetryExhaustedException(int retriesAttempted, TimeSpan recommendedDelay) : this(retriesAttempted, recommendedDelay, String.Empty, null) { }
        public PlatformRetryExhaustedException(int retriesAttempted, TimeSpan recommendedDelay, string message) : this(retriesAttempted, recommendedDelay, message, null) { }
        public PlatformRetryExhaustedException(int retriesAttempted, TimeSpan recommendedDelay, string message, Exception innerException) : base(message, innerException)
        {
            RetriesAttempted = retriesAttempted;
            RecommendedDelay = recommendedDelay;
        }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            // GetType().Name names the thrown subclass. For example, the first line is
            // "PlatformThrottledRetryExhaustedException: busy", followed by
            // "RecommendedDelay=00:00:30" and "RetriesAttempted=3".
            text.AppendLine(String.Format("{0}: {1}", GetType().Name, Message));
            text.AppendLine(String.Format("{0}={1}", nameof(RecommendedDelay), RecommendedDelay));
            text.AppendLine(String.Format("{0}={1}", nameof(RetriesAttempted), RetriesAttempted));
            if (InnerException != null)
            {
                text.AppendLine(String.Format(" ---> {0}", InnerException));
                text.AppendLine("End of inner exception stack trace");
            }
            // StackTrace is null until the exception is thrown, and appending null adds nothing.
            text.Append(StackTrace);
            return text.ToString();
        }
    }
}
