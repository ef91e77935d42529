/*
 * A canceled operation caused by a daily limit, carrying how long to wait before trying again.
 */
using Brabefen.Cloud.Platform.Contracts;
using System;
using System.Text;

namespace Brabefen.Cloud.Core.Interfaces
{
    public class DailyLimitExceedException : PlatformOperationCanceledException
    {
        public TimeSpan RecommendedDelay { get; set; }
        public string Detail { get; set; }

        public DailyLimitExceedException() : base()
        {
        }

        public DailyLimitExceedException(TimeSpan recommendedDelay) : base()
        {
            this.RecommendedDelay = recommendedDelay;
        }

        /// <summary>
        /// Writes the type name and message, then the delay, so a one-hour delay prints
        /// "RecommendedDelay=01:00:00". Any inner exception and the stack trace follow, and Detail
        /// is not included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(String.Format("{0}: {1}", this.GetType().Name, this.Message));

            sb.AppendLine(String.Format("{0}={1}", nameof(this.RecommendedDelay), this.RecommendedDelay));
            
            // The inner exception is written inline with its own ToString, followed by an end
            // marker line.
            if (this.InnerException != null)
            {
                sb.AppendLine(String.Format(" ---> {0}", this.InnerException));
                sb.AppendLine(
                    "End of inner excepton stack trace");
            }

            sb.Append(this.StackTrace);

            return sb.ToString();
        }
    }
}
