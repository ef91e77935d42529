/*
 * Carries three refresh intervals for heartbeats, VSS refresh and live server checks, each fixed
 * at construction and read-only afterwards. Values are stored as given, so zero or negative
 * intervals pass through unchanged.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class RefreshIntervals
    {
        private readonly int _HeartbeatInterval;
        private readonly int _VssRefreshInterval;
        private readonly int _LiveServersInterval;

        public int HeartbeatInterval
        {
            get { return _HeartbeatInterval; }
        }

        public int VssRefreshInterval
        {
            get { return _VssRefreshInterval; }
        }

        public int LiveServersInterval
        {
            get { return _LiveServersInterval; }
        }

        public RefreshIntervals(int heartbeatInterval, int vssRefreshInterval, int liveServersInterval)
        {
            _HeartbeatInterval = heartbeatInterval;
            _VssRefreshInterval = vssRefreshInterval;
            _LiveServersInterval = liveServersInterval;
        }
    }
}
