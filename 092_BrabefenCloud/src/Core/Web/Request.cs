using System;
using System.Collections.Generic;
using System.Net.Http;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Web
{
    public class Request : IRequest
    {
        public Request(Uri uri)
        {
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
            Method = HttpMethod.Get;
            Timeout = TimeSpan.FromMinutes(1);
        }

        public Uri Uri { get; set; }
        public HttpMethod Method { get; set; }
        public string Authorization { get; set; }
        public Guid SessionId { get; set; }
        public TimeSpan Timeout { get; set; }
        public HttpContent Content { get; set; }
        public string ContentType { get; set; }
        public string ThumbPrint { get; set; }
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        public IDictionary<string, string> Parameters { get; } = new Dictionary<string, string>();
        public IDictionary<string, string> ContentParameters { get; } = new Dictionary<string, string>();
        public IDictionary<string, string> HttpHeaders => Headers;
        public bool AutoDetectContentType { get; set; } = true;
    }

    /// <summary>Fluent setters of a request.</summary>
    public static class RequestExtensions
    {
        public static IRequest Method(this IRequest request, HttpMethod method) { request.Method = method; return request; }
        public static IRequest Authorization(this IRequest request, string accessToken) { request.Authorization = accessToken; return request; }
        public static IRequest Header(this IRequest request, string name, string value) { request.Headers[name] = value; return request; }
        public static IRequest Param(this IRequest request, string name, string value) { request.Parameters[name] = value; return request; }
        /// <summary>A list parameter, its values separated by commas (as in <c>fields=id,name</c>).</summary>
        public static IRequest Param(this IRequest request, string name, System.Collections.Generic.IEnumerable<string> values) => request.Param(name, string.Join(",", values));
        public static IRequest ContentParam(this IRequest request, string name, string value) { request.ContentParameters[name] = value; return request; }
        public static IRequest Content(this IRequest request, HttpContent content) { request.Content = content; return request; }
        public static Request<T> Method<T>(this Request<T> request, HttpMethod method) where T : class { request.Method = method; return request; }
        public static Request<T> Authorization<T>(this Request<T> request, string accessToken) where T : class { request.Authorization = accessToken; return request; }
    }

    public class RequestConfig : IRequestConfig
    {
        public RequestConfig(Uri baseUri)
        {
            BaseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
        }

        public Uri BaseUri { get; }
        public IDictionary<string, string> ApiUris { get; } = new Dictionary<string, string>();
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public Guid SessionId { get; set; }
        public string ThumbPrint { get; set; }
    }
}
