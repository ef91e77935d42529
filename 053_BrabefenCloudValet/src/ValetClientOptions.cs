/*
 * Holds the settings for a Valet client: a required base URI and token provider, null-checked in
 * the constructor, plus an optional inner handler, retry factory, logger and retry timing.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;

namespace Brabefen.Cloud.Valet
{
    public class ValetClientOptions
    {
        public ValetClientOptions(Uri baseUri, ITokenProvider tokenProvider)
        {
            if (baseUri == null)
            {
                throw new ArgumentNullException("baseUri");
            }

            if (tokenProvider == null)
            {
                throw new ArgumentNullException("tokenProvider");
            }

            BaseUri = baseUri;
            TokenProvider = tokenProvider;

            // Defaults are 3 retries, a 1 second initial interval and a 2 second increment; the
            // public setters can replace each one.
            RetryCount = 3;
            InitialInterval = TimeSpan.FromSeconds(1.0);
            Increment = TimeSpan.FromSeconds(2.0);
        }

        /// <summary>
        /// The private setter keeps this value as validated in the constructor.
        /// </summary>
        public Uri BaseUri { get; private set; }

        public ITokenProvider TokenProvider { get; private set; }

        public IRequestHandler InnerHandler { get; set; }

        public IRetryFactory RetryFactory { get; set; }

        public ITraceEventProvider Logger { get; set; }

        public int RetryCount { get; set; }

        public TimeSpan InitialInterval { get; set; }

        public TimeSpan Increment { get; set; }
    }
}
