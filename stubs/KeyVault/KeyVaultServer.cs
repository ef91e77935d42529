// Plain stand-in for an Azure Key Vault (a host, not rebuilt): serves the secrets REST calls on 127.0.0.1 from the
// name=value pairs it is given. GET /secrets lists them (page size 1, so that next links are followed),
// GET /secrets/{name}[/{version}] returns one, an unknown name answers 404 SecretNotFound. It asks for no token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace KeyVault
{
    public sealed class KeyVaultServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly IDictionary<string, string> _secrets;
        private readonly string _root;

        public KeyVaultServer(string prefix, IDictionary<string, string> secrets)
        {
            _root = prefix.TrimEnd('/');
            _secrets = new Dictionary<string, string>(secrets, StringComparer.OrdinalIgnoreCase);
            _listener.Prefixes.Add(_root + "/");
            _listener.Start();
            Task.Run(Loop);
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); } catch { return; }
                var (status, body) = Answer(ctx.Request);
                var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private (int, object) Answer(HttpListenerRequest request)
        {
            var segments = request.Url.AbsolutePath.Trim('/').Split('/');
            if (request.HttpMethod != "GET" || segments[0] != "secrets")
                return (405, Error("BadRequest", "Only secret reads are served."));
            if (segments.Length == 1)
            {
                var names = _secrets.Keys.OrderBy(n => n).ToList();
                int.TryParse(request.QueryString["skip"], out var skip);
                var page = names.Skip(skip).Take(1).Select(n => new Dictionary<string, object> { ["id"] = _root + "/secrets/" + n, ["attributes"] = new { enabled = true } });
                return (200, new Dictionary<string, object>
                {
                    ["value"] = page.ToList(),
                    ["nextLink"] = skip + 1 < names.Count ? _root + "/secrets?api-version=" + request.QueryString["api-version"] + "&skip=" + (skip + 1) : null,
                });
            }
            if (!_secrets.TryGetValue(segments[1], out var value))
                return (404, Error("SecretNotFound", $"Secret not found: {segments[1]}"));
            return (200, new Dictionary<string, object> { ["value"] = value, ["id"] = _root + "/secrets/" + segments[1] + "/1", ["attributes"] = new { enabled = true } });
        }

        private static object Error(string code, string message) => new { error = new { code, message } };

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        /// <summary>KeyVault.exe http://127.0.0.1:48721/ name=value ...</summary>
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:48721/";
            var secrets = args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
            using (new KeyVaultServer(prefix, secrets))
            {
                Console.WriteLine($"Key Vault stand-in on {prefix} with {secrets.Count} secret(s); Enter stops.");
                if (Console.ReadLine() == null) // no input (started with & from a script): serve until killed
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
