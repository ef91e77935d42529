using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Web
{
    /// <summary>Lets at most maxConcurrentRequests requests run at once through the inner handler and sends a
    /// request answered 429 (Too Many Requests) again after the Retry-After delay, up to maxThrottledRetries times.</summary>
    public class ThrottledRequestHandler<THandler> : IRequestHandler where THandler : IRequestHandler
    {
        private readonly THandler _inner;
        private readonly SemaphoreSlim _slots;
        private readonly int _maxThrottledRetries;

        public ThrottledRequestHandler(THandler inner, int maxConcurrentRequests, int maxThrottledRetries)
        {
            _inner = inner;
            _slots = new SemaphoreSlim(Math.Max(1, maxConcurrentRequests));
            _maxThrottledRetries = maxThrottledRetries;
        }

        public event OnAuthorizeHandler OnAuthorize
        {
            add { _inner.OnAuthorize += value; }
            remove { _inner.OnAuthorize -= value; }
        }

        public Task<IResponse<T>> ExecuteAsync<T>(IRequest request) where T : class
            => ExecuteAsync<T>(request, new NoRetryPolicy(), CancellationToken.None);

        public Task<IResponse<T>> ExecuteAsync<T>(IRequest request, CancellationToken cancellationToken) where T : class
            => ExecuteAsync<T>(request, new NoRetryPolicy(), cancellationToken);

        public Task<IResponse<T>> ExecuteAsync<T>(IRequest request, IRetryPolicy retryPolicy) where T : class
            => ExecuteAsync<T>(request, retryPolicy, CancellationToken.None);

        public async Task<IResponse<T>> ExecuteAsync<T>(IRequest request, IRetryPolicy retryPolicy, CancellationToken cancellationToken) where T : class
        {
            for (var attempt = 0; ; attempt++)
            {
                IResponse<T> response;
                await _slots.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    response = await _inner.ExecuteAsync<T>(request, retryPolicy, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    _slots.Release();
                }
                if (response == null || (int)response.StatusCode != 429 || attempt >= _maxThrottledRetries)
                    return response;
                var retryAfter = response.Headers?.RetryAfter?.Delta ?? TimeSpan.FromSeconds(1);
                await Task.Delay(retryAfter, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
