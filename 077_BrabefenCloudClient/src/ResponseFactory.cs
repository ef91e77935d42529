using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Brabefen.Cloud.Client.Streams;

namespace Brabefen.Cloud.Client
{
    internal interface IResponseFactory
    {
        Task<IHttpResponse> CreateFromHttpResponseMessageAsync(HttpResponseMessage message);
    }

    internal class ResponseFactory : IResponseFactory
    {
        public async Task<IHttpResponse> CreateFromHttpResponseMessageAsync(HttpResponseMessage message)
        {
            HttpResponse response = new HttpResponse();

            response.StatusCode = message.StatusCode;
            response.RequestUri = message.RequestMessage.RequestUri;
            response.RequestMethod = new RequestMethod(message.RequestMessage?.Method?.Method);
            response.ReasonPhrase = message.ReasonPhrase;

            foreach (var header in message.Headers.ToList())
            {
                response.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>(header.Key, header.Value.FirstOrDefault()));
            }

            // wrapping with a NonClosingStreamWrapper will block the call to Close from upstream
            // which in turn lets us persist it after the HttpResponseMessage has been disposed.
            var stream = await message.Content.ReadAsStreamAsync().ConfigureAwait(false);
            response.ContentStream = new NonClosingStreamWrapper(stream);
            return response;
        }
    }
} // namespace Brabefen.Cloud.Client
