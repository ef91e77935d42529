/*
 * Holds the settings that NotificationClient reads once in its constructor. A service URL and a
 * token provider are required, and both are checked for null. All other settings can be changed
 * after construction and have defaults.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Notification
{
  public class NotificationClientOptions
  {
    #region Constructors

    public NotificationClientOptions( Uri serviceUrl, ITokenProvider tokenProvider )
    {
      Guard.ArgumentNotNull( serviceUrl, "serviceUrl" );
      Guard.ArgumentNotNull( tokenProvider, "tokenProvider" );

      this.ServiceUrl = serviceUrl;
      this.TokenProvider = tokenProvider;

      // Defaults are 3 retries, a 5 s first interval, a 10 s increment and a 1 minute timeout; the
      // retry values take effect only when RetryFactory is set.
      this.RetryCount = 3;
      this.RetryInitialInterval = TimeSpan.FromSeconds( 5 );
      this.RetryIncrement = TimeSpan.FromSeconds( 10 );
      this.DefaultRequestTimeout = TimeSpan.FromMinutes( 1 ); // default timeout for any request
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// When left null, the client creates its own RequestHandler.
    /// </summary>
    public IRequestHandler InnerHandler { get; set; }

    /// <summary>
    /// When left null, the client does not retry failed calls.
    /// </summary>
    public IRetryFactory RetryFactory { get; set; }

    public ITokenProvider TokenProvider { get; private set; }

    public Uri ServiceUrl { get; private set; }

    public TimeSpan DefaultRequestTimeout { get; set; }

    public int RetryCount { get; set; }

    public TimeSpan RetryInitialInterval { get; set; }

    public TimeSpan RetryIncrement { get; set; }

    public ITraceEventProvider Logger { get; set; }

    #endregion
  }
}
