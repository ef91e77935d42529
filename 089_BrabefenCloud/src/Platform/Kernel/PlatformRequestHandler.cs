/*
 * Decorates another IRequestHandler so that callers see platform types: each result from the inner
 * handler is wrapped in PlatformResponse<T>, and failures are translated into platform exception
 * types. The overloads without a token pass CancellationToken.None to their token-taking
 * counterparts, which hold all of the translation logic. Subscriptions to OnAuthorize go straight
 * to the inner handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Platform.Contracts;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Platform.Kernel
{
    public class PlatformRequestHandler : IRequestHandler
    {
        readonly IRequestHandler _innerHandler;

        public PlatformRequestHandler(IRequestHandler handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            _innerHandler = handler;
        }

        #region Implementation of IRequestHandler

        /// <summary>
        /// No delegate is stored here. Subscriptions land on the inner handler, so only that
        /// handler can raise OnAuthorize.
        /// </summary>
        public event OnAuthorizeHandler OnAuthorize
        {
            add { _innerHandler.OnAuthorize += value; }
            remove { _innerHandler.OnAuthorize -= value; }
        }

        public Task<IResponse<T>> ExecuteAsync<T>(IRequest request) where T : class
        {
            return ExecuteAsync<T>(request, CancellationToken.None);
        }

        public async Task<IResponse<T>> ExecuteAsync<T>(IRequest request, CancellationToken cancellationToken) where T : class
        {
            try
            {
                // The inner response is awaited first and only then wrapped. PlatformResponse<T>
                // rejects null, so a null result from the inner handler surfaces as an
                // ArgumentNullException, which none of the clauses below catch.
                return new PlatformResponse<T>(await _innerHandler.ExecuteAsync<T>(request, cancellationToken));
            }
            catch (TransientRetryExhaustedException e)
            {
                // C# uses the first matching catch clause, so the transient and throttled types
                // must stay above RetryExhaustedException. The platform exception copies the retry
                // count, recommended delay and message. It takes the caught exception's
                // InnerException as its own inner exception, not the caught exception itself.
                throw new PlatformTransientRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (ThrottledRetryExhaustedException e)
            {
                throw new PlatformThrottledRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryExhaustedException e)
            {
                throw new PlatformRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryCompensationException e)
            {
                throw new PlatformRetryCompensationException(e.Message, e);
            }
            catch (HttpRequestException e)
            {
                throw new PlatformException(e.Message, e);
            }
            catch (TimeoutException e)
            {
                throw new PlatformTimeoutException(e.Message, e);
            }
            catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter lets a cancellation requested through the caller's token propagate
                // unchanged, while any other OperationCanceledException becomes a timeout. With
                // CancellationToken.None, as the token-less overload passes,
                // IsCancellationRequested is always false, so every such cancellation is reported
                // as a PlatformTimeoutException.
                throw new PlatformTimeoutException(e.Message, e);
            }
        }

        public Task<IResponse<T>> ExecuteAsync<T>(IRequest request, IRetryPolicy retryPolicy) where T : class
        {
            return ExecuteAsync<T>(request, retryPolicy, CancellationToken.None);
        }

        public async Task<IResponse<T>> ExecuteAsync<T>(IRequest request, IRetryPolicy retryPolicy, CancellationToken cancellationToken) where T : class
        {
            try
            {
                // The retry policy is passed to the inner handler unchanged. The catch clauses
                // below repeat those of the overload above.
                return new PlatformResponse<T>(await _innerHandler.ExecuteAsync<T>(request, retryPolicy, cancellationToken));
            }
            catch (TransientRetryExhaustedException e)
            {
                throw new PlatformTransientRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (ThrottledRetryExhaustedException e)
            {
                throw new PlatformThrottledRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryExhaustedException e)
            {
                throw new PlatformRetryExhaustedException(e.RetriesAttempted, e.RecommendedDelay, e.Message, e.InnerException);
            }
            catch (RetryCompensationException e)
            {
                throw new PlatformRetryCompensationException(e.Message, e);
            }
            catch (HttpRequestException e)
            {
                throw new PlatformException(e.Message, e);
            }
            catch (TimeoutException e)
            {
                throw new PlatformTimeoutException(e.Message, e);
            }
            catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested)
            {
                throw new PlatformTimeoutException(e.Message, e);
            }
        }

        #endregion
    }
}
