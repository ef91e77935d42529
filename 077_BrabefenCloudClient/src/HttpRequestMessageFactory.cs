/*
 * Translates an IHttpRequest into an HttpRequestMessage. Query-string parameters are merged into
 * the URI, and the first body parameter becomes the content. Headers are routed to the content or
 * to the message according to their name. Body-parameter headers are applied before request
 * headers, which decides which value wins on a clash.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Web;

namespace Brabefen.Cloud.Client
{
    internal interface IHttpRequestMessageFactory
    {
        HttpRequestMessage CreateFromRequest(IHttpRequest request);
    }

    internal class HttpRequestMessageFactory : IHttpRequestMessageFactory
    {
        public HttpRequestMessage CreateFromRequest(IHttpRequest request)
        {
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(request.Method.Name), request.Uri);

            IEnumerable<QueryStringParameter> queryStringParams = request.Parameters.OfType<QueryStringParameter>();
            if (queryStringParams.Any())
            {
                message.RequestUri = AddQueryStringParameters(message.RequestUri, queryStringParams);
            }

            // Only the first body parameter is used; any further ones are ignored.
            IBodyParameter bodyParams = request.Parameters.OfType<IBodyParameter>().FirstOrDefault();
            if (bodyParams != null)
            {
                message.Content = BodyToHttpContent(bodyParams);
                PopulateHeaders(message, bodyParams.Headers);
            }

            PopulateHeaders(message, request.HttpHeaders);

            return message;
        }

        /// <summary>
        /// Existing query values are parsed and then overwritten by name; for example, a URI with
        /// ?a=1 and parameters a=2 and b=3 ends with a=2&amp;b=3. The rebuilt string is
        /// URL-encoded.
        /// </summary>
        private Uri AddQueryStringParameters(Uri requestUri, IEnumerable<QueryStringParameter> queryStringParams)
        {
            UriBuilder uriBuilder = new UriBuilder(requestUri);

            NameValueCollection queryString = HttpUtility.ParseQueryString(requestUri.Query);
            foreach (QueryStringParameter parameter in queryStringParams)
            {
                queryString[parameter.Name] = parameter.Value;
            }

            uriBuilder.Query = queryString.ToString();

            return uriBuilder.Uri;
        }

        private void PopulateHeaders(HttpRequestMessage message, IDictionary<string, string> headers)
        {
            foreach (KeyValuePair<string, string> header in headers)
            {
                // The names listed here are content headers, which HttpRequestHeaders rejects.
                // They are therefore routed to the content, and an empty StringContent is created
                // if there is no body.
                switch (header.Key.ToLower())
                {
                    case "last-modified":
                    case "allow":
                    case "content-encoding":
                    case "content-language":
                    case "content-length":
                    case "content-location":
                    case "content-md5":
                    case "content-range":
                    case "expires":
                        if (message.Content == null) message.Content = new StringContent(String.Empty);
                        // Because of this check the first value seen wins, so a body-parameter
                        // header beats a request header of the same name.
                        if (!message.Content.Headers.Contains(header.Key))
                        {
                            message.Content.Headers.Add(header.Key, header.Value);
                        }
                        break;
                    case "content-type":
                        if (message.Content == null) message.Content = new StringContent(String.Empty);
                        // Content-Type is assigned rather than added, so the last value wins: a
                        // request header overrides the body parameter's, and it also replaces
                        // StringContent's default text/plain type.
                        message.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(header.Value);
                        break;
                    default:
                        if (!message.Headers.Contains(header.Key))
                        {
                            message.Headers.Add(header.Key, header.Value);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Maps the supported body parameter kinds to their HttpContent types; any other kind
        /// raises NotSupportedException naming its type.
        /// </summary>
        private HttpContent BodyToHttpContent(IBodyParameter parameter)
        {
            HttpContent content = null;

            StreamParameter streamParameter = parameter as StreamParameter;
            if (streamParameter != null) content = new StreamContent(streamParameter.Value);

            FormUriEncodedParameter formUriParameter = parameter as FormUriEncodedParameter;
            if (formUriParameter != null) content = new FormUrlEncodedContent(formUriParameter.Pairs);

            StringBodyParameter stringBody = parameter as StringBodyParameter;
            if (stringBody != null) content = new StringContent(stringBody.Content);

            if (content != null) return content;
            else throw new NotSupportedException(String.Format("Unknown body parameter {0}", parameter.GetType().FullName));
        }
    } // class end
} // namespace end
