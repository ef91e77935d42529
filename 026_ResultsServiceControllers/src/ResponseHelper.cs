using System;
using System.Net;
using Brabefen.Cloud.Core;

namespace ResultsService.Controllers
{
    /// <summary>Ends a request with the status and an OData error that carries the message.</summary>
    public static class ResponseHelper
    {
        public static void ThrowError(string message, HttpStatusCode statusCode)
        {
            throw message.AsODataException(null, statusCode);
        }

        public static void ThrowError(string message, Exception exception)
        {
            ThrowError(message, exception, HttpStatusCode.InternalServerError);
        }

        public static void ThrowError(string message, Exception exception, HttpStatusCode statusCode)
        {
            throw message.AsODataException(exception, statusCode);
        }
    }
}
