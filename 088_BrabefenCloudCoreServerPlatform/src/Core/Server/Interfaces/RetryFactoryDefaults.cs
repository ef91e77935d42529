using System;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    public static class RetryFactoryDefaults
    {
        /// <summary>A named policy with the platform kernel's default backoff (five retries).</summary>
        public static IRetryPolicy GetRetryPolicy(this IRetryFactory factory, string name)
        {
            return factory.GetRetryPolicy(name, 5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2));
        }
    }
}
