/*
 * Read-only status endpoints on fixed api/v1.0 routes that report services, servers, the global
 * analysis queue length and overall system health. Each action first calls
 * CloudCoreHelper.IsOperator with the injected factory; only for operators does it create the
 * matching service object and return its data. Callers who are not operators get no error: the
 * list endpoints return an empty collection, and the queue-length and health endpoints return
 * null.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Scm.BusinessLogic;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Portal.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace Brabefen.Cloud.Scm.Portal.Controllers
{
    /// <seealso cref="System.Web.Http.ApiController" />
    public class SystemStatusController : ApiController
    {
        /// <summary>
        /// Used only by the CloudCoreHelper.IsOperator calls; the controller reads nothing else
        /// from it.
        /// </summary>
        private readonly ICoreServiceFactory _factory;

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemStatusController"/> class.
        /// </summary>
        /// <param name="factory">The factory.</param>
        public SystemStatusController(ICoreServiceFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Gets the services.
        /// </summary>
        /// <returns></returns>
        [Route("api/v1.0/Services")]
        [HttpGet()]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public IQueryable<ServiceInfo> GetServices()
        {
            // Starts empty, so a caller who is not an operator receives an empty queryable rather
            // than an error.
            List<ServiceInfo> services = new List<ServiceInfo>();
            if (CloudCoreHelper.IsOperator(_factory))
            {
                SystemStatusService systemStatusService = new SystemStatusService();

                // The service's list replaces the empty default and is exposed as IQueryable
                // without further filtering.
                services = systemStatusService.GetServices();
            }

            return services.AsQueryable<ServiceInfo>();
        }


        /// <summary>
        /// Gets the servers.
        /// </summary>
        /// <returns></returns>
        [Route("api/v1.0/Servers")]
        [HttpGet()]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public IQueryable<ServerInfo> GetServers()
        {
            List<ServerInfo> servers = new List<ServerInfo>();
            // Same operator gate as GetServices; other callers get an empty list.
            if (CloudCoreHelper.IsOperator(_factory))
            {
                SystemStatusService systemStatusService = new SystemStatusService();

                servers = systemStatusService.GetServers();
            }

            return servers.AsQueryable<ServerInfo>();
        }

        /// <summary>
        /// Gets the global queue length.
        /// </summary>
        /// <returns></returns>
        [Route("api/v1.0/GlobalQueueLength")]
        [HttpGet()]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public int? GetGlobalQueueLength()
        {

            // Nullable, so a caller without operator rights gets null, which can be told apart
            // from a real queue length of 0.
            int? queueLength = null;
            if (CloudCoreHelper.IsOperator(_factory))
            {
                FileAnalysisService fileAnalysisService = new FileAnalysisService();

                queueLength = fileAnalysisService.GetGlobalQueueLength();
            }

            return queueLength;
        }

        /// <summary>
        /// Gets the system health status.
        /// </summary>
        /// <returns></returns>
        [Route("api/v1.0/SystemHealthStatus")]
        [HttpGet()]
        [Obsolete("This endpoint is deprecated because it moved to result service.")]
        public SystemHealthInfo GetSystemHealthStatus()
        {
            SystemHealthInfo systemHealthInfo = null;
            if (CloudCoreHelper.IsOperator(_factory))
            {
                SystemStatusService systemStatusService = new SystemStatusService();
                // Operators get the service result returned at once; for all other callers the
                // method falls through and returns null.
                return systemStatusService.GetSystemHealthStatus();
            }

            return systemHealthInfo;

        }
    }

}
