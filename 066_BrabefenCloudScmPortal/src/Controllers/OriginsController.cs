/*
 * Reports, on a GET to api/v1.0/origins, the addresses of the two services named by the ScmService
 * and ContentAnalysisResultsService settings. Both values come from SettingHelper. The first is
 * reduced to its base URL without a trailing slash, and the second is returned as stored. Any
 * failure reading or parsing a setting produces a 500 with a RESTErrorInfo body instead of a
 * partial list.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.RESTApi;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{

    /// <summary>
    /// Origins
    /// </summary>
    public class OriginsController : ApiController
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="factory"></param>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "factory")]
        public OriginsController(ICoreServiceFactory factory)
        {
        }

        /// <returns>List of URIs of other services that this service relies on and utilizes</returns>
        [ResponseType(typeof(List<string>))]
        [HttpGet]
        [Route("api/v1.0/origins")]
        public HttpResponseMessage GetCurrentOrigins(HttpRequestMessage request)
        {
            var origins = new List<string>();
            try
            {
                string settingValue = SettingHelper.GetSettingValue("ScmService");
                // Only the ScmService value is parsed as a URI and passed through BaseUrl, and
                // then its trailing '/' is trimmed so the entry never ends in a slash.
                origins.Add(settingValue.ConvertToUri().BaseUrl().ToString().TrimEnd('/'));

                settingValue = SettingHelper.GetSettingValue("ContentAnalysisResultsService");
                origins.Add(settingValue);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                var response = new RESTErrorInfo(1, "An error occurred.", e.Message);
                return request.CreateResponse(HttpStatusCode.InternalServerError, response);
            }

            return request.CreateResponse(HttpStatusCode.OK, origins);
        }
    }
}
