/*
 * Creates retry policies backed by Retry.EnterpriseLibrary.EnterpriseRetry, each wrapped in
 * PlatformRetryPolicy so that retry failures surface as platform exceptions. Each call builds a
 * new policy, and only the logger is shared between them.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Platform.Kernel
{
    public class PlatformRetryFactory : IRetryFactory
    {
        private readonly ITraceEventProvider _logger;

        public PlatformRetryFactory(ITraceEventProvider logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            _logger = logger;
        }

        #region Implementation of IRetryFactory

        public IRetryPolicy GetRetryPolicy(string name)
        {
            // The defaults map, in order, to 5 retries, a 1 s initial interval, a 2 s increment,
            // and throttle backoffs of 5 s minimum, 5 min maximum and 2 min delta.
            return GetRetryPolicy(name, 5, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(2));
        }

        public IRetryPolicy GetRetryPolicy(string name, int retryCount, TimeSpan initialInterval, TimeSpan increment, TimeSpan minThrottleBackoff, TimeSpan maxThrottleBackoff, TimeSpan deltaThrottleBackoff)
        {
            return new PlatformRetryPolicy(new Retry.EnterpriseLibrary.EnterpriseRetry(_logger, name, retryCount, initialInterval, increment, minThrottleBackoff, maxThrottleBackoff, deltaThrottleBackoff));
        }

        #endregion
    }
}
