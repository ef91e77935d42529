using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Web
{
    /// <summary>Requests sent together to a batch endpoint, at most MaxSize in one call.</summary>
    public class BatchRequest
    {
        private readonly List<Tuple<IRequest, Action<HttpStatusCode, string>>> _requests = new List<Tuple<IRequest, Action<HttpStatusCode, string>>>();

        public BatchRequest(Uri uri, int maxSize)
        {
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
            MaxSize = Math.Max(1, maxSize);
        }

        public Uri Uri { get; }
        public int MaxSize { get; }
        public IEnumerable<IRequest> AllRequests => _requests.Select(r => r.Item1);

        public void AddRequest<T>(Request<T> request) where T : class => _requests.Add(Tuple.Create<IRequest, Action<HttpStatusCode, string>>(request, request.Respond));

        internal IEnumerable<List<Tuple<IRequest, Action<HttpStatusCode, string>>>> Chunks()
        {
            for (var i = 0; i < _requests.Count; i += MaxSize)
                yield return _requests.Skip(i).Take(MaxSize).ToList();
        }
    }

    /// <summary>Sends a batch as one multipart/mixed POST of application/http parts and hands each request the part of
    /// the multipart answer with its Content-ID (response-N), or else the N-th part.</summary>
    public class BatchRequestHandler : IBatchRequestHandler
    {
        public event OnAuthorizeBatchHandler OnAuthorize;

        public async Task ExecuteAsync(BatchRequest batch, IRetryPolicy retryPolicy)
        {
            retryPolicy = retryPolicy ?? new NoRetryPolicy();
            foreach (var chunk in batch.Chunks())
                await retryPolicy.ExecuteAsync(async () =>
                {
                    OnAuthorize?.Invoke(this, new OnAuthorizeBatchEventArgs(batch));
                    await SendAsync(batch.Uri, chunk).ConfigureAwait(false);
                }).ConfigureAwait(false);
        }

        private static async Task SendAsync(Uri uri, List<Tuple<IRequest, Action<HttpStatusCode, string>>> chunk)
        {
            var boundary = "batch_" + Guid.NewGuid().ToString("N");
            var body = new StringBuilder();
            for (var i = 0; i < chunk.Count; i++)
            {
                var request = chunk[i].Item1;
                var target = request.Uri;
                if (request.Parameters.Count > 0)
                    target = new Uri(target + (string.IsNullOrEmpty(target.Query) ? "?" : "&") + string.Join("&", request.Parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? ""))));
                body.Append("--").Append(boundary).Append("\r\nContent-Type: application/http\r\nContent-ID: <").Append(i + 1).Append(">\r\n\r\n");
                body.Append((request.Method ?? HttpMethod.Get).Method).Append(' ').Append(target.PathAndQuery).Append(" HTTP/1.1\r\n");
                if (!string.IsNullOrEmpty(request.Authorization))
                    body.Append("Authorization: Bearer ").Append(request.Authorization).Append("\r\n");
                foreach (var header in request.Headers)
                    body.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
                var content = request.Content == null ? null : await request.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (content != null)
                    body.Append("Content-Type: ").Append(request.ContentType ?? request.Content.Headers.ContentType?.ToString() ?? "application/json").Append("\r\n");
                body.Append("\r\n").Append(content).Append("\r\n");
            }
            body.Append("--").Append(boundary).Append("--\r\n");

            using (var client = new HttpClient())
            using (var message = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(body.ToString(), Encoding.UTF8) })
            {
                message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/mixed; boundary=" + boundary);
                using (var http = await client.SendAsync(message).ConfigureAwait(false))
                {
                    var text = await http.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!http.IsSuccessStatusCode)
                        throw new ResponseException(new Response<string> { StatusCode = http.StatusCode, Status = ResponseStatus.Error, ContentString = text, Headers = http.Headers, RequestUri = uri, RequestMethod = HttpMethod.Post });
                    var answerBoundary = http.Content.Headers.ContentType?.Parameters.FirstOrDefault(p => p.Name == "boundary")?.Value?.Trim('"');
                    var parts = answerBoundary == null ? new string[0] : text.Split(new[] { "--" + answerBoundary }, StringSplitOptions.None)
                        .Skip(1).Where(p => !p.StartsWith("--")).ToArray();
                    for (var i = 0; i < parts.Length; i++)
                    {
                        var id = Regex.Match(parts[i], @"Content-ID:\s*<?response-(\d+)>?", RegexOptions.IgnoreCase);
                        var index = id.Success ? int.Parse(id.Groups[1].Value) - 1 : i;
                        var status = Regex.Match(parts[i], @"HTTP/1\.\d (\d{3})");
                        if (index < 0 || index >= chunk.Count || !status.Success)
                            continue;
                        var rest = parts[i].Substring(status.Index);
                        var split = rest.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        var answer = split < 0 ? string.Empty : rest.Substring(split + 4).TrimEnd('\r', '\n');
                        chunk[index].Item2((HttpStatusCode)int.Parse(status.Groups[1].Value), answer);
                    }
                }
            }
        }
    }

    /// <summary>Lets at most maxConcurrentBatches batches run at once through the inner handler and sends a batch
    /// answered 429 (Too Many Requests) again after a pause, up to maxThrottledRetries times.</summary>
    public class ThrottledBatchRequestHandler<THandler> : IBatchRequestHandler where THandler : IBatchRequestHandler
    {
        private readonly THandler _inner;
        private readonly SemaphoreSlim _slots;
        private readonly int _maxThrottledRetries;

        public ThrottledBatchRequestHandler(THandler inner, int maxConcurrentBatches, int maxThrottledRetries)
        {
            _inner = inner;
            _slots = new SemaphoreSlim(Math.Max(1, maxConcurrentBatches));
            _maxThrottledRetries = maxThrottledRetries;
        }

        public event OnAuthorizeBatchHandler OnAuthorize
        {
            add { _inner.OnAuthorize += value; }
            remove { _inner.OnAuthorize -= value; }
        }

        public async Task ExecuteAsync(BatchRequest batch, IRetryPolicy retryPolicy)
        {
            for (var attempt = 0; ; attempt++)
            {
                await _slots.WaitAsync().ConfigureAwait(false);
                try
                {
                    await _inner.ExecuteAsync(batch, retryPolicy).ConfigureAwait(false);
                    return;
                }
                catch (ResponseException ex) when ((int)ex.Response.StatusCode == 429 && attempt < _maxThrottledRetries)
                {
                }
                finally
                {
                    _slots.Release();
                }
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        }
    }
}
