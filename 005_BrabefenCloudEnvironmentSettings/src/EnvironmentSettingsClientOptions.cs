/*
 * Carries the settings for the options-based EnvironmentSettingsServiceClient constructor. The
 * base URI and token provider are required and can only be set here. The constructor also sets
 * defaults: a retry count of 3, a 5 s initial interval, a 10 s increment and a one-minute request
 * timeout. The retry values take effect only when RetryFactory is set, and null handler, cache or
 * logger values leave the client to use its own fallbacks.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Core.Web.Extensions;

namespace Brabefen.Cloud.EnvironmentSettings
{
    public class EnvironmentSettingsClientOptions
    {
        public EnvironmentSettingsClientOptions(Uri baseUri, ITokenProvider tokenProvider)
        {
            // Null values for either required argument are rejected here.
            Guard.ArgumentNotNull(baseUri, nameof(baseUri));
            Guard.ArgumentNotNull(tokenProvider, nameof(tokenProvider));
            BaseUri = baseUri;
            TokenProvider = tokenProvider;
            RetryCount = 3;
            InitialInterval = TimeSpan.FromSeconds(5);
            Increment = TimeSpan.FromSeconds(10);
            DefaultRequestTimeout = TimeSpan.FromMinutes(1);
        }

        public Uri BaseUri { get; private set; }

        public ITokenProvider TokenProvider { get; private set; }

        public IRequestHandler InnerHandler { get; set; }

        public IRetryFactory RetryFactory { get; set; }

        public ITraceEventProvider Logger { get; set; }

        public System.Runtime.Caching.ObjectCache CustomCache { get; set; }

        public int RetryCount { get; set; }

        public TimeSpan InitialInterval { get; set; }

        public TimeSpan DefaultRequestTimeout { get; set; }

        public TimeSpan Increment { get; set; }
    }
}
