using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Data;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    /// <summary>
    /// Business logic layer class to get System status.
    /// </summary>
    public class SystemStatusService
    {
        public List<ServerInfo> GetServers()
        {
            ServerData server = new ServerData();
            return server.GetServers();
        }
    }
}
