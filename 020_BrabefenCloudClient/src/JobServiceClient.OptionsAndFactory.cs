using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;

namespace Brabefen.Cloud.Client
{
    public static class UriExtensions
    {
        public static Guid GetId(this Uri uri)
        {
            var id = Guid.Empty;
            if (uri == null)
            {
                return id;
            }

            var regex = new System.Text.RegularExpressions.Regex(@"\(([^\)]*)\)");
            var match = regex.Match(uri.GetComponents(UriComponents.Path, UriFormat.Unescaped));
            if (match != null)
            {
                Guid.TryParse(match.Value, out id);
            }

            return id;
        }
    }

    public class JobServiceClientOptions
    {
        public JobServiceClientOptions(Uri serviceUrl, ITokenProvider tokenProvider)
        {
            Guard.ArgumentNotNull(serviceUrl, "serviceUrl");
            Guard.ArgumentNotNull(tokenProvider, "tokenProvider");

            ServiceUrl = serviceUrl;
            TokenProvider = tokenProvider;
            RetryCount = 3;
            RetryInitialInterval = TimeSpan.FromSeconds(5);
            RetryIncrement = TimeSpan.FromSeconds(10);
            DefaultRequestTimeout = TimeSpan.FromMinutes(1);
        }

        [Obsolete("Please use JobServiceClientOptions(Uri serviceUrl,ITokenProvider tokenProvider)")]
        public JobServiceClientOptions(Uri serviceUrl)
        {
            Guard.ArgumentNotNull(serviceUrl, "serviceUrl");

            ServiceUrl = serviceUrl;
            DefaultRequestTimeout = TimeSpan.FromMinutes(1);
        }

        /// <summary>
        /// The inner request handler. Responsible for low-level HTTP request management.
        /// </summary>
        public IRequestHandler InnerHandler { get; set; }

        /// <summary>
        /// The retry factory that provides retry policies
        /// </summary>
        public IRetryFactory RetryFactory { get; set; }

        /// <summary>
        /// The Token provider object used
        /// </summary>
        public ITokenProvider TokenProvider { get; private set; }

        /// <summary>
        /// The URL of the job service.
        /// </summary>
        public Uri ServiceUrl { get; private set; }

        /// <summary>
        /// Default request timeout.
        /// </summary>
        public TimeSpan DefaultRequestTimeout { get; set; }

        /// <summary>
        /// Number of times to retry a failed request.
        /// </summary>
        public int RetryCount { get; set; }

        /// <summary>
        /// Interval of time before the first retry.
        /// </summary>
        public TimeSpan RetryInitialInterval { get; set; }

        /// <summary>
        /// Interval of time to add between retries.
        /// </summary>
        public TimeSpan RetryIncrement { get; set; }

        /// <summary>
        /// Provider object which handles logging from the client.
        /// </summary>
        public ITraceEventProvider Logger { get; set; }

        [Obsolete("Please use RetryFactory instead")]
        public IRetryPolicy Retry { get; set; }
    }

    [Obsolete("Please use JobServiceClient(JobServiceClientOptions options) ctor instead")]
    public class JobServiceFactory : Interfaces.IJobServiceFactory
    {
        private readonly ITokenProvider _tokenProvider;

        /// <summary>
        /// Creates a new instance of the job service factory.
        /// </summary>
        /// <param name="tokenProvider">Object which provides access tokens for calling into the job service</param>
        public JobServiceFactory(ITokenProvider tokenProvider)
        {
            Guard.ArgumentNotNull(tokenProvider, "tokenProvider");

            _tokenProvider = tokenProvider;
        }

        #region Obsolete

        ///<summary>
        /// Create a job service client for a USER context.
        ///</summary>
        /// <param name="callContext">Request context</param>
        /// <param name="appId">GUID which identifies the calling application</param>
        /// <param name="mgr">Client session manager object</param>
        /// <param name="logger">Object which handles logging from the request handler</param>
        public static IJobServiceClient CreateClient(RequestConfig callContext, Guid appId,
            IClientSessionManager mgr, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();

            if (mgr != null)
            {
                handler = new ClientSessionAwareRequestHandler(handler, mgr);
            }

            return new JobServiceClient(callContext, appId, handler, logger);
        }

        /// <summary>
        /// Creates a job service client based on a session Id.
        /// </summary>
        /// <param name="serviceUrl">URL of the job service</param>
        /// <param name="appId">GUID which identifies the calling application.</param>
        /// <param name="sessionId">ID of the session in the client session manager</param>
        /// <param name="mgr">Client session manager object</param>
        /// <param name="logger">Object which handles logging from the request handler.</param>
        public static IJobServiceClient CreateClient(Uri serviceUrl, Guid appId, Guid sessionId, IClientSessionManager mgr, ITraceEventProvider logger = null)
        {
            var callContext = new RequestConfig(serviceUrl) { SessionId = sessionId };
            IRequestHandler handler = new RequestHandler();

            if (mgr != null)
            {
                callContext.AccessToken = mgr.Get(sessionId).Token;
                handler = new ClientSessionAwareRequestHandler(handler, mgr);
            }

            return new JobServiceClient(callContext, appId, handler, logger);
        }

        /// <summary>
        /// Create a job service client for a USER context.
        /// </summary>
        /// <param name="callContext">Request context</param>
        /// <param name="appId">GUID which identifies the calling application</param>
        /// <param name="authClient">Authentication service client</param>
        /// <param name="logger">Object which handles logging from the request handler</param>
        public static IJobServiceClient CreateClient(RequestConfig callContext, Guid appId, IAuthenticationServiceClient authClient, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();

            if (authClient != null && authClient.SessionManager != null)
            {
                handler = new ClientSessionAwareRequestHandler(handler, authClient.SessionManager);
            }

            return new JobServiceClient(callContext, appId, handler, logger);
        }

        /// <summary>
        /// Create a job service client for a USER context.
        /// </summary>
        /// <param name="serviceUrl">URL of the job service</param>
        /// <param name="appId">GUID which identifies the calling application</param>
        /// <param name="authClient">Authentication service client</param>
        /// <param name="thumbPrint">Certificate thumbprint string</param>
        /// <param name="logger">Object which handles logging from the request handler</param>
        public static IJobServiceClient CreateClient(Uri serviceUrl, Guid appId, IAuthenticationServiceClient authClient, string thumbPrint = null, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();
            var callContext = new RequestConfig(serviceUrl) { SessionId = authClient?.SessionId ?? Guid.Empty, ThumbPrint = thumbPrint };

            if (authClient != null && authClient.SessionManager != null)
            {
                callContext.AccessToken = authClient.SessionManager.Get(authClient.SessionId).Token;
                handler = new ClientSessionAwareRequestHandler(handler, authClient.SessionManager);
            }

            return new JobServiceClient(callContext, appId, handler, logger);
        }

        /// <summary>
        /// Create a job service client for an APPLICATION context.
        /// </summary>
        /// <param name="callContext">Base request context. Access token will be overwritten based on the session ID.</param>
        /// <param name="appId">GUID which identifies the calling application</param>
        /// <param name="sessionId">Application session ID</param>
        /// <param name="mgr">Application session manager object</param>
        /// <param name="logger">Object which handles logging from the request handler</param>
        public static IJobServiceClient CreateAppClient(RequestConfig callContext, Guid appId, Guid sessionId, IAppLocalSessionManager mgr, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();

            if (mgr != null)
            {
                handler = new AppSessionAwareRequestHandler(handler, sessionId, mgr);
            }

            return new JobServiceClient(callContext, appId, handler, logger);
        }

        /// <summary>
        /// Create a job service client for an APPLICATION context.
        /// </summary>
        /// <param name="serviceUrl">URL of the job service</param>
        /// <param name="appId">GUID which identifies the calling application</param>
        /// <param name="sessionId">Application session ID</param>
        /// <param name="sessionMgr">Application session manager object</param>
        /// <param name="thumbPrint">Certificate thumbprint string</param>
        /// <param name="logger">Object which handles logging from the request handler</param>
        public static IJobServiceClient CreateAppClient(Uri serviceUrl, Guid appId, Guid sessionId, IAppLocalSessionManager sessionMgr, string thumbPrint = null, ITraceEventProvider logger = null)
        {
            IRequestHandler handler = new RequestHandler();

            if (sessionMgr != null)
            {
                handler = new AppSessionAwareRequestHandler(handler, sessionId, sessionMgr);
            }

            return new JobServiceClient(new RequestConfig(serviceUrl) { AccessToken = "auto-fill", SessionId = sessionId, ThumbPrint = thumbPrint }, appId, handler, logger);
        }

        /// <summary>
        /// Create a job service client for an APPLICATION context.
        /// </summary>
        /// <param name="serviceUrl">URL of the job service</param>
        /// <param name="appId">GUID which identifies the calling application</param>
        /// <param name="handler">Request handler object</param>
        /// <param name="thumbPrint">Certificate thumbprint string</param>
        /// <param name="logger">Object which handles logging from the request handler</param>
        public static IJobServiceClient CreateAppClient(Uri serviceUrl, Guid appId, IRequestHandler handler, string thumbPrint = null, ITraceEventProvider logger = null)
        {
            return new JobServiceClient(new RequestConfig(serviceUrl) { AccessToken = "auto-fill", ThumbPrint = thumbPrint }, appId, handler, logger);
        }
        #endregion

        /// <summary>
        /// Creates an instance of the job service client.
        /// </summary>
        /// <param name="options">Options which control job service client functionality</param>
        public IJobServiceClient CreateClient(JobServiceClientOptions options)
        {
            Guard.ArgumentNotNull(options, "options");

            var request = new RequestConfig(options.ServiceUrl)
            {
                AccessToken = "auto-fill"
            };
            IRequestHandler handler = new TokenAwareRequestHandler(_tokenProvider, null);

            return new JobServiceClient(request, options.Retry, handler, options.Logger);
        }
    }
}
