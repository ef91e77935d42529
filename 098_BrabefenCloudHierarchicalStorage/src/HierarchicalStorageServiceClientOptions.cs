/*
 * Holds the settings a HierarchicalStorageServiceClient reads when it is built. A service URL and
 * a token provider are required and cannot be replaced later. Retries default to 3 attempts, a 5 s
 * first interval and a 10 s increment. These values reach a retry policy only when a RetryFactory
 * is set.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System;

namespace Brabefen.Cloud.HierarchicalStorage.Client {
    public class HierarchicalStorageServiceClientOptions {
        public HierarchicalStorageServiceClientOptions(
          Uri serviceUrl, ITokenProvider tokenProvider) {
            Guard.ArgumentNotNull(serviceUrl, "serviceUrl");
            Guard.ArgumentNotNull(tokenProvider, "tokenProvider");
            this.ServiceUrl = serviceUrl;
            this.TokenProvider = tokenProvider;
            this.RetryCount = 3;
            this.RetryInitialInterval = TimeSpan.FromSeconds(5);
            this.RetryIncrement = TimeSpan.FromSeconds(10);
        }

        public IRequestHandler InnerHandler { get; set; }

        /// <summary>
        /// When this is null the client does not retry and ignores the three retry settings.
        /// </summary>
        public IRetryFactory RetryFactory { get; set; }

        public ITokenProvider TokenProvider { get; private set; }

        public Uri ServiceUrl { get; private set; }

        /// <summary>
        /// Null makes uploads pick a timeout from the file size and downloads use one minute.
        /// </summary>
        public TimeSpan? DefaultRequestTimeout { get; set; }

        public int RetryCount { get; set; }

        public TimeSpan RetryInitialInterval { get; set; }

        public TimeSpan RetryIncrement { get; set; }

        public ITraceEventProvider Logger { get; set; }

        /// <summary>
        /// Null is sent to the service as an empty string.
        /// </summary>
        public string DefaultFolderName { get; set; }
    }
}
