using System.Net;
using System.Web.Http;
using System.Web.Http.Filters;

namespace Brabefen.Cloud.Core.OData
{
    /// <summary>Answers an action's unhandled exception with 500 and an OData error carrying <see cref="ExceptionMessage"/>.</summary>
    public class ODataErrorFilterAttribute : ExceptionFilterAttribute
    {
        public ODataErrorFilterAttribute(string exceptionMessage)
        {
            ExceptionMessage = exceptionMessage;
        }

        public string ExceptionMessage { get; }

        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            if (actionExecutedContext.Exception is HttpResponseException)
                return;
            actionExecutedContext.Response = WebErrorHandling.AsODataException(ExceptionMessage, actionExecutedContext.Exception, HttpStatusCode.InternalServerError).Response;
        }
    }
}
