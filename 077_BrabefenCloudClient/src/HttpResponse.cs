/*
 * Plain holder for a received response's status, reason, request URI and method, headers and body
 * stream, filled in by ResponseFactory; disposing it disposes the body stream.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Brabefen.Cloud.Client
{
    internal class HttpResponse : IHttpResponse, IDisposable
    {
        public HttpResponse()
        {
            // Keys are case-insensitive, so lookups such as content-type and Content-Type find the
            // same entry.
            Headers = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        }

        public System.IO.Stream ContentStream { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public IDictionary<string, string> Headers { get; set; }
        public Uri RequestUri { get; set; }
        public string ReasonPhrase { get; set; }
        public RequestMethod RequestMethod { get; set; }

        /// <summary>
        /// Builds a multi-line text dump: the type name, status, reason, URI and method each on one
        /// line, then each header name and value indented on lines of their own. ToString returns
        /// the same text.
        /// </summary>
        public static implicit operator string(HttpResponse response)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{response.GetType().Name}:");
            sb.AppendLine($"{nameof(StatusCode)}:{response.StatusCode}");
            sb.AppendLine($"{nameof(ReasonPhrase)}:{response.ReasonPhrase}");
            sb.AppendLine($"{nameof(RequestUri)}:{response.RequestUri?.ToString()}");
            sb.AppendLine($"{nameof(RequestMethod)}:{response.RequestMethod?.Name}");
            sb.AppendLine($"Headers:");
            foreach (KeyValuePair<string, string> header in response.Headers)
            {
                sb.AppendLine($"\t {header.Key}:");
                sb.AppendLine($"\t\t {header.Value}");
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            return (string)this;
        }

        public void Dispose()
        {
            ContentStream?.Dispose();
        }
    } // class end
} // namespace end
