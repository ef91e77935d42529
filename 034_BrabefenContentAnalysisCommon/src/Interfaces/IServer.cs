/*
 * A disposable server record with host, address, heartbeat and tenant fields. It also offers calls
 * that update tenant details, set this server's status or every server's status, and report
 * whether it is paused.
 */
using Brabefen.ContentAnalysis.Common.Enumerations;
using System;

namespace Brabefen.ContentAnalysis.Common.Interfaces
{
    public interface IServer : IDisposable
    {
        int ServerId { get; set; }

        string HostName { get; set; }

        string IPAddress { get; set; }

        int Active { get; set; }

        DateTime HeartBeat { get; set; }

        string Remarks { get; set; }

        string TenantId { get; set; }

        string TenantJobId { get; set; }

        void UpdateTenantDetail();

        void UpdateServerStatus(ServerStatus status);

        /// <summary>
        /// Applies the status to all servers rather than to this one alone.
        /// </summary>
        void UpdateAllServerStatus(ServerStatus status);

        bool IsServerPaused();
    }
}
