/*
 * Exception that carries the IHttpResponse that caused it, with either the response's reason
 * phrase or a given message as its message.
 */
using System;

namespace Brabefen.Cloud.Client
{
    public class ResponseException : ApplicationException
    {
        public IHttpResponse Response
        {
            get;
            private set;
        }

        /// <summary>
        /// The base call runs before the body, so the message is computed with a null guard: a null
        /// reason phrase gives an empty message, and a null response still reaches the
        /// ArgumentNullException below.
        /// </summary>
        public ResponseException(IHttpResponse response) : base(response != null ? response.ReasonPhrase ?? string.Empty : string.Empty)
        {
            if (response == null) throw new ArgumentNullException("response");

            Response = response;
        }

        public ResponseException(string message, IHttpResponse response) : base(message)
        {
            if (response == null) throw new ArgumentNullException("response");
            if (message == null) throw new ArgumentNullException("message");

            Response = response;
        }
    }
}
