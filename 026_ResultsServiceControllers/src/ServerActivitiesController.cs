/*
 * Returns the server activity records to signed-in operators. It reads the caller from the
 * factory's user context and rejects a missing or nameless caller with 401 and a non-operator with
 * 403. It then loads activities through ServerData and maps each one to a ServerActivityDto. Any
 * failure is written to both the trace provider and the shared Logger before it leaves the method.
 */
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common.ViewModels;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;

namespace ResultsService.Controllers
{
    public class ServerActivitiesController : ODataController
    {
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;

        public ServerActivitiesController(ICoreServiceFactory factory)
        {
            _factory = factory;
            // The trace provider is taken once per controller instance under a fixed component
            // name and is used by both catch blocks.
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
        }

        [ODataRoute("ServerActivities")]
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetServerActivities()
        {
            List<ServerActivityDto> serverActivityDtoList = new List<ServerActivityDto>();

            try
            {
                var userInfo = _factory.GetUserContextProvider();
                // A missing context or an empty user name counts as not signed in.
                if (userInfo == null || string.IsNullOrEmpty(userInfo.UserName))
                {
                    return Unauthorized();
                }

                if (!userInfo.IsUserInRole(SystemRoles.Operators))
                {
                    throw WebErrorHandling.AsODataException("Permission not granted.", new Exception("Permission not granted."), System.Net.HttpStatusCode.Forbidden);
                }

                var userManager = new ServerData();
                var serverActivities = userManager.GetServerActivities();

                // A null or empty activity set gives 200 with an empty list, not an error.
                if (serverActivities != null && serverActivities.Any())
                {
                    foreach (var serverActivity in serverActivities)
                    {
                        serverActivityDtoList.Add(new ServerActivityDto(serverActivity));
                    }
                }
            }
            catch (HttpResponseException hre)
            {
                _logger.TraceError(hre);
                Logger.Instance.Error(hre);
                throw;
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex);
                Logger.Instance.Error(ex);
                throw WebErrorHandling.AsODataException("Unable to retrieve servers activities.", ex, HttpStatusCode.InternalServerError);
            }

            return Ok(serverActivityDtoList);
        }
    }
}
