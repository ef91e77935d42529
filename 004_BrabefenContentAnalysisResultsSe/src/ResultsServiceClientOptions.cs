using System;

using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.ContentAnalysis.ResultsService.Client
{
    public class ResultsServiceClientOptions
    {
        public ResultsServiceClientOptions(Uri serviceUrl, ITokenProvider tokenProvider)
        {
            Guard.ArgumentNotNull(serviceUrl, nameof(serviceUrl));
            Guard.ArgumentNotNull(tokenProvider, nameof(tokenProvider));

            ServiceUrl = serviceUrl;
            TokenProvider = tokenProvider;

            RetryCount = 3;
            RetryInitialInterval = TimeSpan.FromSeconds(5);
            RetryIncrement = TimeSpan.FromSeconds(10);
            DefaultRequestTimeout = TimeSpan.FromMinutes(1);
        }

        public IRequestHandler InnerHandler { get; set; }
        public IRetryFactory RetryFactory { get; set; }
        public ITokenProvider TokenProvider { get; private set; }
        public Uri ServiceUrl { get; private set; }
        public TimeSpan DefaultRequestTimeout { get; set; }
        public int RetryCount { get; set; }
        public TimeSpan RetryInitialInterval { get; set; }
        public TimeSpan RetryIncrement { get; set; }
        public ITraceEventProvider Logger { get; set; }
    }
}
