using Brabefen.Cloud.Core.OData.Utilities;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.WebApi;
using Brabefen.ContentAnalysis.BusinessLogic;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Data.SupportService;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Linq;
using System.Web.Http;
using Logger = Brabefen.ContentAnalysis.Utility.Logger;
using Brabefen.Cloud.Core.OData;

namespace ResultsService.Controllers
{
    /// <summary>
    /// SystemStatusController is responsible to system health monitoring and provide
    /// actions for on-dashboard widgets.
    /// </summary>
    public class SystemStatusController : ApiController
    {
       
        /// <summary>
        /// Gets list of web-based services .
        /// </summary>
        /// <returns> queryable of ServiceInfo</returns>
        [Route("api/v1.0/Services")]
        [HttpGet]
        [BrabefenAuthorization(new[] { "1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58" })]
        [ODataErrorFilterAttribute("Unable to get services")]
        public IQueryable<ServiceInfo> GetServices()
        {
            int allowedDeadDuration = SettingHelper.GetSettingValue("DeadSeverDuration").ConvertToInt32();
            var servicesList = new ServiceData().GetWebServiceList();

            foreach (var service in servicesList)
            {
                if (service.ServiceHealthDate != null)
                {
                    var serviceDownDurationInMinutes = DateTime.UtcNow.Subtract(service.ServiceHealthDate.Value).TotalMinutes;
                    if (serviceDownDurationInMinutes < allowedDeadDuration)
                    {
                        continue;
                    }
                }
                service.ServiceHealth = 0;
            }
            return servicesList.AsQueryable();
        }
        /// <summary>
        /// Gets list of servers.
        /// </summary>
        /// <returns> queryable list of Server Info</returns>
        [Route("api/v1.0/Servers")]
        [HttpGet]
        [BrabefenAuthorization(new[] { "1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58" })]
        [ODataErrorFilterAttribute("Unable to get servers")]
        public IQueryable<ServerInfo> GetServers()
        {
            return new SystemStatusService().GetServers().AsQueryable();
        }
        /// <summary>
        /// Gets global queue length i.e total numbers of pending files.
        /// </summary>
        /// <returns>int queue length.</returns>
        [Route("api/v1.0/GlobalQueueLength")]
        [HttpGet]
        [BrabefenAuthorization(new[] { "1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58" })]
        [ODataErrorFilterAttribute("Unable to get global queue length")]
        public int GetGlobalQueueLength()
        {
            return new FileAnalysisService().GetGlobalQueueLength();
        }
        /// <summary>
        /// Get system health status values to identify capacity consumption.
        /// </summary>
        /// <returns> SystemHealthInfo.</returns>
        [Route("api/v1.0/SystemHealthStatus")]
        [HttpGet]
        [BrabefenAuthorization(new[] { "1BCBFB38-0DD4-4A13-A4EF-A2C10885BC58" })]
        [ODataErrorFilterAttribute("Unable to get system health status")]
        public SystemHealthInfo GetSystemHealthStatus()
        {
            return new ServerData().GetSystemHealthStatus();
        }
    }
}
