/*
 * Answers a POST to the Token route with status 200 and a newly constructed OnPremToken as the
 * body, reading nothing from the request.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Brabefen.Cloud.Scm.Portal.Helper;
using Brabefen.Cloud.Scm.Portal.Models;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    public class OAuthController : ApiController
    {

        [HttpPost]
        [Route("Token")]
        public async Task<System.Net.Http.HttpResponseMessage> Token()
        {
            return Request.CreateResponse(System.Net.HttpStatusCode.OK, new OnPremToken());

        }
    }
}
