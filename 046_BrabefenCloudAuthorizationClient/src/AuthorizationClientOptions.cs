using System;
using Brabefen.Cloud.Client;

namespace Brabefen.Cloud.Authorization.Client
{
  /// <summary>
  /// Authorization client options.
  /// </summary>
  public class AuthorizationClientOptions
  {
    public AuthorizationClientOptions(Uri authServiceUrl, string clientId)
    {
      if (authServiceUrl == null) throw new ArgumentNullException("authServiceUrl");
      if (clientId == null) throw new ArgumentNullException("clientId");

      this.ClientId = clientId;
      this.AuthServiceUrl = authServiceUrl;

      this.RetryCount = 3;
      this.DefaultRequestTimeout = TimeSpan.FromMinutes(1);
    }

    /// <summary>
    /// 	Unique client id.
    /// </summary>
    public string ClientId { get; private set; }

    /// <summary>
    /// Timeout interval for each request to Authorization Service.
    /// </summary>
    /// <remarks>Default value is one minute.</remarks>
    public TimeSpan DefaultRequestTimeout { get; set; }

    /// <summary>
    /// 	Url of Authorization Service.
    /// </summary>
    public Uri AuthServiceUrl { get; private set; }

    /// <summary>
    /// Existing access token to use.
    /// </summary>
    public IAccessToken Token { get; set; }

    /// <summary>
    /// Custom <see cref="IHttpRequestHandler"/> implementation.
    /// </summary>
    public IHttpRequestHandler RequestHandler { get; set; }

    /// <summary>
    /// Number of attempts to retry failed requests.
    /// </summary>
    /// <seealso cref="RetrySleepDurationProvider"/>
    public int RetryCount { get; set; }

    /// <summary>
    /// Timeout interval between each attempt to retry failed request.
    /// </summary>
    public Func<int, TimeSpan> RetrySleepDurationProvider { get; set; }
  }
}
