/*
 * Collects policies in the order they are added and passes them, with the inner handler, to a new
 * ResilientHttpRequestHandler on Build; the extension methods call UsePolicy and return the same
 * builder for chaining.
 */
using Polly;
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Client.Resiliency
{
    public class ResilientHttpRequestHandlerBuilder
    {
        private readonly IHttpRequestHandler _innerHandler = null;
        internal IList<IAsyncPolicy<IHttpResponse>> policies = new List<IAsyncPolicy<IHttpResponse>>();

        public ResilientHttpRequestHandlerBuilder(IHttpRequestHandler innerHandler)
        {
            // A handler is required because every request ends in a call to it.
            if (innerHandler == null)
                throw new ArgumentNullException(nameof(innerHandler));

            _innerHandler = innerHandler;
        }

        public ResilientHttpRequestHandlerBuilder UsePolicy(IAsyncPolicy<IHttpResponse> policy)
        {
            policies.Add(policy);
            return this;
        }

        public IHttpRequestHandler Build()
        {
            return new ResilientHttpRequestHandler(_innerHandler, policies);
        }
    }
}
