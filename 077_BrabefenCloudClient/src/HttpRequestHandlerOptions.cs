/*
 * Settings for constructing HttpRequestHandler: a default timeout, infinite unless set, and an
 * internal override for the HttpMessageHandler the HttpClient uses.
 */
using System;
using System.Net.Http;
using System.Threading;

namespace Brabefen.Cloud.Client
{
    public class HttpRequestHandlerOptions
    {
        public TimeSpan DefaultTimeout { get; set; }
        public HttpRequestHandlerOptions()
        {
            DefaultTimeout = Timeout.InfiniteTimeSpan;
        }

        internal HttpMessageHandler MessageHandler { get; set; }
    }
}
