using System.Net;
using System.Web.Http;
using Brabefen.Cloud.Core;

namespace Brabefen.Cloud.HierarchicalStorage.Service.Controllers
{
    /// <summary>Target of the catch-all route: a request that no other route takes is answered 404 with an OData error.</summary>
    public class UnrecognizedRouteController : ApiController
    {
        [AcceptVerbs("GET", "POST", "PUT", "PATCH", "MERGE", "DELETE", "HEAD", "OPTIONS")]
        public IHttpActionResult ProcessUnrecognizedRoute()
        {
            return ResponseMessage(WebErrorHandling.AsODataException(
                string.Format("No resource found at {0} {1}.", Request.Method, Request.RequestUri.AbsolutePath), null, HttpStatusCode.NotFound).Response);
        }
    }
}
