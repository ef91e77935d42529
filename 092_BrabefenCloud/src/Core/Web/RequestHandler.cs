using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Core.Web
{
    public class Response<T> : IResponse<T> where T : class
    {
        public T ResponseObject { get; set; }
        public string ContentString { get; set; }
        public ResponseStatus Status { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public HttpResponseHeaders Headers { get; set; }
        public int CurrentRetryNumber { get; set; }
        public Uri RequestUri { get; set; }
        public HttpMethod RequestMethod { get; set; }

        public void ThrowOnError()
        {
            if (Status != ResponseStatus.Success)
                throw new ResponseException<T>(this);
        }

        public void ThrowNakedResponseExceptionOnError()
        {
            if (Status != ResponseStatus.Success)
                throw new ResponseException(this);
        }
    }

    /// <summary>Sends requests over HttpClient; with a retry policy each failed attempt is judged by the policy,
    /// and the last response is returned when the policy gives up.</summary>
    public class RequestHandler : IRequestHandler
    {
        public event OnAuthorizeHandler OnAuthorize;

        private readonly bool _useDefaultCredentials;

        public RequestHandler() { }

        /// <summary>With <paramref name="useDefaultCredentials"/> requests sign in as the process's Windows user (on-premises services).</summary>
        public RequestHandler(bool useDefaultCredentials)
        {
            _useDefaultCredentials = useDefaultCredentials;
        }

        public Task<IResponse<T>> ExecuteAsync<T>(IRequest request) where T : class
        {
            return ExecuteAsync<T>(request, CancellationToken.None);
        }

        public Task<IResponse<T>> ExecuteAsync<T>(IRequest request, CancellationToken cancellationToken) where T : class
        {
            return ExecuteAsync<T>(request, new NoRetryPolicy(), cancellationToken);
        }

        public Task<IResponse<T>> ExecuteAsync<T>(IRequest request, IRetryPolicy retryPolicy) where T : class
        {
            return ExecuteAsync<T>(request, retryPolicy, CancellationToken.None);
        }

        public async Task<IResponse<T>> ExecuteAsync<T>(IRequest request, IRetryPolicy retryPolicy, CancellationToken cancellationToken) where T : class
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            retryPolicy = retryPolicy ?? new NoRetryPolicy();
            byte[] body = request.Content == null ? null : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var bodyHeaders = request.Content?.Headers.ToList();
            IResponse<T> response = null;
            try
            {
                await retryPolicy.ExecuteAsync(async () =>
                {
                    OnAuthorize?.Invoke(this, new OnAuthorizeEventArgs(request));
                    response = await SendAsync<T>(request, body, bodyHeaders, _useDefaultCredentials, cancellationToken).ConfigureAwait(false);
                    response.CurrentRetryNumber = retryPolicy.CurrentRetryNumber;
                    response.ThrowOnError();
                }).ConfigureAwait(false);
            }
            catch (ResponseException) when (response != null)
            {
            }
            catch (RetryExhaustedException ex) when (response != null && ex.InnerException is ResponseException)
            {
            }
            return response;
        }

        private static async Task<IResponse<T>> SendAsync<T>(IRequest request, byte[] body,
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IEnumerable<string>>> bodyHeaders,
            bool useDefaultCredentials, CancellationToken cancellationToken) where T : class
        {
            var uri = request.Uri;
            if (request.Parameters.Count > 0)
            {
                var query = string.Join("&", request.Parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
                uri = new Uri(uri + (string.IsNullOrEmpty(uri.Query) ? "?" : "&") + query);
            }
            using (var client = new HttpClient(new HttpClientHandler { UseDefaultCredentials = useDefaultCredentials }) { Timeout = request.Timeout > TimeSpan.Zero ? request.Timeout : TimeSpan.FromMinutes(1) })
            using (var message = new HttpRequestMessage(request.Method ?? HttpMethod.Get, uri))
            {
                if (!string.IsNullOrEmpty(request.Authorization))
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.Authorization);
                // content headers (Content-Type, Content-Length...) go on the body, an empty one if a PUT/POST... has none
                var contentHeaders = request.Headers.Where(header => !message.Headers.TryAddWithoutValidation(header.Key, header.Value)).ToList();
                if (body != null)
                {
                    message.Content = new ByteArrayContent(body);
                    foreach (var header in bodyHeaders)
                        message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                else if (request.ContentParameters.Count > 0)
                {
                    message.Content = new FormUrlEncodedContent(request.ContentParameters);
                }
                if (message.Content == null && contentHeaders.Count > 0 && message.Method != HttpMethod.Get && message.Method != HttpMethod.Head)
                    message.Content = new ByteArrayContent(new byte[0]);
                foreach (var header in contentHeaders.Where(h => message.Content != null))
                {
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                if (message.Content != null && !string.IsNullOrEmpty(request.ContentType))
                    message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);

                using (var http = await client.SendAsync(message, cancellationToken).ConfigureAwait(false))
                {
                    var response = new Response<T>
                    {
                        StatusCode = http.StatusCode,
                        Status = http.IsSuccessStatusCode ? ResponseStatus.Success : ResponseStatus.Error,
                        Headers = http.Headers,
                        RequestUri = uri,
                        RequestMethod = message.Method,
                    };
                    if (typeof(T) == typeof(Stream))
                    {
                        var stream = new MemoryStream();
                        await http.Content.CopyToAsync(stream).ConfigureAwait(false);
                        stream.Position = 0;
                        response.ResponseObject = stream as T;
                        return response;
                    }
                    response.ContentString = http.Content == null ? string.Empty : await http.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (typeof(T) == typeof(string))
                        response.ResponseObject = response.ContentString as T;
                    else if (http.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(response.ContentString))
                    {
                        try { response.ResponseObject = JsonConvert.DeserializeObject<T>(response.ContentString); }
                        catch (JsonException) { }
                    }
                    return response;
                }
            }
        }
    }

    /// <summary>A policy that runs the action once.</summary>
    public class NoRetryPolicy : IRetryPolicy
    {
        public int CurrentRetryNumber => 0;
        public Guid CurrentOperationId { get; } = Guid.NewGuid();
        public event OnBeforeRetryHandler OnBeforeRetry { add { } remove { } }
        public event EventHandler<OnIsTransientEventArgs> OnIsTransient { add { } remove { } }
        public event EventHandler<OnIsThrottledEventArgs> OnIsThrottled { add { } remove { } }
        public event EventHandler<OnOverrideDelayEventArgs> OnOverrideDelay { add { } remove { } }
        public void Execute(Action action) => action();
        public TResult Execute<TResult>(Func<TResult> action) => action();
        public Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> taskFunc) => taskFunc();
        public Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> taskFunc, CancellationToken cancellationToken) => taskFunc();
        public Task ExecuteAsync(Func<Task> action) => action();
    }
}
