/*
 * Returns the signed-in user as a UserDto built by UserDto.CopyFrom from the injected factory. If
 * building it fails, the error is logged and answered with status 500 and a RESTErrorInfo that
 * holds code 1, a fixed text and the exception message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Brabefen.Cloud.Core.Server;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.RESTApi;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;


namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    /// <seealso cref="System.Web.Http.ApiController" />
    public class UsersController : ApiController
    {
        private readonly ICoreServiceFactory _factory;
        /// <summary>
        /// Initializes a new instance of the <see cref="UsersController"/> class.
        /// </summary>
        /// <param name="factory">The factory.</param>
        public UsersController(ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Gets the current user.
        /// </summary>
        /// <returns></returns>
        [HttpGet, Route("api/v1.0/users/current")]
        public HttpResponseMessage GetCurrentUser()
        {
            UserDto userDto = null;
            try
            {
                // Any exception from CopyFrom is caught below and turned into an error response
                // rather than propagating, so the client gets either 200 with the DTO or 500 with
                // the error body.
                userDto = UserDto.CopyFrom(_factory);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                RESTErrorInfo error = new RESTErrorInfo(1, "An error occurred.", ex.Message);
                return Request.CreateResponse(HttpStatusCode.InternalServerError, error);
            }

            return Request.CreateResponse(HttpStatusCode.OK, userDto);
        }
        
    }
}
