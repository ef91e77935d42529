/*
 * Sends notification events and registers or fetches notification templates over HTTP, using route
 * names that resolve against the configured service URL. Each public call validates its arguments
 * and, where there is a body, serializes it to JSON. It then builds a request through
 * CreateRequestAsync, which fetches a fresh token each time, and runs it through the request
 * handler under the retry policy. ThrowOnError turns a failed response into an exception. The
 * overloads without a token pass CancellationToken.None, and a retry policy from a factory asks
 * _retryPolicy_OnIsTransient whether a failure is worth retrying.
 */
using System;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Client;
using ITokenProvider = Brabefen.Cloud.Client.ITokenProvider;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Web;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Notification
{
  public class NotificationClient : INotificationClient
  {
    #region Constructors

    /// <summary>
    /// Options must be non-null; whether failed calls are retried depends only on
    /// options.RetryFactory.
    /// </summary>
    public NotificationClient( NotificationClientOptions options )
    {
      Guard.ArgumentNotNull( options, "options" );
      
      _callContext = new RequestConfig( options.ServiceUrl );
      // API_URIS is a field initializer, so it is already filled when the constructor body runs;
      // registering it here lets GetUri resolve the names used by the public methods.
      _callContext.AddApiUris( API_URIS );

      if ( options.RetryFactory != null )
      {
        // Count, initial interval and increment come from options (defaults 3, 5 s and 10 s),
        // while the three fast retry intervals are fixed at 1, 2 and 3 seconds.
        _retry = options.RetryFactory.GetRetryPolicy( "NotificationClient",
            retryCount: options.RetryCount,
            retryInitialInterval: options.RetryInitialInterval,
            retryIncrement: options.RetryIncrement,
            firstFastRetryInterval: TimeSpan.FromSeconds( 1 ),
            secondFastRetryInterval: TimeSpan.FromSeconds( 2 ),
            thirdFastRetryInterval: TimeSpan.FromSeconds( 3 ) );

        // Without this subscription the policy would not use this client's status-code rules to
        // decide which errors are transient.
        _retry.OnIsTransient += _retryPolicy_OnIsTransient;
      }
      else
      {
        // With no factory, failed calls are not retried and the transient handler is never
        // attached.
        _retry = new NoRetryPolicy();
      }

      _tokenProvider = options.TokenProvider;
      // A null InnerHandler falls back to a new RequestHandler.
      _handler = options.InnerHandler ?? new RequestHandler();
      _requestTimeout = options.DefaultRequestTimeout;
    }

    #endregion
    
    #region Private Fields

    private readonly IRequestHandler _handler;
    private readonly IRequestConfig _callContext;
    private readonly ITraceEventProvider _logger;
    private readonly IRetryPolicy _retry;
    private readonly ITokenProvider _tokenProvider;
    private TimeSpan _requestTimeout;

    public const string ServiceName = "Notification";

    /// <summary>
    /// Route names used with GetUri; the GetTemplate route carries format placeholders filled in
    /// GetNotificationTemplateAsync.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string> API_URIS = new System.Collections.Generic.Dictionary<string, string>()
        {
            { "SendNotificationEvent", @"/api/v1.0/NotificationEvent.Raise" },
            { "GetTemplate", @"/api/v1.0/NotificationTemplates(Id='{0}',AppId={1},LanguageCode='{2}')" },
            { "CreateTemplate", @"/api/v1.0/NotificationTemplates" },
        };

    #endregion

    #region Public Methods

    public Task SendNotificationAsync(NotificationEvent notificationEvent)
    {
      return SendNotificationAsync(notificationEvent, CancellationToken.None);
    }

    public Task RegisterNotificationTemplateAsync(NotificationTemplate template)
    {
      return RegisterNotificationTemplateAsync(template, CancellationToken.None);
    }

    public Task<NotificationTemplate> GetNotificationTemplateAsync(string templateId, Guid appId, string language)
    {
      return GetNotificationTemplateAsync(templateId, appId, language, CancellationToken.None);
    }

    #endregion

    #region Public Async Methods

    public async Task RegisterNotificationTemplateAsync(NotificationTemplate template, CancellationToken cancellationToken)
    {
      Guard.ArgumentNotNull(template, "template");

      // The template is sent as-is as the JSON body of a POST to the CreateTemplate route.
      var serializedTemplate = JsonConvert.SerializeObject(template);

      var request = await CreateRequestAsync(_callContext.GetUri("CreateTemplate")
          , HttpMethod.Post
          , new StringContent(serializedTemplate)
          ).ConfigureAwait(false);

      var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
      // Runs only after the handler has finished any retries, so the caller sees the final
      // outcome.
      response.ThrowOnError();
    }

    public async Task<NotificationTemplate> GetNotificationTemplateAsync(string templateId, Guid appId, string language, CancellationToken cancellationToken)
    {
      Guard.ArgumentNotNullOrEmptyString(templateId, "templateId");
      Guard.ArgumentNotDefaultValue(appId, "appId");

      // For example, templateId "welcome", an appId and language "en" give
      // NotificationTemplates(Id='welcome',AppId=<guid>,LanguageCode='en').
      var uri = new Uri(string.Format(_callContext.GetUri("GetTemplate").ToString(), templateId, appId, language));
      var request = await CreateRequestAsync(uri, HttpMethod.Get).ConfigureAwait(false);

      var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
      response.ThrowOnError();

      // The response body is read as JSON and mapped onto NotificationTemplate.
      return JsonConvert.DeserializeObject<NotificationTemplate>(response.ContentString);
    }

    public async Task SendNotificationAsync(NotificationEvent notificationEvent, CancellationToken cancellationToken)
    {
      Guard.ArgumentNotNull(notificationEvent, "notificationEvent");

      var serializedMessage = JsonConvert.SerializeObject(notificationEvent);
      // The doubled braces are format escapes, so an event serialized as {"A":1} is sent as {
      // event: {"A":1} }.
      serializedMessage = string.Format("{{ event: {0} }}", serializedMessage);

      var request = await CreateRequestAsync(_callContext.GetUri("SendNotificationEvent"), HttpMethod.Post, new StringContent(serializedMessage)).ConfigureAwait(false);

      var response = await _handler.ExecuteAsync<string>(request, _retry, cancellationToken).ConfigureAwait(false);
      response.ThrowOnError();
    }

    #endregion
    
    #region Private Async Methods

    /// <summary>
    /// A token is fetched for every request and its values are written into the shared
    /// _callContext, so the context keeps whatever the latest call stored; Authorization is read
    /// back from that context after the write.
    /// </summary>
    private async Task<IRequest> CreateRequestAsync(Uri uri, HttpMethod method, HttpContent content = null, string contentType = "application/json")
    {
      var accessToken = await _tokenProvider.RetrieveTokenAsync().ConfigureAwait(false);
      _callContext.AccessToken = accessToken.Token;
      _callContext.RefreshToken = accessToken.RefreshToken;
      _callContext.ClientId = accessToken.ClientId;

      return new Request(uri)
      {
        Method = method,
        Content = content,
        Authorization = _callContext.AccessToken,
        Timeout = _requestTimeout,
        SessionId = _callContext.SessionId,
        ContentType = contentType,
      };
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Decides whether a failed call counts as transient and should be retried.
    /// </summary>
    private void _retryPolicy_OnIsTransient(object sender, OnIsTransientEventArgs e)
    {
      var nonTransientHttpStatusCodes = new[]
      {
        HttpStatusCode.BadRequest,
        HttpStatusCode.NotFound,
        HttpStatusCode.Forbidden,
      };

      if (e.Exception is ResponseException)
      {
        var response = ((ResponseException)e.Exception).Response;

        // setting this to true will invoke the retry.
        e.Result = nonTransientHttpStatusCodes.Contains(response.StatusCode) == false;
      }
      else if (e.Exception is TimeoutException || (e.Exception is HttpRequestException && e.Exception.InnerException != null && e.Exception.InnerException is System.Net.Sockets.SocketException))
      {
        e.Result = true;
      }
    }

    #endregion
  }
}
