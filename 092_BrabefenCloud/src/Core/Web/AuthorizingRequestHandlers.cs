using System;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Web
{
    /// <summary>Sets a request's bearer token from a source before handing it to an inner handler.</summary>
    public abstract class AuthorizingRequestHandler : IRequestHandler
    {
        private readonly IRequestHandler _inner;

        protected AuthorizingRequestHandler(IRequestHandler inner)
        {
            _inner = inner ?? new RequestHandler();
        }

        public event OnAuthorizeHandler OnAuthorize
        {
            add { _inner.OnAuthorize += value; }
            remove { _inner.OnAuthorize -= value; }
        }

        protected abstract Task<string> GetTokenAsync(IRequest request, CancellationToken cancellationToken);

        public Task<IResponse<T>> ExecuteAsync<T>(IRequest request) where T : class
            => ExecuteAsync<T>(request, new NoRetryPolicy(), CancellationToken.None);

        public Task<IResponse<T>> ExecuteAsync<T>(IRequest request, CancellationToken cancellationToken) where T : class
            => ExecuteAsync<T>(request, new NoRetryPolicy(), cancellationToken);

        public Task<IResponse<T>> ExecuteAsync<T>(IRequest request, IRetryPolicy retryPolicy) where T : class
            => ExecuteAsync<T>(request, retryPolicy, CancellationToken.None);

        public async Task<IResponse<T>> ExecuteAsync<T>(IRequest request, IRetryPolicy retryPolicy, CancellationToken cancellationToken) where T : class
        {
            var token = await GetTokenAsync(request, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(token))
                request.Authorization = token;
            return await _inner.ExecuteAsync<T>(request, retryPolicy, cancellationToken).ConfigureAwait(false);
        }
    }

    public class TokenAwareRequestHandler : AuthorizingRequestHandler
    {
        private readonly ITokenProvider _tokenProvider;

        public TokenAwareRequestHandler(ITokenProvider tokenProvider) : this(tokenProvider, new RequestHandler())
        {
        }

        public TokenAwareRequestHandler(ITokenProvider tokenProvider, IRequestHandler inner) : base(inner)
        {
            _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        }

        protected override async Task<string> GetTokenAsync(IRequest request, CancellationToken cancellationToken)
            => (await _tokenProvider.RetrieveTokenAsync(cancellationToken).ConfigureAwait(false))?.Token;
    }

    public class ClientSessionAwareRequestHandler : AuthorizingRequestHandler
    {
        private readonly IClientSessionManager _sessions;

        public ClientSessionAwareRequestHandler(IRequestHandler inner, IClientSessionManager sessions) : base(inner)
        {
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        }

        protected override Task<string> GetTokenAsync(IRequest request, CancellationToken cancellationToken)
            => Task.FromResult(request.SessionId == Guid.Empty ? null : _sessions.Get(request.SessionId)?.Token);
    }

    public class AppSessionAwareRequestHandler : AuthorizingRequestHandler
    {
        private readonly Guid _sessionId;
        private readonly IAppLocalSessionManager _sessions;

        public AppSessionAwareRequestHandler(IRequestHandler inner, Guid sessionId, IAppLocalSessionManager sessions) : base(inner)
        {
            _sessionId = sessionId;
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        }

        protected override async Task<string> GetTokenAsync(IRequest request, CancellationToken cancellationToken)
            => (await _sessions.EnsureSessionAsync(_sessionId).ConfigureAwait(false))?.AccessToken;
    }
}
