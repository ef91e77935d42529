using System;
using System.Net;
using Brabefen.Cloud.Core.Server.Interfaces;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Core.Web
{
    /// <summary>A request sent inside a batch: its own part of the batch's answer comes back through OnResponse.</summary>
    public class Request<T> : Request where T : class
    {
        public Request(Uri uri) : base(uri) { }

        public event EventHandler<OnResponseEventArgs<T>> OnResponse;

        /// <summary>Hands this request's answer (status and body) to the OnResponse listeners.</summary>
        public void Respond(HttpStatusCode statusCode, string content)
        {
            var response = new Response<T>
            {
                StatusCode = statusCode,
                Status = (int)statusCode >= 200 && (int)statusCode < 300 ? ResponseStatus.Success : ResponseStatus.Error,
                ContentString = content ?? string.Empty,
                RequestUri = Uri,
                RequestMethod = Method,
            };
            if (typeof(T) == typeof(string))
                response.ResponseObject = response.ContentString as T;
            else if (response.Status == ResponseStatus.Success && !string.IsNullOrWhiteSpace(response.ContentString))
            {
                try { response.ResponseObject = JsonConvert.DeserializeObject<T>(response.ContentString); }
                catch (JsonException) { }
            }
            OnResponse?.Invoke(this, new OnResponseEventArgs<T> { Response = response });
        }
    }

    public class OnResponseEventArgs<T> : EventArgs where T : class
    {
        public IResponse<T> Response { get; set; }
    }
}
