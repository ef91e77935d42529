/*
 * Holds the settings of one outgoing call: target URI, method, headers, parameters, optional
 * timeout and completion option, which HttpRequestMessageFactory and HttpRequestHandler later
 * read.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Brabefen.Cloud.Client
{
    public class HttpRequest : IHttpRequest
    {
        readonly Uri _uri;
        public HttpRequest(Uri baseUri) : this(baseUri, string.Empty)
        {

        }
        public HttpRequest(Uri baseUri, string path)
        {
            if (baseUri == null) throw new ArgumentNullException(nameof(baseUri));
            // Resolution follows relative-URI rules: a base ending in /api/ with path items gives
            // /api/items, but a base ending in /api without the slash has its last segment
            // replaced, giving /items.
            _uri = string.IsNullOrEmpty(path) ? baseUri : new Uri(baseUri, path);
            Method = RequestMethod.Get;
            Parameters = new List<IRequestParameter>();
            // Header names are matched case-insensitively, so accept and Accept share one entry.
            HttpHeaders = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            CompletionOption = ResponseCompletionOption.ResponseContentRead;
        }
        public RequestMethod Method { get; set; }
        public IDictionary<string, string> HttpHeaders { get; private set; }
        public IList<IRequestParameter> Parameters { get; private set; }
        public TimeSpan? Timeout { get; set; }
        public ResponseCompletionOption CompletionOption { get; set; }
        public Uri Uri => _uri;
    }
}
