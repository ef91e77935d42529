using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CloudCore.Tests
{
    /// <summary>An HTTP listener on 127.0.0.1 that answers with a handler and records what it got.</summary>
    public sealed class TestHttpServer : IDisposable
    {
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, string, (int, string)> _handler;

        public TestHttpServer(Func<HttpListenerRequest, string, (int, string)> handler, int port = 0)
        {
            _handler = handler;
            Port = port == 0 ? FreePort() : port;
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            Task.Run(Loop);
        }

        public int Port { get; }
        public Uri Uri => new Uri($"http://127.0.0.1:{Port}/");

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                Requests.Enqueue($"{ctx.Request.HttpMethod} {Uri.UnescapeDataString(ctx.Request.Url.PathAndQuery)} {body}".Trim());
                var (status, reply) = _handler(ctx.Request, body);
                var bytes = Encoding.UTF8.GetBytes(reply ?? "");
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
