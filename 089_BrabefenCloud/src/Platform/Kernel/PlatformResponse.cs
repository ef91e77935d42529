/*
 * Wraps an IResponse<T> so that its error checks raise platform exceptions. Every property reads
 * and writes straight through to the wrapped response, and the wrapper keeps no state of its own.
 * A change made through either object is therefore seen by both.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Platform.Contracts;

namespace Brabefen.Cloud.Platform.Kernel
{
    internal class PlatformResponse<T> : IResponse<T> where T : class
    {
        private readonly IResponse<T> _response;

        #region Constructors

        public PlatformResponse(IResponse<T> response)
        {
            // Null is rejected at construction, so every later member can use _response without a
            // check.
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }

            _response = response;
        }

        #endregion

        #region Implementation of IResponse<out T>

        public T ResponseObject
        {
            get { return _response.ResponseObject; }
            set { _response.ResponseObject = value; }
        }

        #endregion

        #region Implementation of IResponse

        public string ContentString
        {
            get { return _response.ContentString; }
            set { _response.ContentString = value; }
        }

        public ResponseStatus Status
        {
            get { return _response.Status; }
            set { _response.Status = value; }
        }

        public HttpStatusCode StatusCode
        {
            get { return _response.StatusCode; }
            set { _response.StatusCode = value; }
        }

        public HttpResponseHeaders Headers
        {
            get { return _response.Headers; }
            set { _response.Headers = value; }
        }

        public int CurrentRetryNumber
        {
            get { return _response.CurrentRetryNumber; }
            set { _response.CurrentRetryNumber = value; }
        }

        public Uri RequestUri
        {
            get { return _response.RequestUri; }
            set { _response.RequestUri = value; }
        }

        public HttpMethod RequestMethod
        {
            get { return _response.RequestMethod; }
            set { _response.RequestMethod = value; }
        }

        public void ThrowNakedResponseExceptionOnError()
        {
            try
            {
                // Only ResponseException is converted. Any other exception thrown by the wrapped
                // check passes through as it is.
                _response.ThrowNakedResponseExceptionOnError();
            }
            catch (ResponseException)
            {
                // The new exception is built from the wrapped response, and the caught
                // ResponseException is not passed along.
                throw new PlatformResponseException(_response);
            }
        }

        public void ThrowOnError()
        {
            try
            {
                // Same conversion as ThrowNakedResponseExceptionOnError, applied to the wrapped
                // ThrowOnError check.
                _response.ThrowOnError();
            }
            catch (ResponseException)
            {
                throw new PlatformResponseException(_response);
            }
        }

        #endregion
    }
}
