/*
 * Exception that keeps the IHttpRequest that failed alongside its message and inner exception; a
 * null request is rejected.
 */
using System;

namespace Brabefen.Cloud.Client
{
    public class RequestException : ApplicationException
    {
        public IHttpRequest FailedRequest
        {
            get;
            private set;
        }

        public RequestException(IHttpRequest request, string message, Exception innerException) : base(message, innerException)
        {
            if (request == null) throw new ArgumentNullException("request");

            FailedRequest = request;
        }
    }
}
