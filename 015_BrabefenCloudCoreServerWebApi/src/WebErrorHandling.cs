using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using Microsoft.OData;

namespace Brabefen.Cloud.Core
{
    /// <summary>Builds the OData error bodies that the web services answer with.</summary>
    public static class WebErrorHandling
    {
        public enum TelemetryErrorCode
        {
            UserError,
        }

        public static ODataError CreateODataError(string errorCode, string message) => CreateODataError(errorCode, message, null);

        public static ODataError CreateODataError(string errorCode, string message, string detailedMessage)
        {
            return new ODataError
            {
                ErrorCode = errorCode,
                Message = message,
                InnerError = string.IsNullOrEmpty(detailedMessage) ? null : new ODataInnerError { Message = detailedMessage },
            };
        }

        /// <summary>An exception that ends the request with <paramref name="statusCode"/> and an OData error body.</summary>
        public static HttpResponseException AsODataException(this string message, Exception exception, HttpStatusCode statusCode)
        {
            var error = CreateODataError(((int)statusCode).ToString(), message, exception?.Message);
            return new HttpResponseException(new HttpResponseMessage(statusCode)
            {
                Content = new ObjectContent<ODataError>(error, new JsonMediaTypeFormatter()),
            });
        }
    }
}
