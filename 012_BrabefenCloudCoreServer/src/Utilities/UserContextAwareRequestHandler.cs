/*
 * Wraps another request handler so that each attempt made by the retry policy first fetches an
 * access token from the authentication client and stores it in the request's Authorization. Only
 * then is the request passed to the inner handler. The shorter overloads all lead to the
 * four-argument ExecuteAsync, with no retries and CancellationToken.None as defaults. Response,
 * retry-exhausted and most HTTP failures are absorbed, and the last response received is returned.
 * Callers must therefore inspect the returned response instead of waiting for an exception.
 */
using System;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System.Threading;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.Client;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// UserContextAwareRequestHandler calls an internal service, 
    /// obtaining an access token before each attempt. 
    /// </summary>
    [Obsolete("UserContextAwareRequestHandler is obsolute. Use TokenAwareRequestHandler instead.")]
    public class UserContextAwareRequestHandler : IRequestHandler
    {
        #region Fields, Constructor
        private static string MEMORY_CACHE_NAME = "RefreshTokenCache";
        private readonly TimeSpan DEFAULT_TIME = new TimeSpan(1, 0, 0);
        private readonly TimeSpan _timeToUpdate;
        private readonly IRequestHandler _innerHandler;
        private readonly IUserContextProvider _userContext;
        private readonly IAuthenticationServiceClient _authClient;
        private static MemoryCache _cacheToken = new MemoryCache(MEMORY_CACHE_NAME);
        private readonly ITraceEventProvider _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserContextAwareRequestHandler"/> class.
        /// </summary>
        /// <param name="handler">The inner <see cref="IRequestHandler"/> to wrap.</param>
        /// <param name="userContext">The current <see cref="IUserContextProvider"/>.</param>
        /// <param name="authClient">The <see cref="IAuthenticationServiceClient"/> to use for retrieving access tokens.</param>
        /// <param name="logger">The <see cref="ITraceEventProvider"/>.</param>
        /// <param name="timeToUpdateCache">The cache update interval; defaults to one hour.</param>
        public UserContextAwareRequestHandler(IRequestHandler handler, IUserContextProvider userContext, IAuthenticationServiceClient authClient, ITraceEventProvider logger, TimeSpan? timeToUpdateCache = default(TimeSpan?))
        {
            Guard.ArgumentNotNull(handler, nameof(handler));
            Guard.ArgumentNotNull(userContext, nameof(userContext));
            Guard.ArgumentNotNull(authClient, nameof(authClient));
            Guard.ArgumentNotNull(logger, nameof(logger));

            _innerHandler = handler;
            // The subscription makes the inner handler hold a reference to this instance for as
            // long as it lives.
            _innerHandler.OnAuthorize += InnerHandler_OnAuthorize;
            _userContext = userContext;
            _authClient = authClient;
            _logger = logger;
            // A null interval becomes DEFAULT_TIME, one hour.
            _timeToUpdate = timeToUpdateCache ?? DEFAULT_TIME;
        }

        #endregion

        #region IRequestHandler Members

        /// <summary>
        /// Occurs when authorization is requested by the service client.
        /// </summary>
        public event OnAuthorizeHandler OnAuthorize;

        /// <summary>
        /// Executes a service request asynchronously.
        /// </summary>
        /// <typeparam name="T">The response type to expect.</typeparam>
        /// <param name="request">The <see cref="IRequest" /> to execute.</param>
        /// <returns>An <see cref="IResponse" /> object.</returns>
        public async Task<IResponse<T>> ExecuteAsync<T>(IRequest request) where T : class
        {
            return await ExecuteAsync<T>(request, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Executes a service request asynchronously.
        /// </summary>
        /// <typeparam name="T">The response type to expect.</typeparam>
        /// <param name="request">The <see cref="IRequest" /> to execute.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken" /> to use with the request.</param>
        /// <returns>An <see cref="IResponse" /> object.</returns>
        public async Task<IResponse<T>> ExecuteAsync<T>(IRequest request, CancellationToken cancellationToken) where T : class
        {
            // A new NoRetryPolicy is used, so the request is attempted once.
            return await ExecuteAsync<T>(request, new NoRetryPolicy(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Executes a service request asynchronously.
        /// </summary>
        /// <typeparam name="T">The response type to expect.</typeparam>
        /// <param name="request">The <see cref="IRequest" /> to execute.</param>
        /// <param name="retryPolicy">The <see cref="IRetryPolicy" /> to use if the request fails.</param>
        /// <returns>An <see cref="IResponse" /> object.</returns>
        public async Task<IResponse<T>> ExecuteAsync<T>(IRequest request, IRetryPolicy retryPolicy) where T : class
        {
            return await ExecuteAsync<T>(request, retryPolicy, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Executes a service request asynchronously.
        /// </summary>
        /// <typeparam name="T">The response type to expect.</typeparam>
        /// <param name="request">The <see cref="IRequest" /> to execute.</param>
        /// <param name="retryPolicy">The <see cref="IRetryPolicy" /> to use if the request fails.</param>
        /// <param name="cancellationToken">The <see cref="CancellationToken" /> to use with the request.</param>
        /// <returns>An <see cref="IResponse" /> object.</returns>
        public async Task<IResponse<T>> ExecuteAsync<T>(IRequest request, IRetryPolicy retryPolicy, CancellationToken cancellationToken) where T : class
        {
            Guard.ArgumentNotNull(request, nameof(request));

            // Declared outside the lambda so that the response from the latest completed inner
            // call outlives an exception thrown by a later step or attempt.
            IResponse<T> response = null;
            try
            {
                // The whole lambda reruns on each attempt, so every retry asks for a token again
                // instead of reusing the one from the failed attempt.
                await retryPolicy.ExecuteAsync(async () =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (_authClient != null)
                    {
                        var accessToken = await _authClient.RetrieveTokenAsync().ConfigureAwait(false);
                        // Replaces any Authorization the caller set on the same request object, so
                        // the caller sees the token on its request afterwards.
                        request.Authorization = accessToken.Token;
                    }
                    // Retries come only from the outer policy around this lambda, because the
                    // inner handler is called with the overload that takes no retry policy.
                    response = await _innerHandler.ExecuteAsync<T>(request, cancellationToken).ConfigureAwait(false);

                    // Throwing on a failed response is what tells the retry policy to try again.
                    // Once the policy stops, the catch blocks below turn that failure into a
                    // returned response.
                    response.ThrowOnError();
                }).ConfigureAwait(false);
            }
            catch (ResponseException<T> ex)
            {
                //Call failed but the last response is returned
            }
            catch (RetryExhaustedException ex)
            {
                //Call failed but the last response is returned
            }
            catch (HttpRequestException ex)
            {
                // Rethrows only when no attempt ever produced a response. For example, if the
                // first attempt got a 500 response and the second could not connect, the 500
                // response is returned, but a refused connection on the only attempt propagates.
                if (null == response)
                    throw;
                //Call failed but the last response is returned
            }
            // May be a failed response, because the absorbed exceptions do not clear the last one
            // received.
            return response;
        }

        #endregion

        #region Private Methods

        private void InnerHandler_OnAuthorize(object sender, OnAuthorizeEventArgs args)
        {
        }

        #endregion
    }
}
