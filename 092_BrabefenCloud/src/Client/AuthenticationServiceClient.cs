using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Models;
using Brabefen.Cloud.Core.Web;
using Newtonsoft.Json.Linq;

namespace Brabefen.Cloud.Client
{
    /// <summary>
    /// A client of the identity service: hands out the access token of the current user context,
    /// refreshes it at the service's token endpoint once it expired, and reads the service catalog.
    /// </summary>
    public class AuthenticationServiceClient : IAuthenticationServiceClient
    {
        private readonly string _clientId;
        private readonly Uri _serviceRoot;
        private readonly string _thumbPrint;
        private readonly IUserContextProvider _userContext;
        private readonly IRequestHandler _handler = new RequestHandler();
        private readonly IRetryPolicy _retryPolicy;
        private TokenValue _appToken;

        public AuthenticationServiceClient(string clientId, Uri identityServiceUri, IUserContextProvider userContext)
            : this(clientId, identityServiceUri, null, userContext)
        {
        }

        public AuthenticationServiceClient(string clientId, Uri identityServiceUri, string thumbPrint, IUserContextProvider userContext)
        {
            _clientId = clientId;
            _serviceRoot = identityServiceUri ?? throw new ArgumentNullException(nameof(identityServiceUri));
            _thumbPrint = thumbPrint;
            _userContext = userContext;
            SessionManager = new UserContextSessions(this);
        }

        public AuthenticationServiceClient(string clientId, Uri identityServiceUri, IUserContextProvider userContext, string thumbPrint, IRequestHandler handler)
            : this(clientId, identityServiceUri, thumbPrint, userContext)
        {
            _handler = handler ?? new RequestHandler();
        }

        public AuthenticationServiceClient(AuthenticationClientOptions options)
            : this(options.ClientId, options.IdentityServiceUri, options.UserContext, options.ThumbPrint, options.InnerHandler)
        {
            _retryPolicy = options.RetryPolicy;
        }

        /// <summary>Signs in with a user name and password (the password grant); without a user context this token is the one handed out.</summary>
        public async Task<IAccessToken> AuthenticateAsync(string userName, string password)
        {
            var request = new Request(new Uri(Root + "/token")) { Method = HttpMethod.Post, ThumbPrint = _thumbPrint }
                .ContentParam("grant_type", "password")
                .ContentParam("username", userName)
                .ContentParam("password", password)
                .ContentParam("client_id", _clientId);
            var response = await _handler.ExecuteAsync<string>(request, _retryPolicy).ConfigureAwait(false);
            response.ThrowOnError();
            var json = JObject.Parse(response.ContentString);
            return _appToken = new TokenValue
            {
                Token = (string)json["access_token"],
                RefreshToken = (string)json["refresh_token"],
                ClientId = _clientId,
                Expiry = DateTime.UtcNow.AddSeconds((double?)json["expires_in"] ?? 3600),
            };
        }

        public Guid SessionId => _userContext?.SessionId ?? Guid.Empty;

        /// <summary>The app that owns <paramref name="apiKey"/>, or null when the key is empty or unknown.</summary>
        public async Task<ApplicationDTO> GetAppFromApiKeyAsync(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey))
                return null;
            var request = new Request(new Uri(Root + "/api/v1.0/Applications?$filter=" + Uri.EscapeDataString("ApiKey eq '" + apiKey.Replace("'", "''") + "'")))
                { Method = HttpMethod.Get, ThumbPrint = _thumbPrint };
            var response = await _handler.ExecuteAsync<string>(request).ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return null;
            response.ThrowOnError();
            return JObject.Parse(response.ContentString)["value"]?.ToObject<List<ApplicationDTO>>().FirstOrDefault();
        }

        public IClientSessionManager SessionManager { get; }

        public async Task<IAccessToken> RetrieveTokenAsync(CancellationToken cancellationToken)
        {
            if (_userContext == null && _appToken != null)
                return _appToken.Expiry > DateTime.UtcNow || string.IsNullOrEmpty(_appToken.RefreshToken)
                    ? _appToken : _appToken = (TokenValue)await RefreshAsync(_appToken.RefreshToken).ConfigureAwait(false);
            if (_userContext == null)
                throw new InvalidOperationException("No user context to take an access token from.");
            var token = FromContext();
            if (token.Expiry > DateTime.UtcNow || string.IsNullOrEmpty(token.RefreshToken))
                return token;
            return await RefreshAsync(token.RefreshToken).ConfigureAwait(false);
        }

        public async Task<IAccessToken> RefreshAsync(string refreshToken)
        {
            var request = new Request(new Uri(Root + "/token")) { Method = HttpMethod.Post, ThumbPrint = _thumbPrint }
                .ContentParam("grant_type", "refresh_token")
                .ContentParam("refresh_token", refreshToken)
                .ContentParam("client_id", _clientId);
            var response = await _handler.ExecuteAsync<string>(request).ConfigureAwait(false);
            response.ThrowOnError();
            var json = JObject.Parse(response.ContentString);
            return new TokenValue
            {
                Token = (string)json["access_token"],
                RefreshToken = (string)json["refresh_token"] ?? refreshToken,
                ClientId = _clientId,
                Expiry = DateTime.UtcNow.AddSeconds((double?)json["expires_in"] ?? 3600),
            };
        }

        public async Task<IDictionary<string, DiscoveredService>> DiscoverServicesAsync()
        {
            var request = new Request(new Uri(Root + "/api/v1.0/ServiceCatalog")) { Method = HttpMethod.Get, ThumbPrint = _thumbPrint };
            var response = await _handler.ExecuteAsync<string>(request).ConfigureAwait(false);
            response.ThrowOnError();
            return JObject.Parse(response.ContentString)["value"].ToObject<List<ServiceCatalog>>()
                .Where(s => string.IsNullOrEmpty(s.TargetEnvironment))
                .GroupBy(s => s.Name)
                .ToDictionary(g => g.Key, g => new DiscoveredService { Name = g.Key, Url = new Uri(g.First().Url) });
        }

        private string Root => _serviceRoot.ToString().TrimEnd('/');

        private TokenValue FromContext()
        {
            return new TokenValue
            {
                Token = _userContext.AccessToken,
                RefreshToken = _userContext.RefreshToken,
                ClientId = _userContext.ClientId ?? _clientId,
                Expiry = _userContext.AccessTokenExpiryUtc,
            };
        }

        private class TokenValue : IAccessToken
        {
            public DateTime Expiry { get; set; }
            public string RefreshToken { get; set; }
            public string Token { get; set; }
            public string ClientId { get; set; }
        }

        /// <summary>The one session of the user context.</summary>
        private class UserContextSessions : IClientSessionManager
        {
            private readonly AuthenticationServiceClient _client;

            public UserContextSessions(AuthenticationServiceClient client) { _client = client; }

            public IAccessToken Get(Guid sessionId)
            {
                if (_client._userContext == null || sessionId != _client.SessionId)
                    return null;
                return _client.RetrieveTokenAsync(CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }
    }
}
