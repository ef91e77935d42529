/*
 * Extension helpers over the client's request and response interfaces. Fluent setters fill an
 * IHttpRequest and return it for chaining. Status checks turn non-2xx responses into
 * ResponseException. Readers turn a response body into a string or a JSON-deserialized object.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace Brabefen.Cloud.Client
{
    public static class Extensions
    {
        public static void ThrowOnError(this IHttpResponse response)
        {
            if (!IsSuccessStatusCode(response))
                throw new ResponseException(response);
        }

        /// <summary>
        /// Success means the numeric code lies in 200–299 inclusive, so 204 passes while 304 and
        /// 404 fail.
        /// </summary>
        public static bool IsSuccessStatusCode(this IHttpResponse response)
        {
            if ((int)response.StatusCode >= 200 && (int)response.StatusCode < 300) return true;
            else return false;
        }

        /// <summary>
        /// Compares against UTC now, so Expiry is expected in UTC; a token whose expiry equals the
        /// current instant is not yet expired.
        /// </summary>
        public static bool IsExpired(this IAccessToken token)
        {
            return token.Expiry < DateTime.UtcNow;
        }

        public static async Task<T> ReadAsDtoAsync<T>(this IHttpResponse response, bool throwOnError = true)
			where T : class
        {
            if (throwOnError) ThrowOnError(response);
            // Rewinds before reading and again after, so another reader can read the body again;
            // this needs a seekable ContentStream.
            response.ContentStream.Position = 0;
            var reader = new StreamReader(response.ContentStream);
            var content = await reader.ReadToEndAsync().ConfigureAwait(false);
            response.ContentStream.Position = 0;
            return JsonConvert.DeserializeObject<T>(content);
        }

        #region Request Parameters
        public static IHttpRequest Method(this IHttpRequest request, RequestMethod method)
        {
            if (method == null) throw new ArgumentNullException(nameof(method));
            request.Method = method;
            return request;
        } // method

        public static IHttpRequest Header(this IHttpRequest request, string name, string value)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (value == null) throw new ArgumentNullException(nameof(value));

            // Assigning through the indexer replaces any earlier value under the same name instead
            // of adding a second one.
            request.HttpHeaders[name] = value;
            return request;
        } // header

        public static IHttpRequest Parameter(this IHttpRequest request, IRequestParameter parameter)
        {
            if (parameter == null) throw new ArgumentNullException(nameof(parameter));
            request.Parameters.Add(parameter);
            return request;
        } // add parameter
        #endregion

        #region Content Accessors

        public static async Task<string> ReadAsStringAsync(this IHttpResponse response, bool throwOnError = true)
        {
            if (throwOnError) ThrowOnError(response);
            // Reads from the stream's current position without rewinding, unlike ReadAsDtoAsync.
            StreamReader reader = new StreamReader(response.ContentStream);
            return await reader.ReadToEndAsync().ConfigureAwait(false);
        }

        #endregion
    } // class end
} // namespace end
