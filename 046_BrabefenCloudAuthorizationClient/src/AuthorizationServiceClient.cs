/*
 * Obtains OAuth tokens from an authorization service by posting form fields to its Token endpoint,
 * using either a username and password or a refresh token, and keeps the last token received in a
 * shared field. RetrieveTokenAsync returns that cached token and refreshes it first when it has
 * expired, so GetTokenAsync must be called, or a token supplied through the options, before
 * RetrieveTokenAsync is used. Every request goes through the configured handler wrapped with
 * wait-and-retry behaviour. Request and response failures surface as AuthorizationException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Client.Resiliency;

namespace Brabefen.Cloud.Authorization.Client
{
  /// <summary>
  /// Standard Authorization Service client.
  /// </summary>
  public class AuthorizationServiceClient : IAuthorizationServiceClient, ITokenProvider
  {
    readonly IHttpRequestHandler _requestHandler;
    readonly string _clientId;
    readonly Uri _baseUri;
    /// <summary>
    /// Each successful token request overwrites this field, including direct calls to GetTokenAsync
    /// and RefreshTokenAsync, and RetrieveTokenAsync reads it.
    /// </summary>
    IAccessToken _accessToken = null;
    readonly TimeSpan _defaultRequestTimeout;
    /// <summary>
    /// Lets only one refresh run at a time, so concurrent callers that find an expired token do not
    /// each send their own refresh request.
    /// </summary>
    readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);

    public AuthorizationServiceClient(AuthorizationClientOptions options)
    {
      if (options == null) throw new ArgumentNullException("options");

      _clientId = options.ClientId;
      _baseUri = options.AuthServiceUrl;
      _accessToken = options.Token;
      _defaultRequestTimeout = options.DefaultRequestTimeout;

      // setup http request handler
      var handler = options.RequestHandler ?? HttpRequestHandler.Default;
      var builder = new ResilientHttpRequestHandlerBuilder(handler);

      // Wraps the chosen handler with wait-and-retry behaviour configured from RetryCount and
      // RetrySleepDurationProvider.
      _requestHandler = builder.UseDefaultWaitAndRetry(options.RetryCount, options.RetrySleepDurationProvider, null).Build();
    }

    /// <summary>
    /// Request a token
    /// </summary>
    /// <param name="userName">Username</param>
    /// <param name="password">Password</param>
    /// <param name="cancellationToken"><see cref="CancellationToken"/></param>
    /// <returns>Returns <see cref="IAccessToken"/>.</returns>
    public async Task<IAccessToken> GetTokenAsync(string userName, string password, CancellationToken cancellationToken)
    {
      if (userName == null) throw new ArgumentNullException("userName");
      if (password == null) throw new ArgumentNullException("password");

      var formUrlParams = new Dictionary<string, string>();
      formUrlParams[Constants.CLIENT_ID] = _clientId;
      formUrlParams[Constants.USERNAME] = userName;
      formUrlParams[Constants.PASSWORD] = password;
      formUrlParams[Constants.GRANT_TYPE] = Constants.GRANT_TYPE_PASSWORD;

      return await this.RequestTokenAsync(formUrlParams, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes existing OAuth token.
    /// </summary>
    /// <param name="refreshToken"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<IAccessToken> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken)
    {
      if (refreshToken == null) throw new ArgumentNullException("refreshToken");

      var formUrlParams = new Dictionary<string, string>();
      formUrlParams[Constants.CLIENT_ID] = _clientId;
      formUrlParams[Constants.REFRESH_TOKEN] = refreshToken;
      formUrlParams[Constants.GRANT_TYPE] = Constants.GRANT_TYPE_REFRESH;

      return await this.RequestTokenAsync(formUrlParams, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Retrieves valid token.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<IAccessToken> RetrieveTokenAsync(CancellationToken cancellationToken)
    {
      // Fails here instead of requesting a token, because this client stores no credentials it
      // could use to get one.
      if (_accessToken == null)
        throw new AuthorizationException("You should authorize client first using GetTokenAsync or supply existing token via options.Token property");

      if (_accessToken.IsExpired())
      {
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
          // The token is checked again after taking the lock because another caller may have
          // refreshed it during the wait. RequestTokenAsync stores the new token in _accessToken,
          // which is why the refresh result is not used here.
          if (_accessToken.IsExpired())
            await this.RefreshTokenAsync(_accessToken.RefreshToken, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
          _refreshLock.Release();
        }
      }

      return _accessToken;
    }

    /// <summary>
    /// Sends a request to Authentication Service to obtain OAuth token.
    /// </summary>
    /// <param name="formUrlParams"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="AuthorizationException"/>
    private async Task<IAccessToken> RequestTokenAsync(IDictionary<string, string> formUrlParams, CancellationToken cancellationToken)
    {
      if (formUrlParams == null) throw new ArgumentNullException("formUrlParams");

      // Trailing slashes are trimmed so that a base path ending in "/auth/" or "/auth" both yield
      // ".../auth/Token".
      var request = new HttpRequest(new Uri(_baseUri.ToString().TrimEnd('/') + "/Token"));
      request.Method = RequestMethod.Post;
      request.Parameters.Add(new FormUriEncodedParameter(formUrlParams));
      request.Timeout = _defaultRequestTimeout;

      try
      {
        var response = await _requestHandler
          .ExecuteAsync(request, cancellationToken).ConfigureAwait(false);

        var contract = await response
          .ReadAsDtoAsync<OAuthResponse>(true).ConfigureAwait(false);

        var accessToken = AccessToken.CreateFromResponse(contract, _clientId);
        _accessToken = accessToken;

        return accessToken;
      }
      catch (Exception ex) when (ex is RequestException || ex is ResponseException)
      {
        // Only request and response errors are wrapped here; any other exception type propagates
        // unchanged.
        throw new AuthorizationException(ex.Message, ex);
      }
    }
  }
}
