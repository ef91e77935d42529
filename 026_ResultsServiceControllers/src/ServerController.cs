/*
 * Lets operators list the analysis servers and restart a Windows service on a given machine. Both
 * actions share the same gate: a caller with no user context or user name gets 401, and one
 * outside the Operators role gets 403. Listing maps each server from SystemStatusService into a
 * ServerDto. Restarting impersonates the posted account, drives the service through a
 * ServiceController on the posted address, writes an audit entry, and undoes the impersonation in
 * a finally block. Errors go to both the trace provider and the shared Logger before being
 * rethrown or wrapped.
 */
using Brabefen.Cloud.Core;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;
using ResultsService.Controllers.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.Web.Http;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Routing;

namespace ResultsService.Controllers
{
    public class ServerController : ODataController
    {
        private readonly ICoreServiceFactory _factory;
        private readonly ITraceEventProvider _logger;
        private readonly IAuditService _auditService;

        public ServerController(ICoreServiceFactory factory, IAuditService auditService)
        {
            _factory = factory;
            _logger = _factory.GetTraceEventProvider("WebAppComponent");
            _auditService = auditService;
        }

        [ODataRoute("Server")]
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetServers()
        {
            List<ServerDto> serverList = new List<ServerDto>();

            try
            {
                var userInfo = _factory.GetUserContextProvider();
                if (userInfo == null || string.IsNullOrEmpty(userInfo.UserName))
                {
                    return Unauthorized();
                }

                if (!userInfo.IsUserInRole(SystemRoles.Operators))
                {
                    throw WebErrorHandling.AsODataException("Permission not granted.", new Exception("Permission not granted."), System.Net.HttpStatusCode.Forbidden);
                }

                var userManager = new SystemStatusService();
                var servers = userManager.GetServers();

                // No servers yields 200 with an empty list.
                if (servers != null && servers.Any())
                {
                    foreach (var server in servers)
                    {
                        serverList.Add(new ServerDto(server));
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
                throw WebErrorHandling.AsODataException("Unable to retrieve servers.", ex, HttpStatusCode.InternalServerError);
            }

            return Ok(serverList);
        }

        [ODataRoute("Server/CAService.RestartServer")]
        [HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> RestartServer(ODataActionParameters parameters)
        {
            // Declared outside the try so the finally block can undo the impersonation on every
            // path that got past its creation, failures included.
            Impersonator remoteMachineImpersonator = null;
            try
            {
                var userInfo = _factory.GetUserContextProvider();
                if (userInfo == null || string.IsNullOrEmpty(userInfo.UserName))
                {
                    return Unauthorized();
                }

                if (!userInfo.IsUserInRole(SystemRoles.Operators))
                {
                    throw WebErrorHandling.AsODataException("Permission not granted.", new Exception("Permission not granted."), System.Net.HttpStatusCode.Forbidden);
                }

                // Without this check a null parameter set would fail on the indexing below with a
                // NullReferenceException and surface as a 500 instead of a 400.
                if (parameters == null)
                {
                    throw WebErrorHandling.AsODataException("Not valid parameters.", new ArgumentNullException(), System.Net.HttpStatusCode.BadRequest);
                }

                // The indexer throws KeyNotFoundException when a key is absent from the posted
                // body, and the general catch turns that into a 500. Domain is read but not
                // checked, so an empty domain reaches the impersonator.
                string domain = ((IDictionary<string, object>)parameters)["Domain"].ConvertToString();
                string username = ((IDictionary<string, object>)parameters)["Username"].ConvertToString();
                string password = ((IDictionary<string, object>)parameters)["Password"].ConvertToString();
                string ipaddress = ((IDictionary<string, object>)parameters)["IpAddress"].ConvertToString();

                if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(ipaddress))
                {
                    throw WebErrorHandling.AsODataException("Not valid parameters.", new ArgumentNullException(), System.Net.HttpStatusCode.BadRequest);
                }

                // Impersonation starts here; the ServiceController calls below run under it until
                // the finally block undoes it.
                remoteMachineImpersonator = new Impersonator(username, domain, password);

                // The using has no braces, so it covers the whole if/else and disposes the
                // controller after the restart. The service name comes from the
                // AnalysisServiceName setting and the machine from the posted address.
                using (ServiceController sc = new ServiceController(SettingHelper.GetSettingValue("AnalysisServiceName"), ipaddress))
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    // Start the service if the current status is stopped.
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                }
                else
                {
                    // Any status other than Stopped, such as Running or Paused, is stopped first
                    // and then started. Each wait allows 60 seconds, and a wait that runs out
                    // throws, which ends as a 500.
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                }

                // Reached only when the start finished, so a failed restart writes no audit entry.
                _auditService.WriteAuditEntry(null, "Service", "Service", "Started", WellKnownAuditId.ServiceStartId);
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
                throw WebErrorHandling.AsODataException("Unable to restart the service.", ex, HttpStatusCode.InternalServerError);
            }
            finally
            {
                if (remoteMachineImpersonator != null)
                {
                    remoteMachineImpersonator.UndoImpersonation();
                }
            }

            return Ok();
        }
    }
}
