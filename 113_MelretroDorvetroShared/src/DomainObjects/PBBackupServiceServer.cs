/*
 * Holds one backup service server's settings and status as a serializable object. Only ServerName
 * is set by the constructor, so the port and Id start at 0, suspension at false, and the two
 * nullable values at null until assigned.
 */
namespace Melretro.Dorvetro.Shared.DomainObjects
{
    using System;

    [Serializable]
    public sealed class PBBackupServiceServer
    {
        public string ServerName
        {
            get;
            set;
        }

        public int TcpPort
        {
            get;
            set;
        }

        public DateTime? LastHeartbeat
        {
            get;
            set;
        }

        public bool IsSuspended
        {
            get;
            set;
        }

        public TimeSpan? UtcOffset
        {
            get;
            set;
        }

        public int Id
        {
            get;
            set;
        }

        public PBBackupServiceServer( string serverName )
        {
            ServerName = serverName;
        }
    }
}
