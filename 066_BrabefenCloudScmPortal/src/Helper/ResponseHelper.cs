/*
 * Provides HttpRequestMessage extensions for building responses. One wraps a message in a
 * RESTErrorInfo with code 1 and no detail; the other returns only the status code, with no body.
 */
using System.Net;
using System.Net.Http;
using Brabefen.Cloud.Core.Server.RESTApi;

namespace Brabefen.Cloud.Scm.Portal.Helper
{
    public static class ResponseHelper
    {
        internal static HttpResponseMessage PrepareResponse(this HttpRequestMessage request, HttpStatusCode statusCode, string message)
        {
            var data = new RESTErrorInfo(1, message, null);
            return request.CreateResponse(statusCode, data);
        }

        internal static HttpResponseMessage PrepareResponse(this HttpRequestMessage request, HttpStatusCode statusCode)
        {
            return request.CreateResponse(statusCode);
        }
    }
}
