// Stand-in for the cloud platforms' web APIs: an HttpListener on 127.0.0.1 that hands each request to the API
// named by the first path segment (/yammer/..., /salesforce/..., /dropbox/..., /google/..., /box/..., /exchange/..., /sharepoint/..., /odgraph/...), with the OAuth token endpoints they share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Specialized;
using Newtonsoft.Json;

namespace PlatformApis
{
    public sealed class PlatformApiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Func<ApiCall, Reply>> _apis;
        public readonly string DataFolder;

        public PlatformApiServer(string prefix, string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            var exchange = new ExchangeApi(this);
            _apis = new Dictionary<string, Func<ApiCall, Reply>>(StringComparer.OrdinalIgnoreCase)
            {
                { "yammer", new YammerApi(this).Handle },
                { "salesforce", new SalesforceApi(this).Handle },
                { "dropbox", new DropboxApi(this).Handle },
                { "google", new GoogleApi(this).Handle },
                { "box", new BoxApi(this).Handle },
                { "sharepoint", new SharePointApi(this).Handle },
                { "odgraph", new GraphApi(this).Handle },
                { "exchange", exchange.Handle },
                { "adfs", exchange.Login },
            };
        }

        private TlsEndpoint _tls;

        /// <summary>Also answers on an https prefix (before Start), e.g. the sign-in authority https://127.0.0.1:PORT/adfs.</summary>
        public void AddTlsPrefix(string prefix)
        {
            _tls = new TlsEndpoint(new Uri(prefix).Port);
            _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Loop);
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); } catch { return; }
                var _ = Task.Run(() => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                var call = new ApiCall(ctx.Request);
                // one call at a time: the APIs keep their state in files that concurrent calls would share
                lock (_apis)
                    reply = _apis.TryGetValue(call.Segments.FirstOrDefault() ?? "", out var api)
                        ? api(call) : Reply.Error(404, "no such API");
            }
            catch (Exception ex)
            {
                reply = Reply.Error(500, ex.Message);
            }
            try
            {
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = reply.ContentType;
                foreach (var header in reply.Headers)
                    ctx.Response.AddHeader(header.Key, header.Value);
                ctx.Response.ContentLength64 = reply.Body.Length;
                ctx.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                ctx.Response.Close();
            }
            catch (HttpListenerException) { }
        }

        /// <summary>Issues a new access token for an authorization code or a refresh token it issued; null when refused.</summary>
        public Dictionary<string, string> IssueToken(string api, ApiCall call)
        {
            var form = call.Form;
            var refreshTokens = Lines(api, "refresh_tokens");
            if (string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
                return null;
            if (form["grant_type"] == "authorization_code" ? string.IsNullOrEmpty(form["code"])
                : form["grant_type"] != "refresh_token" || !refreshTokens.Contains(form["refresh_token"]))
                return null;
            var token = new Dictionary<string, string> { { "access_token", Guid.NewGuid().ToString("N") }, { "refresh_token", Guid.NewGuid().ToString("N") }, { "expires_in", "3600" } };
            File.AppendAllLines(Store(api, "access_tokens"), new[] { token["access_token"] });
            File.AppendAllLines(Store(api, "refresh_tokens"), new[] { token["refresh_token"] });
            return token;
        }

        public bool IsAuthorized(string api, ApiCall call)
        {
            var auth = call.Request.Headers["Authorization"] ?? "";
            var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : auth.Trim();
            return IsAuthorized(api, token);
        }

        public bool IsAuthorized(string api, string token) => token.Length > 0 && Lines(api, "access_tokens").Contains(token);

        /// <summary>A path under the data folder of one API, its folder made.</summary>
        public string Store(string api, params string[] parts)
        {
            var path = Path.Combine(new[] { DataFolder, api }.Concat(parts).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        private HashSet<string> Lines(string api, string name)
        {
            var path = Store(api, name);
            return new HashSet<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
            _tls?.Dispose();
        }
    }

    public class ApiCall
    {
        public ApiCall(HttpListenerRequest request)
        {
            Request = request;
            using (var ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                Body = ms.ToArray();
            }
            Segments = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            Query = Parse(request.Url.Query.TrimStart('?'));
        }

        public HttpListenerRequest Request { get; }
        public string Method => Request.HttpMethod;
        public string[] Segments { get; }
        public byte[] Body { get; }
        public string Text => Encoding.UTF8.GetString(Body);
        public NameValueCollection Query { get; }
        public NameValueCollection Form => Parse(Text);

        // not HttpUtility: under Mono, System.Web's encoder swaps the process's configuration for a web one
        public static NameValueCollection Parse(string text)
        {
            var values = new NameValueCollection();
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                values.Add(Decode(parts[0]), parts.Length > 1 ? Decode(parts[1]) : "");
            }
            return values;
        }

        private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }

    public class Reply
    {
        public int Status = 200;
        public string ContentType = "application/json";
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static Reply Json(object value, int status = 200)
            => new Reply { Status = status, Body = Encoding.UTF8.GetBytes(value is string s ? s : JsonConvert.SerializeObject(value)) };

        public static Reply Error(int status, string message)
            => Json(new Dictionary<string, string> { { "error", status == 401 ? "invalid_token" : "error" }, { "error_description", message }, { "message", message } }, status);

        public static Reply Empty(int status) => new Reply { Status = status };
    }
}
