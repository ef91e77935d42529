/*
 * Collects the names of farm servers with upgradable services, using a dictionary with
 * culture-aware, case-insensitive keys as a set. It also records which server is the primary
 * backup service and whether any backup service is running. AddUpgradableServer must be called for
 * a server before SetUpgradablePrimaryBackupService, because the primary is accepted only when it
 * is already in the set. A null name makes the dictionary throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melretro.Dorvetro.Shared.Service.Backup
{
    [Serializable]
    public class FarmServersUpgradeStatus
    {
        // Dummy Object to replace generic hashset implementation
        readonly object _DummyObject = new object();
        // List of upgradable services on the farms.
        // Backup, Content and Data Guard services are included
        readonly Dictionary<string, object> _UpgradableServices;

        public FarmServersUpgradeStatus()
        {
            _UpgradableServices = new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);
        }

        public List<string> UpgradableServices
        {
            // Builds a new sorted list on each read. After adding "SrvB", "srva" and "SRVB", it
            // yields "srva", "SrvB": the case-insensitive duplicate keeps its first casing.
            get { return _UpgradableServices.Select(k => k.Key).OrderBy(k => k).Select(k => k).ToList(); }
        }
        public string PrimaryBackupService
        {
            get;
            set;
        }
        private bool _HasABackupServiceRunning;
        public bool HasABackupServiceRunning
        {
            get
            {
                return _HasABackupServiceRunning;
            }
            set
            {
                _HasABackupServiceRunning = value;
            }
        }
        public void SetUpgradablePrimaryBackupService(string serverName)
        {
            if (_UpgradableServices.ContainsKey(serverName))
            {
                PrimaryBackupService = serverName ;
            }
        }
        public void AddUpgradableServer(string serverAddress)
        {
            _UpgradableServices[serverAddress] = _DummyObject;
        }
    }
}
