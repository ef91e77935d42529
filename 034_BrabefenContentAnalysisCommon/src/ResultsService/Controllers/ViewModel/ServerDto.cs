/*
 * Server record shaped for the results service and filled only through its constructor, which
 * copies each field from a ServerInfo entity.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System;

namespace ResultsService.Controllers.ViewModel
{
    public class ServerDto
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ServerId { get; set; }
        public string HostName { get; set; }
        public string IpAddress { get; set; }
        public int Active { get; set; }
        public DateTime? HeartBeat { get; set; }
        public string Remarks { get; set; }
        public string TenantId { get; set; }
        public string TenantJobId { get; set; }

        /// <summary>
        /// There is no parameterless constructor, so every instance needs a ServerInfo; a null one
        /// throws at the first read.
        /// </summary>
        public ServerDto(ServerInfo serverInfo)
        {
            ServerId = serverInfo.ServerId;
            HostName = serverInfo.HostName;
            // The entity spells this property IPAddress, and the dto spells it IpAddress.
            IpAddress = serverInfo.IPAddress;
            Active = serverInfo.Active; 
            HeartBeat = serverInfo.HeartBeat;
            Remarks = serverInfo.Remarks;
            TenantId = serverInfo.TenantId;
            TenantJobId = serverInfo.TenantJobId;
        }
    }
}
