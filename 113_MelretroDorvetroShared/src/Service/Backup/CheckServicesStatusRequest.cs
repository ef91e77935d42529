using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    [Serializable]
    public class CheckServicesStatusRequest
    {
        // Dummy Object to replace generic hashset implementation
        readonly object _DummyObject = new object();

        // Object readonly parameters
        private readonly Guid _FarmId;
        private readonly bool _CheckUpgrades;
        private readonly AuthToken _Token;
        private readonly Dictionary<string, object> _Servers;

        // Property setter and getter
        public string PrimarySever { get; set; }
        public Guid FarmId { get { return _FarmId; } }
        public bool CheckUpgrades { get { return _CheckUpgrades; } }
        public AuthToken Token { get { return _Token; } }
       
        /// <summary>
        /// Create a new request to get the Services Status.
        /// ONLY the primary search for Upgrades
        /// </summary>
        /// <param name="farmId"></param>
        /// <param name="checkUpgrades"></param>
        /// <param name="token"></param>
        public CheckServicesStatusRequest(Guid farmId, bool checkUpgrades, AuthToken token)
        {
            _FarmId = farmId;
            _CheckUpgrades = checkUpgrades;
            _Token = token;
            _Servers = new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);
        }
        /// <summary>
        /// Get the count of distinct servers. A server could be repeated
        /// </summary>
        public int CountServers { get { return _Servers.Count; } }
        /// <summary>
        /// Returns the list of distinct servers
        /// </summary>
        public List<string> ServersAddress
        {
            get { return _Servers.Select(k => k.Key).ToList(); }
        }
        public void AddServer(string server)
        {
            _Servers[server] = _DummyObject;
        }
    }
}
