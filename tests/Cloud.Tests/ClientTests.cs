using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Client.Resiliency;
using Xunit;

namespace Cloud.Tests
{
    public class ClientTests
    {
        // An HTTP server on 127.0.0.1 that answers each request with the next scripted status (the last repeats).
        class Server : IDisposable
        {
            readonly HttpListener _listener = new HttpListener();
            public readonly List<(HttpListenerRequest Request, string Body, TimeSpan At)> Seen = new List<(HttpListenerRequest, string, TimeSpan)>();
            readonly Stopwatch _clock = Stopwatch.StartNew();
            public Uri Uri;

            public Server(params (int Status, string Header, string Value)[] script)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Uri = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
                probe.Stop();
                _listener.Prefixes.Add(Uri.ToString());
                _listener.Start();
                Task.Run(() =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext ctx;
                        try { ctx = _listener.GetContext(); } catch { return; }
                        var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                        var step = script[Math.Min(Seen.Count, script.Length - 1)];
                        Seen.Add((ctx.Request, body, _clock.Elapsed));
                        ctx.Response.StatusCode = step.Status;
                        if (step.Header != null) ctx.Response.AddHeader(step.Header, step.Value);
                        var bytes = System.Text.Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " " + body);
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                });
            }

            public void Dispose() { _listener.Close(); }
        }

        class TokenProvider : ITokenProvider
        {
            public int Calls;
            public Task<IAccessToken> RetrieveTokenAsync(CancellationToken cancellationToken)
            {
                Calls++;
                return Task.FromResult<IAccessToken>(new AccessToken { Token = "fresh" + Calls });
            }
        }

        class AccessToken : IAccessToken
        {
            public DateTime Expiry { get; set; }
            public string RefreshToken { get; set; }
            public string Token { get; set; }
            public string ClientId { get; set; }
        }

        static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

        [Fact]
        public void ExecuteAsync_sends_method_headers_query_and_body_and_wraps_the_response()
        {
            using (var server = new Server((201, "X-Reply", "yes")))
            {
                var request = new HttpRequest(server.Uri, "api/items")
                    .Method(RequestMethod.Post)
                    .Header("X-Tenant", "t1")
                    .Parameter(new QueryStringParameter("id", "7"))
                    .Parameter(new StringBodyParameter("{\"a\":1}"));

                using (var response = new HttpRequestHandler().ExecuteAsync(request, Timeout()).Result)
                {
                    Assert.Equal(HttpStatusCode.Created, response.StatusCode);
                    Assert.Equal("yes", response.Headers["X-Reply"]);
                    Assert.Equal("POST /api/items?id=7 {\"a\":1}", response.ReadAsStringAsync().Result);
                    Assert.Contains("\t\t yes" + Environment.NewLine, response.ToString());
                }
                var seen = server.Seen[0].Request;
                Assert.Equal("t1", seen.Headers["X-Tenant"]);
                Assert.StartsWith("application/json", seen.ContentType);
            }
        }

        [Fact]
        public void ExecuteAsync_sends_a_content_type_with_a_charset()
        {
            using (var server = new Server((200, null, null)))
            {
                var request = new HttpRequest(server.Uri).Method(RequestMethod.Post)
                    .Parameter(new StringBodyParameter("hello", "text/plain; charset=utf-8"));

                using (var response = new HttpRequestHandler().ExecuteAsync(request, Timeout()).Result)
                {
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                }
                Assert.Equal("text/plain; charset=utf-8", server.Seen[0].Request.ContentType);
            }
        }

        [Fact]
        public void ExecuteAsync_turns_a_failed_connection_into_RequestException()
        {
            Uri closed;
            using (var server = new Server((200, null, null))) closed = server.Uri;
            var ex = Assert.Throws<AggregateException>(() => new HttpRequestHandler().ExecuteAsync(new HttpRequest(closed), Timeout()).Wait());
            Assert.IsType<RequestException>(ex.InnerException);
        }

        [Fact]
        public void ExecuteAsync_gives_up_after_the_request_own_timeout()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                var request = new HttpRequest(new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/")) { Timeout = TimeSpan.FromSeconds(1) };
                var task = new HttpRequestHandler().ExecuteAsync(request, CancellationToken.None);
                Assert.True(((IAsyncResult)task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10)));
                Assert.True(task.IsCanceled);
            }
            finally { silent.Stop(); }
        }

        [Fact]
        public void Resilient_handler_retries_408_and_5xx_honours_Retry_After_and_refreshes_the_token_on_401()
        {
            using (var server = new Server((408, null, null), (503, null, null), (429, "Retry-After", "1"), (401, null, null), (200, null, null)))
            {
                var tokens = new TokenProvider();
                var handler = new ResilientHttpRequestHandlerBuilder(new HttpRequestHandler())
                    .UseDefaultWaitAndRetry().UseThrottledRetry().UseUnauthorizedRetry(tokens).Build();

                var response = handler.ExecuteAsync(new HttpRequest(server.Uri), Timeout()).Result;

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(5, server.Seen.Count);
                var wait = server.Seen[3].At - server.Seen[2].At;
                Assert.InRange(wait.TotalSeconds, 0.9, 1.9);
                Assert.Equal(1, tokens.Calls);
                Assert.Equal("Bearer fresh1", server.Seen[4].Request.Headers["Authorization"]);
            }
        }

        [Fact]
        public void Resilient_handler_gives_up_on_501_and_on_a_second_401()
        {
            using (var server = new Server((501, null, null)))
            {
                var handler = new ResilientHttpRequestHandlerBuilder(new HttpRequestHandler()).UseDefaultWaitAndRetry().Build();
                Assert.Equal(HttpStatusCode.NotImplemented, handler.ExecuteAsync(new HttpRequest(server.Uri), Timeout()).Result.StatusCode);
                Assert.Single(server.Seen);
            }
            using (var server = new Server((401, null, null)))
            {
                var tokens = new TokenProvider();
                var handler = new ResilientHttpRequestHandlerBuilder(new HttpRequestHandler()).UseUnauthorizedRetry(tokens).Build();
                Assert.Equal(HttpStatusCode.Unauthorized, handler.ExecuteAsync(new HttpRequest(server.Uri), Timeout()).Result.StatusCode);
                Assert.Equal(2, server.Seen.Count);
                Assert.Equal(1, tokens.Calls);
            }
        }
    }
}
