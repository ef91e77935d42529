using System;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    /// <summary>IRetryFactory.GetRetryPolicy under the argument names the session passes (in the factory's order, as the service client passes them).</summary>
    internal static class AzureRetryFactoryExtensions
    {
        public static IRetryPolicy GetRetryPolicy(this IRetryFactory factory, string name, int maxRetries, TimeSpan initialExponentialRetryLowerBoundInSeconds,
            TimeSpan initialExponentialRetryUpperBoundInSeconds, TimeSpan maximumUpwardBackoffInSeconds, TimeSpan retriesDeltaBackOffTimespan, TimeSpan defaultRetryTimeSpan)
        {
            return factory.GetRetryPolicy(name, maxRetries, initialExponentialRetryLowerBoundInSeconds, initialExponentialRetryUpperBoundInSeconds,
                maximumUpwardBackoffInSeconds, retriesDeltaBackOffTimespan, defaultRetryTimeSpan);
        }
    }
}
