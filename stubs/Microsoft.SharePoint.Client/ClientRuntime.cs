// Stand-in for CSOM's runtime (ClientRuntimeContext, ClientContext, ClientObject, ClientObjectCollection, ClientResult,
// WebRequestExecutor(+Factory), the exceptions): calls and Load()s are queued and sent by ExecuteQuery() as one JSON
// batch {"ops":[...]} to <Url>/_vti_bin/client.svc/ProcessQuery; each object is addressed by a JSON path that the server
// evaluates ({"o":"web"}, {"of":P,"prop":N}, {"of":P,"m":N,"a":[..]}, {"ref":op}); answers fill the objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum ClientAuthenticationMode { Default, FormsAuthentication, Anonymous }

    public class ClientRuntimeContext : IDisposable
    {
        private readonly List<JObject> _ops = new List<JObject>();
        private readonly Dictionary<int, Action<JToken>> _handlers = new Dictionary<int, Action<JToken>>();
        private int _nextOp;

        public ClientRuntimeContext(string webFullUrl)
        {
            if (string.IsNullOrEmpty(webFullUrl)) throw new ArgumentNullException(nameof(webFullUrl));
            Url = webFullUrl;
        }

        public string Url { get; }
        public int RequestTimeout { get; set; } = 180000;
        public ClientAuthenticationMode AuthenticationMode { get; set; }
        public bool FormDigestHandlingEnabled { get; set; } = true;
        public ICredentials Credentials { get; set; }
        public WebRequestExecutorFactory WebRequestExecutorFactory { get; set; } = new DefaultWebRequestExecutorFactory();
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (clientObject == null) throw new ArgumentNullException(nameof(clientObject));
            var chains = new List<string>();
            foreach (var retrieval in retrievals) Chains(retrieval, chains);
            Enqueue(new JObject { ["k"] = "load", ["p"] = clientObject.Path, ["x"] = new JArray(chains.Distinct()) }, r => clientObject.Fill((JObject)r));
        }

        internal int Enqueue(JObject op, Action<JToken> handler)
        {
            var id = _nextOp++;
            op["id"] = id;
            _ops.Add(op);
            if (handler != null) _handlers[id] = handler;
            return id;
        }

        public virtual void ExecuteQuery()
        {
            var ops = _ops.ToArray();
            var handlers = new Dictionary<int, Action<JToken>>(_handlers);
            _ops.Clear();
            _handlers.Clear();
            if (ops.Length == 0) return;
            var answer = Send(new JObject { ["ops"] = new JArray(ops) });
            var results = (JObject)answer["results"] ?? new JObject();
            foreach (var op in ops)
            {
                var id = (int)op["id"];
                if (handlers.TryGetValue(id, out var handler) && results.TryGetValue(id.ToString(), out var result))
                    handler(result);
            }
            var error = answer["error"] as JObject;
            if (error != null)
            {
                var message = (string)error["message"];
                var code = (int?)error["code"] ?? -1;
                var type = (string)error["type"];
                if (type == "System.UnauthorizedAccessException") throw new ServerUnauthorizedAccessException(message, code, type);
                throw new ServerException(message, code, type);
            }
        }

        internal JObject Send(JObject body)
        {
            var executor = WebRequestExecutorFactory.CreateWebRequestExecutor(this, Url.TrimEnd('/') + "/_vti_bin/client.svc/ProcessQuery");
            try
            {
                executor.RequestContentType = "application/json";
                executor.RequestMethod = "POST";
                ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(executor));
                var bytes = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
                using (var stream = executor.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
                executor.Execute();
                string text;
                using (var reader = new StreamReader(executor.GetResponseStream(), Encoding.UTF8))
                    text = reader.ReadToEnd();
                if (executor.StatusCode != HttpStatusCode.OK)
                    throw new ClientRequestException(string.Format("The remote server returned an error: ({0}) {1}. {2}", (int)executor.StatusCode, executor.StatusCode, text));
                return JObject.Parse(text);
            }
            finally
            {
                executor.Dispose();
            }
        }

        public static void SetupRequestCredential(ClientRuntimeContext context, HttpWebRequest request)
        {
            if (context?.Credentials != null) request.Credentials = context.Credentials;
        }

        // member chains ("RootFolder.ServerRelativeUrl") of every lambda in a retrieval, relative to its parameter
        private static void Chains(Expression e, List<string> acc)
        {
            switch (e)
            {
                case LambdaExpression l: Chains(l.Body, acc); break;
                case UnaryExpression u: Chains(u.Operand, acc); break;
                case NewArrayExpression a: foreach (var x in a.Expressions) Chains(x, acc); break;
                case MethodCallExpression c:
                    if (c.Object != null) Chains(c.Object, acc);
                    foreach (var x in c.Arguments) Chains(x, acc);
                    break;
                case MemberExpression m:
                    var names = new List<string>();
                    Expression cur = m;
                    while (cur is MemberExpression me) { names.Insert(0, me.Member.Name); cur = me.Expression; }
                    if (cur is ParameterExpression) acc.Add(string.Join(".", names));
                    break;
            }
        }

        public void Dispose() { }
    }

    public class ClientContext : ClientRuntimeContext
    {
        private Web _web;
        private Site _site;

        public ClientContext(string webFullUrl) : base(webFullUrl) { }
        public ClientContext(Uri webFullUrl) : base(webFullUrl.ToString()) { }

        public Web Web => _web ?? (_web = ClientObject.Create<Web>(this, new JObject { ["o"] = "web" }));
        public Site Site => _site ?? (_site = ClientObject.Create<Site>(this, new JObject { ["o"] = "site" }));
    }

    public class ClientObject
    {
        internal readonly Dictionary<string, JToken> Values = new Dictionary<string, JToken>();
        internal readonly Dictionary<string, ClientObject> Children = new Dictionary<string, ClientObject>();

        public ClientRuntimeContext Context { get; internal set; }
        internal JObject Path { get; set; }
        internal ClientObject Owner { get; set; }

        internal static T Create<T>(ClientRuntimeContext context, JObject path) where T : ClientObject
        {
            var obj = (T)Activator.CreateInstance(typeof(T), true);
            obj.Context = context;
            obj.Path = path;
            return obj;
        }

        public bool IsPropertyAvailable(string propertyName) => Values.ContainsKey(propertyName);

        public bool IsObjectPropertyInstantiated(string propertyName) => Values.ContainsKey(propertyName) || Children.ContainsKey(propertyName) && Children[propertyName].Loaded;

        internal bool Loaded { get; private set; }

        protected T Get<T>(string name)
        {
            if (!Values.TryGetValue(name, out var value))
                throw new PropertyOrFieldNotInitializedException(name);
            return value.Type == JTokenType.Null ? default(T) : value.ToObject<T>();
        }

        protected T Nav<T>(string name) where T : ClientObject
        {
            if (!Children.TryGetValue(name, out var child))
            {
                child = Create<T>(Context, new JObject { ["of"] = Path, ["prop"] = name });
                child.Owner = this;
                Children[name] = child;
            }
            return (T)child;
        }

        // an object reached by a method without side effects: evaluated by the server wherever it is used
        protected T Call<T>(string method, params object[] args) where T : ClientObject
        {
            var obj = Create<T>(Context, new JObject { ["of"] = Path, ["m"] = method, ["a"] = Args(args) });
            obj.Owner = this;
            return obj;
        }

        // a call with side effects, run once at the next ExecuteQuery; an object it returns is bound to the server's answer
        protected T Act<T>(string method, params object[] args) where T : ClientObject
        {
            var obj = Create<T>(Context, null);
            var id = Context.Enqueue(new JObject { ["k"] = "call", ["p"] = Path, ["m"] = method, ["a"] = Args(args) }, r =>
            {
                if (r is JObject o && o["_path"] != null) { obj.Path = (JObject)o["_path"]; obj.Fill(o); }
            });
            obj.Path = new JObject { ["ref"] = id };
            return obj;
        }

        protected void Act(string method, params object[] args)
            => Context.Enqueue(new JObject { ["k"] = "call", ["p"] = Path, ["m"] = method, ["a"] = Args(args) }, null);

        protected ClientResult<T> ActResult<T>(string method, params object[] args)
        {
            var result = new ClientResult<T>();
            Context.Enqueue(new JObject { ["k"] = "call", ["p"] = Path, ["m"] = method, ["a"] = Args(args) }, r => result.Set(Convert<T>(r)));
            return result;
        }

        internal static T Convert<T>(JToken r)
        {
            if (typeof(T) == typeof(Stream)) return (T)(object)new MemoryStream(System.Convert.FromBase64String((string)r["$b64"] ?? ""));
            return r == null || r.Type == JTokenType.Null ? default(T) : r.ToObject<T>();
        }

        internal static JArray Args(object[] args) => new JArray(args.Select(Arg));

        internal static JToken Arg(object a)
        {
            switch (a)
            {
                case null: return JValue.CreateNull();
                case ClientObject o: return new JObject { ["$obj"] = o.Path };
                case Stream s:
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    return new JObject { ["$b64"] = System.Convert.ToBase64String(ms.ToArray()) };
                case ResourcePath p: return p.DecodedUrl;
                case Guid g: return g.ToString();
                case Enum e: return System.Convert.ToInt64(e);
                case string _: case bool _: case int _: case long _: case double _: case DateTime _: return JToken.FromObject(a);
                case System.Collections.IEnumerable list: return new JArray(list.Cast<object>().Select(Arg));
                default:
                    var json = new JObject();
                    foreach (var prop in a.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
                        json[prop.Name] = Arg(prop.GetValue(a));
                    return json;
            }
        }

        internal virtual void Fill(JObject json)
        {
            Loaded = true;
            foreach (var pair in json)
            {
                if (pair.Key == "_path") { Path = (JObject)pair.Value; continue; }
                var prop = GetType().GetProperty(pair.Key);
                if (pair.Value is JObject child && prop != null && typeof(ClientObject).IsAssignableFrom(prop.PropertyType))
                {
                    var obj = (ClientObject)prop.GetValue(this);
                    obj.Fill(child);
                }
                else
                    Values[pair.Key] = pair.Value;
            }
        }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        private readonly List<T> _items = new List<T>();

        public int Count
        {
            get
            {
                if (!Loaded) throw new CollectionNotInitializedException();
                return _items.Count;
            }
        }

        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator()
        {
            if (!Loaded) throw new CollectionNotInitializedException();
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void Fill(JObject json)
        {
            var items = json["_items"] as JArray;
            json.Remove("_items");
            base.Fill(json);
            if (items == null) return;
            _items.Clear();
            foreach (JObject itemJson in items)
            {
                var item = Create<T>(Context, (JObject)itemJson["_path"]);
                item.Owner = this;
                item.Fill(itemJson);
                _items.Add(item);
            }
        }

        internal void AddLocal(T item) => _items.Add(item);

        // only read inside Load() retrievals, for the member names they hold
        public IEnumerable<T> Include(params Expression<Func<T, object>>[] retrievals) => this;
        public IEnumerable<T> IncludeWithDefaultProperties(params Expression<Func<T, object>>[] retrievals) => this;
    }

    public class ClientResult<T>
    {
        public T Value { get; private set; }
        internal void Set(T value) => Value = value;
    }

    public abstract class WebRequestExecutor : IDisposable
    {
        public virtual HttpWebRequest WebRequest => null;
        public abstract string RequestContentType { get; set; }
        public abstract string RequestMethod { get; set; }
        public abstract bool RequestKeepAlive { get; set; }
        public abstract WebHeaderCollection RequestHeaders { get; }
        public abstract HttpStatusCode StatusCode { get; }
        public abstract string ResponseContentType { get; }
        public abstract WebHeaderCollection ResponseHeaders { get; }
        public abstract Stream GetRequestStream();
        public abstract void Execute();
        public abstract Stream GetResponseStream();
        public virtual void Dispose() { }
    }

    public abstract class WebRequestExecutorFactory
    {
        public abstract WebRequestExecutor CreateWebRequestExecutor(ClientRuntimeContext context, string requestUrl);
    }

    /// <summary>Plain HttpWebRequest transport (a non-success answer is kept, not thrown).</summary>
    internal class DefaultWebRequestExecutorFactory : WebRequestExecutorFactory
    {
        public override WebRequestExecutor CreateWebRequestExecutor(ClientRuntimeContext context, string requestUrl) => new DefaultExecutor(context, requestUrl);

        private class DefaultExecutor : WebRequestExecutor
        {
            private readonly HttpWebRequest _request;
            private HttpWebResponse _response;

            public DefaultExecutor(ClientRuntimeContext context, string url)
            {
                _request = (HttpWebRequest)System.Net.WebRequest.Create(url);
                _request.Timeout = context.RequestTimeout;
                ClientRuntimeContext.SetupRequestCredential(context, _request);
            }

            public override HttpWebRequest WebRequest => _request;
            public override string RequestContentType { get => _request.ContentType; set => _request.ContentType = value; }
            public override string RequestMethod { get => _request.Method; set => _request.Method = value; }
            public override bool RequestKeepAlive { get => _request.KeepAlive; set => _request.KeepAlive = value; }
            public override WebHeaderCollection RequestHeaders => _request.Headers;
            public override HttpStatusCode StatusCode => _response.StatusCode;
            public override string ResponseContentType => _response.ContentType;
            public override WebHeaderCollection ResponseHeaders => _response.Headers;
            public override Stream GetRequestStream() => _request.GetRequestStream();

            public override void Execute()
            {
                try { _response = (HttpWebResponse)_request.GetResponse(); }
                catch (WebException ex) when (ex.Response is HttpWebResponse r) { _response = r; }
            }

            public override Stream GetResponseStream() => _response.GetResponseStream();
            public override void Dispose() => _response?.Close();
        }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor executor) { WebRequestExecutor = executor; }
        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class ClientRequestException : Exception
    {
        public ClientRequestException(string message) : base(message) { }
    }

    public class ServerException : Exception
    {
        public ServerException(string message, int serverErrorCode, string serverErrorTypeName) : base(message)
        {
            ServerErrorCode = serverErrorCode;
            ServerErrorTypeName = serverErrorTypeName;
        }

        public int ServerErrorCode { get; }
        public string ServerErrorTypeName { get; }
    }

    public class ServerUnauthorizedAccessException : ServerException
    {
        public ServerUnauthorizedAccessException(string message, int serverErrorCode, string serverErrorTypeName) : base(message, serverErrorCode, serverErrorTypeName) { }
    }

    public class PropertyOrFieldNotInitializedException : InvalidOperationException
    {
        public PropertyOrFieldNotInitializedException(string name) : base("The property or field '" + name + "' has not been initialized. It has not been requested or the request has not been executed.") { }
    }

    public class CollectionNotInitializedException : InvalidOperationException
    {
        public CollectionNotInitializedException() : base("The collection has not been initialized. It has not been requested or the request has not been executed.") { }
    }
}
