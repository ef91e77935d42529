/*
 * Provides one Web API endpoint that returns the current user as a UserDto, built from the
 * injected factory's user context plus a directory lookup.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Admin.Portal.Models;

namespace Brabefen.ContentAnalysis.Admin.Portal.Controllers
{
    public class UsersController : ApiController
    {
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;

        public UsersController(ICoreServiceFactory factory)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }

        [HttpGet]
        [Route("api/v1.0/users/current")]
        public HttpResponseMessage GetCurrentUser()
        {
            UserDto dto = null;
            try
            {
                // CopyFrom swallows directory lookup errors. Any exception reaching this point
                // therefore comes from the user context, such as a missing Windows principal, and
                // becomes a 500 OData error.
                dto = UserDto.CopyFrom(_factory);
                _logger.TraceInfo("Windows user is returned successfully");
            }
            catch (Exception ex)
            {
                throw WebErrorHandling.AsODataException(ex.Message, ex, HttpStatusCode.InternalServerError);
            }
            return Request.CreateResponse(HttpStatusCode.OK, dto);
        }

    }
}
