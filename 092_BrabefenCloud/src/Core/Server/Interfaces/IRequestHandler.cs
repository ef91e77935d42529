using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>One HTTP call: address, verb, bearer token, body and extra headers.</summary>
    public interface IRequest
    {
        Uri Uri { get; set; }
        HttpMethod Method { get; set; }
        string Authorization { get; set; }
        Guid SessionId { get; set; }
        TimeSpan Timeout { get; set; }
        HttpContent Content { get; set; }
        string ContentType { get; set; }
        string ThumbPrint { get; set; }
        IDictionary<string, string> Headers { get; }
        IDictionary<string, string> Parameters { get; }
        IDictionary<string, string> ContentParameters { get; }
        /// <summary>The headers under the name the platform connectors use (the same dictionary as Headers).</summary>
        IDictionary<string, string> HttpHeaders { get; }
        /// <summary>False when the request must go without a content type of its own choosing (the connectors' body-less RPC calls).</summary>
        bool AutoDetectContentType { get; set; }
    }

    /// <summary>The base address, API paths and credentials a client calls a service with.</summary>
    public interface IRequestConfig
    {
        Uri BaseUri { get; }
        IDictionary<string, string> ApiUris { get; }
        string AccessToken { get; set; }
        string RefreshToken { get; set; }
        string ClientId { get; set; }
        Guid SessionId { get; set; }
        string ThumbPrint { get; set; }
    }

    public interface IResponse
    {
        string ContentString { get; set; }
        ResponseStatus Status { get; set; }
        HttpStatusCode StatusCode { get; set; }
        HttpResponseHeaders Headers { get; set; }
        int CurrentRetryNumber { get; set; }
        Uri RequestUri { get; set; }
        HttpMethod RequestMethod { get; set; }
        /// <summary>Throws a ResponseException when the status code is not a success code.</summary>
        void ThrowOnError();
        void ThrowNakedResponseExceptionOnError();
    }

    public interface IResponse<T> : IResponse where T : class
    {
        T ResponseObject { get; set; }
    }

    public enum ResponseStatus
    {
        None = 0,
        Success = 1,
        OK = Success,
        SUCCESS = Success,
        Error = 2,
    }

    public delegate void OnAuthorizeHandler(object sender, OnAuthorizeEventArgs args);

    public class OnAuthorizeEventArgs : EventArgs
    {
        public OnAuthorizeEventArgs(IRequest request) { Request = request; }
        public IRequest Request { get; }
    }

    public interface IRequestHandler
    {
        /// <summary>Raised before a request is sent, so that a listener can set its authorization.</summary>
        event OnAuthorizeHandler OnAuthorize;
        Task<IResponse<T>> ExecuteAsync<T>(IRequest request) where T : class;
        Task<IResponse<T>> ExecuteAsync<T>(IRequest request, CancellationToken cancellationToken) where T : class;
        Task<IResponse<T>> ExecuteAsync<T>(IRequest request, IRetryPolicy retryPolicy) where T : class;
        Task<IResponse<T>> ExecuteAsync<T>(IRequest request, IRetryPolicy retryPolicy, CancellationToken cancellationToken) where T : class;
    }

    /// <summary>A failed response, thrown by IResponse.ThrowOnError.</summary>
    public class ResponseException : ApplicationException
    {
        public ResponseException(IResponse response)
            : base(response == null ? string.Empty : $"{(int)response.StatusCode} {response.StatusCode}: {response.RequestMethod} {response.RequestUri} {response.ContentString}")
        {
            Response = response ?? throw new ArgumentNullException(nameof(response));
        }

        public IResponse Response { get; }
    }

    public class ResponseException<T> : ResponseException where T : class
    {
        public ResponseException(IResponse<T> response) : base(response) { Response = response; }

        public new IResponse<T> Response { get; }
    }
}
