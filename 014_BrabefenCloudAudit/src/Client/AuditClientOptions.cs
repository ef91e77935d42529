/*
 * Holds the settings the audit client reads once at construction: a required service URI and token
 * provider, which are checked for null here, plus optional handler, retry and timeout values that
 * callers set afterwards.
 */
using System;
using Brabefen.Cloud.Client;

namespace Brabefen.Cloud.Audit.Client
{
    public class AuditClientOptions
    {
        public AuditClientOptions(Uri serviceUrl, ITokenProvider tokenProvider)
        {
            if (serviceUrl == null)
                throw new ArgumentNullException(nameof(serviceUrl));
            if (tokenProvider == null)
                throw new ArgumentNullException(nameof(tokenProvider));

            ServiceUri = serviceUrl;
            TokenProvider = tokenProvider;
            // One minute applies unless a caller sets this property after construction.
            DefaultRequestTimeout = TimeSpan.FromMinutes(1); // default timeout
        }

        public Uri ServiceUri { get; private set; }
        public ITokenProvider TokenProvider { get; private set; }
        public IHttpRequestHandler RequestHandler { get; set; }
        public int RetryCount { get; set; }
        public TimeSpan DefaultRequestTimeout { get; set; }
        public Func<int, TimeSpan> RetrySleepDurationProvider { get; set; }
    }
}
