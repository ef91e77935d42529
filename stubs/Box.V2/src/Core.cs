// Stand-in for the Box.V2 SDK's configuration, JSON converter, OAuth session, request handlers and exception
// (Box.V2.Config, .Converter, .Auth, .Request, .Services, .Exceptions): plain HttpClient calls to the Box API.
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Box.V2.Config
{
    public class BoxConfig
    {
        public BoxConfig(string clientId, string clientSecret, Uri redirectUri, string asUser = null)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            RedirectUri = redirectUri;
            AsUser = asUser;
        }

        public string ClientId { get; }
        public string ClientSecret { get; }
        public Uri RedirectUri { get; }
        public string AsUser { get; }
        /// <summary>The API host; the API, upload and token addresses lie under it.</summary>
        public Uri BoxApiHostUri { get; set; } = new Uri("https://api.box.com/");
        public Uri BoxApiUri => new Uri(BoxApiHostUri, "2.0/");
        public Uri BoxUploadUri => BoxApiHostUri.Host == "api.box.com" ? new Uri("https://upload.box.com/api/2.0/") : new Uri(BoxApiHostUri, "api/2.0/");
        public Uri BoxAuthTokenUri => new Uri(BoxApiHostUri, "oauth2/token");
    }
}

namespace Box.V2.Converter
{
    public class BoxJsonConverter
    {
        public T Parse<T>(string content) => JsonConvert.DeserializeObject<T>(content);
        public string Serialize<T>(T entity) => JsonConvert.SerializeObject(entity);
    }
}

namespace Box.V2.Auth
{
    public class OAuthSession
    {
        public OAuthSession(string accessToken, string refreshToken, int expiresIn, string tokenType)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            ExpiresIn = expiresIn;
            TokenType = tokenType;
        }

        [JsonProperty("access_token")] public string AccessToken { get; }
        [JsonProperty("refresh_token")] public string RefreshToken { get; }
        [JsonProperty("expires_in")] public int ExpiresIn { get; }
        [JsonProperty("token_type")] public string TokenType { get; }
    }

    public class SessionAuthenticatedEventArgs : EventArgs
    {
        public SessionAuthenticatedEventArgs(OAuthSession session) { Session = session; }
        public OAuthSession Session { get; }
    }

    public interface IAuthRepository
    {
        OAuthSession Session { get; }
        event EventHandler<SessionAuthenticatedEventArgs> SessionAuthenticated;
        Task<OAuthSession> RefreshAccessTokenAsync(string accessToken);
    }
}

namespace Box.V2.Exceptions
{
    public class BoxException : Exception
    {
        public BoxException(string message, HttpStatusCode statusCode, HttpResponseHeaders responseHeaders) : base(message)
        {
            StatusCode = statusCode;
            ResponseHeaders = responseHeaders;
        }

        public HttpStatusCode StatusCode { get; }
        public HttpResponseHeaders ResponseHeaders { get; }
    }
}

namespace Box.V2.Request
{
    public interface IRequestHandler
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, TimeSpan? timeout);
    }

    public class HttpRequestHandler : IRequestHandler
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, TimeSpan? timeout)
        {
            using (var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromMinutes(1)))
                return await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        }
    }

    /// <summary>Lets at most a given number of requests run at once through the inner handler.</summary>
    public class ThrottledRequestHandler<T> : IRequestHandler where T : IRequestHandler
    {
        private readonly T _inner;
        private readonly SemaphoreSlim _slots;

        public ThrottledRequestHandler(T inner, int maxConcurrent = 10)
        {
            _inner = inner;
            _slots = new SemaphoreSlim(maxConcurrent);
        }

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, TimeSpan? timeout)
        {
            await _slots.WaitAsync().ConfigureAwait(false);
            try { return await _inner.SendAsync(request, timeout).ConfigureAwait(false); }
            finally { _slots.Release(); }
        }
    }
}

namespace Box.V2.Services
{
    using Box.V2.Exceptions;
    using Box.V2.Request;

    public class BoxService
    {
        private readonly IRequestHandler _handler;

        public BoxService(IRequestHandler handler) { _handler = handler; }

        /// <summary>Sends the request; an answer other than 2xx becomes a BoxException with the body as its message.</summary>
        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, TimeSpan? timeout = null)
        {
            var response = await _handler.SendAsync(request, timeout).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var body = response.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : "";
                throw new BoxException(body, response.StatusCode, response.Headers);
            }
            return response;
        }
    }
}
