using Brabefen.Cloud.Scm.Common.Entities;
using Brabefen.Cloud.Scm.Data;
using System.Collections.Generic;

namespace Brabefen.Cloud.Scm.BusinessLogic
{
    /// <summary>
    /// Class containing the logic for system status.
    /// </summary>
    public class SystemStatusService
    {
        /// <summary>
        /// This method returns the web service list.
        /// </summary>
        /// <returns></returns>
        public List<ServiceInfo> GetServices()
        {
            ServiceData serviceAccecss = new ServiceData();
            return serviceAccecss.GetWebServiceList();
        }

        /// <summary>
        /// This function returns the server list.
        /// </summary>
        /// <returns>return type</returns>
        public List<ServerInfo> GetServers()
        {
            ServerData serverAccecss = new ServerData();
            return serverAccecss.GetServers();
        }

        /// <summary>
        /// Gets the details of system health details from database for overview chart.
        /// </summary>
        /// <returns>System health status</returns>
        public SystemHealthInfo GetSystemHealthStatus()
        {
            ServerData serverAccecss = new ServerData();
            return serverAccecss.GetSystemHealthStatus();
        }
    }
}
