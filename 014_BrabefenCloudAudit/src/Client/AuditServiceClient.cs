/*
 * Sends audit events to a remote service over HTTP. The constructor copies the settings from the
 * options object. It then wraps the given request handler, or a default one, with wait-and-retry
 * and unauthorized-retry behaviour built from the retry settings and the token provider. Each send
 * fetches a bearer token, posts the event as JSON and rewraps application exceptions as audit
 * exceptions.
 */
using System;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Client.Resiliency;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Audit.Client
{
    public class AuditServiceClient : IAuditServiceClient
    {
        private readonly IHttpRequestHandler _requestHandler;
        private readonly ITokenProvider _tokenProvider;
        private readonly Uri _baseUri;
        private readonly TimeSpan _defaultRequestTimeout;
        public const string ServiceName = "AuditService";

        public AuditServiceClient(AuditClientOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            _baseUri = options.ServiceUri;
            _tokenProvider = options.TokenProvider;
            _defaultRequestTimeout = options.DefaultRequestTimeout;

            var requestHandler = options.RequestHandler != null ? options.RequestHandler : HttpRequestHandler.Default;
            var resilientHandler = new ResilientHttpRequestHandlerBuilder(requestHandler);
            // Options are read only here, so changing them once the client exists does not affect
            // it.
            _requestHandler = resilientHandler.UseDefaultWaitAndRetry(options.RetryCount, options.RetrySleepDurationProvider, null).UseUnauthorizedRetry(_tokenProvider).Build();
        }

        public async Task SendAuditEventAsync(AuditEventDTO dto, CancellationToken cancellationToken)
        {
            if (dto == null)
                throw new ArgumentNullException("dto");

            try
            {
                // A token is fetched on every send, and its Token value fills the Authorization
                // header.
                var token = await _tokenProvider.RetrieveTokenAsync(cancellationToken).ConfigureAwait(false);

                var request = new HttpRequest(_baseUri, "/api/v1.0/AuditEvents")
                {
                    Method = RequestMethod.Post,
                    HttpHeaders =
                    {
                        { "Authorization", $"Bearer {token.Token}" }
                    },
                    Timeout = _defaultRequestTimeout
                };
                request.Parameter(new StringBodyParameter(JsonConvert.SerializeObject(dto), "application/json"));

                var response = await _requestHandler.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
                // Error responses raise here, and they reach the catch below only if they derive
                // from ApplicationException.
                response.ThrowOnError();
            }
            catch (ApplicationException e)
            {
                // Other exception types, such as cancellation, pass through unwrapped.
                throw new AuditException(e.Message, e);
            }
        }
    }
}
