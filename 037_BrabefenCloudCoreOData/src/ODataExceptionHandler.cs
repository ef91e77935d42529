using System.Net;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;

namespace Brabefen.Cloud.Core.OData
{
    /// <summary>Answers every unhandled exception of the Web API pipeline with 500 and an OData error.</summary>
    public class ODataExceptionHandler : ExceptionHandler
    {
        public override void Handle(ExceptionHandlerContext context)
        {
            var response = WebErrorHandling.AsODataException("An error occurred.", context.Exception, HttpStatusCode.InternalServerError).Response;
            response.RequestMessage = context.Request;
            context.Result = new ResponseMessageResult(response);
        }
    }
}
