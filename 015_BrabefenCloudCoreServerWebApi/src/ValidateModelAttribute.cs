using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Microsoft.OData;

namespace Brabefen.Cloud.Core.Server.WebApi
{
    /// <summary>
    /// Use this to decorate controllers that have methods that take in DTOs to
    /// provide validation support through model binding on the front-end.
    /// This attribute, in tandem with the DTOs, will implicitly handle HTTP request validation.
    /// </summary>
    public class ValidateModelAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            if (!actionContext.ModelState.IsValid)
            {
                string detailedMessage = string.Join(". ", actionContext.ModelState.Values.SelectMany(x => x.Errors).Select(x => !string.IsNullOrWhiteSpace(x.ErrorMessage) ? x.ErrorMessage : (x.Exception != null ? x.Exception.Message : string.Empty)));
	            ODataError error = WebErrorHandling.CreateODataError(20000.ToString(), "An error occurred.", detailedMessage);
                HttpResponseMessage errorResponse = new HttpResponseMessage(HttpStatusCode.BadRequest);
                errorResponse.Content = new ObjectContent<ODataError>(error, new JsonMediaTypeFormatter());
                actionContext.Response = errorResponse;
            }
        }
    }
}
