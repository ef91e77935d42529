using System;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    public static class CoreServiceFactoryExtensions
    {
        /// <summary>A named retry policy with its own intervals, made by the factory's retry factory.</summary>
        public static IRetryPolicy GetRetryPolicy(this ICoreServiceFactory factory, string name, int retryCount, TimeSpan retryInitialInterval,
            TimeSpan retryIncrement, TimeSpan firstFastRetryInterval, TimeSpan secondFastRetryInterval, TimeSpan thirdFastRetryInterval)
        {
            return factory.GetRetryFactory().GetRetryPolicy(name, retryCount, retryInitialInterval, retryIncrement,
                firstFastRetryInterval, secondFastRetryInterval, thirdFastRetryInterval);
        }

        public static IJsonSerializer GetJsonSerializer(this ICoreServiceFactory factory) => factory.Resolve<IJsonSerializer>();

        public static IQueryOptions CreateQueryOptions(this ICoreServiceFactory factory) => new QueryOptions();
    }
}
