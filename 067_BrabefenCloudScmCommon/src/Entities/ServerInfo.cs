/*
 * Plain data holder for one server, with its host name, IP address, an integer Active flag, an
 * optional job id and type, and heartbeat time.
 */
using System;

namespace Brabefen.Cloud.Scm.Common.Entities
{
    public class ServerInfo
    {
        public int ServerId { get; set; }

        public string HostName { get; set; }

        public string IPAddress { get; set; }

        public int Active { get; set; }

        public Guid? JobId { get; set; }

        public int? JobType { get; set; }

        public DateTime? HeartBeat { get; set; }
    }
}
