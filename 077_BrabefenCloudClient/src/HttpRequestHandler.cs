/*
 * Sends requests over one HttpClient per handler. ExecuteAsync turns an IHttpRequest into an
 * HttpRequestMessage via the message factory, sends it, and has the response factory wrap the
 * reply as an IHttpResponse. Default hands out one lazily created shared handler with an infinite
 * timeout.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Client
{
    public class HttpRequestHandler : IHttpRequestHandler
    {
        static object syncRoot = new Object();
        static volatile HttpRequestHandler instance;

        readonly HttpClient _httpClient;
        /// <summary>
        /// Internal and writable so code in this assembly can swap the factories after
        /// construction.
        /// </summary>
        internal IHttpRequestMessageFactory _messageFactory;
        internal IResponseFactory _responseFactory;

        public HttpRequestHandler(HttpRequestHandlerOptions options = null)
        {
            if (options?.MessageHandler != null)
            {
                _httpClient = new HttpClient(options.MessageHandler);
            }
            else
            {
                _httpClient = new HttpClient();
            }
            // Without options the client never times out on its own; per-request limits come from
            // ExecuteAsync.
            _httpClient.Timeout = options?.DefaultTimeout ?? Timeout.InfiniteTimeSpan;
            _messageFactory = new HttpRequestMessageFactory();
            _responseFactory = new ResponseFactory();
        }

        public TimeSpan DefaultTimeout => _httpClient.Timeout;

        public async Task<IHttpResponse> ExecuteAsync(IHttpRequest request, CancellationToken cancellationToken)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            HttpRequestMessage requestMessage = _messageFactory.CreateFromRequest(request);
            // Only a concrete HttpRequest supplies its own Timeout here; other IHttpRequest
            // implementations, or a null Timeout, fall back to the client's default.
            TimeSpan timeout = (request as HttpRequest)?.Timeout ?? DefaultTimeout;
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
                {
                    // The timeout source is used only when the caller passed no token; a caller
                    // token replaces it, so a 30 s request timeout, for example, is then not
                    // enforced by this source.
                    if (cancellationToken == CancellationToken.None && timeout != Timeout.InfiniteTimeSpan)
                    {
                        cancellationToken = cts.Token;
                    }

                    HttpCompletionOption completionOption = (request.CompletionOption == ResponseCompletionOption.ResponseContentRead) ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead;
                    HttpResponseMessage responseMessage = await _httpClient.SendAsync(requestMessage, completionOption, cancellationToken).ConfigureAwait(false);
                    return await _responseFactory.CreateFromHttpResponseMessageAsync(responseMessage).ConfigureAwait(false);
                }
            }
            catch (HttpRequestException ex)
            {
                // Transport failures are rethrown as RequestException carrying the request;
                // non-success status codes are not treated as errors here.
                throw new RequestException(request, ex.Message, ex);
            }
        }

        public static HttpRequestHandler Default
        {
            get
            {
                // Double-checked locking: the volatile field lets the unlocked check see a fully
                // constructed instance, and the second check inside the lock stops two threads
                // from both creating one.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new HttpRequestHandler();
                        }
                    }
                }

                return instance;
            }
        }
    }
}
