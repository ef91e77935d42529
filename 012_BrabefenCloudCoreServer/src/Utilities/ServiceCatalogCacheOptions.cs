using System;

using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Provides options to <see cref="ServiceCatalogCache"/> on how it should act.
    /// </summary>
    public class ServiceCatalogCacheOptions
    {
        /// <summary>
        /// Gets or sets the <see cref="IConfigurationManager" />.
        /// </summary>
        /// <value>The configuration manager.</value>
        public IConfigurationManager ConfigMgr { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="IRetryFactory" /> to use
        /// for instantiating the retry policy for communicating with other services.
        /// </summary>
        /// <value>The retry policy.</value>
        public IRetryFactory RetryFactory { get; set; }

        /// <summary>
        /// Gets or sets the handler to use for making external
        /// service calls.
        /// </summary>
        /// <value>The inner request handler.</value>
        public IRequestHandler InnerHandler { get; set; }

        /// <summary>
        /// Gets or sets the number of times to retry a failed service call.
        /// </summary>
        /// <value>The retry count.</value>
        public int RetryCount { get; set; }

        /// <summary>
        /// Gets or sets the initial interval before retrying a failed service call.
        /// </summary>
        /// <value>The retry initial interval.</value>
        public TimeSpan RetryInitialInterval { get; set; }

        /// <summary>
        /// Gets or sets the amount to adjust the retry interval in between retries.
        /// </summary>
        /// <value>The amount to vary the retry interval by between retries.</value>
        public TimeSpan RetryIncrement { get; set; }
    }
}
