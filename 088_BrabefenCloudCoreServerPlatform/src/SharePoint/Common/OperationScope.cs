/*
 * An ambient scope for the current logical call flow that holds one authenticated ClientContext.
 * The constructor builds the context and stores the scope in CallContext, and Extensions reaches
 * it through Current without passing it around. Every request from the context gets a bearer token
 * and user agent from AddHeaders. AddHeaders reads the token field each time, so SetAccessToken
 * affects later requests. Dispose clears the slot to null instead of restoring any scope stored
 * before, then disposes the context.
 */
using System.Net;
using Brabefen.Cloud.Core.Server.Interfaces;
using Microsoft.SharePoint.Client;
using System;
using System.Runtime.Remoting.Messaging;

namespace Brabefen.Cloud.Core.Server.Platform.SharePoint.Common
{
    /// <summary>
    /// Creates the server-scope operation scope for OneDrive API operations. 
    /// </summary>
    internal class OperationScope : IDisposable
    {
        private const string SharePointCommonOperationScopeKey = "SharePointCommonOperationScopeKey";

        /// <summary>
        /// The user agent is computed once per process and shared by all scopes.
        /// </summary>
        static OperationScope()
        {
            CsomUserAgentProvider csomUserAgentProvider = new CsomUserAgentProvider();
            _userAgentHeaderValue = csomUserAgentProvider.GetUserAgent();
        }

        private ClientContext _ctx;
        private string _accessToken;
        private static readonly string _userAgentHeaderValue;

        /// <summary>
        /// targetUrl defaults to the connection's ResourceUri. The token is read once here; it can
        /// be replaced later with SetAccessToken.
        /// </summary>
        internal OperationScope(IRetryFactory retryFactory, ICloudConnection cn, IRetryPolicy retry, string targetUrl = "")
        {
            if (string.IsNullOrEmpty(targetUrl))
                targetUrl = cn.ResourceUri;

            _accessToken = cn.GetAccessToken();

            retry.Execute(() =>
            {
                _ctx = new ClientContext(targetUrl);
                // Anonymous mode with form digests turned off means the only authentication sent
                // is the bearer header added by AddHeaders.
                _ctx.AuthenticationMode = ClientAuthenticationMode.Anonymous;
                _ctx.FormDigestHandlingEnabled = false;
                _ctx.ExecutingWebRequest += AddHeaders;
                _ctx.WebRequestExecutorFactory = new MxWebRequestExecutorFactory(retryFactory);
            });

            // Logical call context data flows to async continuations and child calls started after
            // this point.
            CallContext.LogicalSetData(SharePointCommonOperationScopeKey, this);
        }

        public void Dispose()
        {
            CallContext.LogicalSetData(SharePointCommonOperationScopeKey, null);
            if (_ctx != null)
            {
                _ctx.Dispose();
                _ctx = null;
            }
        }

        /// <summary>
        /// Set a new access token to be used when making future calls via CSOM client API.  Useful when supporting
        /// long running sync operations. 
        /// </summary>
        /// <param name="accessToken"></param>
        public void SetAccessToken(string accessToken)
        {
            _accessToken = accessToken;
        }

        internal ClientContext ClientContext { get { return _ctx; } }

        internal static OperationScope Current
        {
            get
            {
                return (OperationScope)CallContext.LogicalGetData(SharePointCommonOperationScopeKey);
            }
        }

        internal void AddHeaders(object sender, WebRequestEventArgs e)
        {
            e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + _accessToken;
            e.WebRequestExecutor.WebRequest.UserAgent = _userAgentHeaderValue;
        }
    }
}
