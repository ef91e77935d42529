/*
 * Tracks the management services this backup service reports to, keyed by upper-cased server name,
 * and saves each new one to the executable's config file. Initialize loads the entries from the
 * managementServiceInfo config section, or falls back to the management service named in the
 * backup service config. It then starts one background MonitorFarmRole thread per entry. Each
 * thread waits for the server-manager ready signal, polls its management service until a farm is
 * known, and marks its entry initialized. Lookups, additions and capability changes all lock the
 * dictionary, and capability changes prompt the heartbeat senders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using Melretro.Dorvetro.Shared.Helpers;
using System.Threading;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Service.Backup.Service
{
    /// <summary>
    /// Describes one management service endpoint. AgentEndpoint and the ManagementService proxy are
    /// rebuilt from Name and TcpPort on each read, so changing either property redirects later
    /// calls.
    /// </summary>
    public class ManagementServiceInfo
    {
        public string Name { get; set; }
        public Uri AgentEndpoint
        {
            get
            {
                return new Uri(Melretro.Dorvetro.Shared.Service.Broker.GetBaseAddressForProvider(Name, TcpPort));
            }
        }
        public int TcpPort { get; set; }
        public BackupServiceCapability Capabilities { get; set; }
        public bool IsPrimaryBackupService { get; set; }
        internal Melretro.Dorvetro.Shared.Service.Management.IManagementServiceAgent ManagementService
        {
            get
            {
                return Melretro.Dorvetro.Shared.Service.Management.ManagementServiceAgentBroker.GetProxy(AgentEndpoint);
            }
        }
        public bool IsWfeServerInFarm { get; set; }
        public bool IsInitialized { get; set; }

        public ManagementServiceInfo(string name, int tcpPort, BackupServiceCapability capabilities)
        {
            Name = name;
            TcpPort = tcpPort;
            Capabilities = capabilities;
        }
    }

    class ManagementServiceManager
    {
        /// <summary>
        /// Seconds to sleep after a failed farm-info request before trying again.
        /// </summary>
        const int FarmRoleRetryInSeconds = 10;
        /// <summary>
        /// Timeout in seconds for the wait on the server-manager ready signal.
        /// </summary>
        const int ContentProviderWait = 60;

        static readonly ManagementServiceManager instance = new ManagementServiceManager();

        /// <summary>
        /// Keys are names upper-cased with the invariant culture, which makes lookups
        /// case-insensitive; every access locks this dictionary.
        /// </summary>
        readonly Dictionary<string, ManagementServiceInfo> serviceList = new Dictionary<string, ManagementServiceInfo>();

        internal static ManagementServiceManager Instance
        {
            get
            {
                return instance;
            }
        }

        private ManagementServiceManager()
        { }

        /// <summary>
        /// Monitor threads start only for the entries present when the final loop runs; services
        /// added later through AddService get no thread from this method.
        /// </summary>
        public void Initialize()
        {
            ManagementServiceInfoConfigSection endpoints = ConfigurationManager.GetSection("managementServiceInfo") as ManagementServiceInfoConfigSection;

            if (endpoints.ManagementServiceInfos == null || endpoints.ManagementServiceInfos.Count == 0)
            {
                string serverName = BackupServer.Instance.ServiceConfig.ManagementService;
                int tcpPort = BackupServer.Instance.ServiceConfig.ManagementServiceTcpPort;

                // A management service given as localhost is replaced by this machine's name
                // before the DNS short-name lookup.
                if (serverName.Equals("localhost", StringComparison.InvariantCultureIgnoreCase))
                {
                    serverName = Environment.MachineName;
                }

                serverName = SharedHelper.GetComputerNameFromDns(serverName);
                // The existence check comes first because AddService uses Dictionary.Add, which
                // throws on a duplicate key.
                if (!ServiceExists(serverName))
                {
                    AddService(new ManagementServiceInfo(serverName, tcpPort, BackupServiceCapability.StorageManagement));
                }
            }
            else
            {
                foreach (ManagementServiceInfoElement endpoint in endpoints.ManagementServiceInfos)
                {
                    string serverName = SharedHelper.GetComputerNameFromDns(endpoint.ServerName);
                    if (!ServiceExists(serverName))
                    {
                        AddService(new ManagementServiceInfo(serverName, endpoint.TcpPort, BackupServiceCapability.StorageManagement));
                    }
                }
            }

            foreach (ManagementServiceInfo info in serviceList.Values)
            {
                Thread thread = new Thread(MonitorFarmRole);
                thread.Name = string.Format("MonitorFarmRole-{0}", info.Name);
                // Background threads do not keep the process alive while they are still polling
                // for farm information.
                thread.IsBackground = true;
                thread.Start(info);
            }
        }

        static void MonitorFarmRole(object state)
        {
            ManagementServiceInfo serviceInfo = (ManagementServiceInfo)state;

            string thisServerName = Environment.MachineName;

            WaitHandle[] waitHandles = new WaitHandle[] { BackupServer.readyToStarServerManagerWaitHandle };
            // The result of WaitAll is ignored, so after ContentProviderWait (60) seconds the
            // thread goes on even if the ready signal never came.
            WaitHandle.WaitAll(waitHandles, TimeSpan.FromSeconds(ContentProviderWait));


            Logger.Instance.Debug(string.Format("Processing Farm Role '{0}'...", serviceInfo.Name));

            serviceInfo.IsWfeServerInFarm = BackupServer.Instance.IsContentProtectionProvider;

            // The loop ends as soon as any farm is recorded in SpVersionByFarm, so a farm recorded
            // by another monitor thread also ends this one.
            while (!BackupServer.Instance.SpVersionByFarm.Any())
            {
                try
                {
                    Logger.Instance.Verbose("Waiting for farm ID...");

                    SPFarmInformation farmInfo = serviceInfo.ManagementService.GetFarmInfoForBackupService(thisServerName);

                    // PBShared's SPFarmInformation names one farm and its version.
                    if (farmInfo != null && farmInfo.FarmId != Guid.Empty)
                    {
                        BackupServer.Instance.SpVersionByFarm[farmInfo.FarmId] = farmInfo.SharePointVersion;
                        break;
                    }
                    else
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Warn(string.Format("Unable to validate farm role for Mgmt Service {0}.  Retrying in {1} seconds.  Error: {2}", serviceInfo.Name, FarmRoleRetryInSeconds, e.Message));
                    Thread.Sleep(TimeSpan.FromSeconds(FarmRoleRetryInSeconds));
                }
            }

            // Set however the loop ended, including when another thread recorded the farm.
            serviceInfo.IsInitialized = true;
        }

        public bool ServiceExists(string serviceName)
        {
            lock (serviceList)
            {
                return serviceList.ContainsKey(serviceName.ToUpperInvariant());
            }
        }

        public ManagementServiceInfo GetService(string serviceName)
        {
            lock (serviceList)
            {
                // Throws KeyNotFoundException for an unknown name; ServiceExists checks first
                // without throwing.
                return serviceList[serviceName.ToUpperInvariant()];
            }
        }

        /// <summary>
        /// Adds the entry to the in-memory list first; a duplicate there throws from Dictionary.Add
        /// before the config file is touched. The entry is then saved to the exe config only when
        /// no existing entry matches the name case-insensitively.
        /// </summary>
        public void AddService(ManagementServiceInfo info)
        {
            lock (serviceList)
            {
                serviceList.Add(info.Name.ToUpperInvariant(), info);

                System.Configuration.Configuration configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                ManagementServiceInfoConfigSection endpoints = configFile.GetSection("managementServiceInfo") as ManagementServiceInfoConfigSection;

                if (endpoints.ManagementServiceInfos == null)
                {
                    // A config without the collection gets a new empty one, so the endpoint can
                    // still be added.
                    endpoints.ManagementServiceInfos = new ManagementServiceInfoElementCollection();
                }

                foreach (ManagementServiceInfoElement currMgmtSvcInfo in endpoints.ManagementServiceInfos)
                {
                    // Endpoint already exists in the config, don't add it again and
                    // don't write the config file, just exit the function.
                    if (currMgmtSvcInfo.ServerName.Equals(info.Name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return; 
                    }
                }

                // Endpoint doesn't exist in the config, so add it and save the file.
                ManagementServiceInfoElement newMgmtSvcInfo = new ManagementServiceInfoElement();
                newMgmtSvcInfo.ServerName = info.Name;
                newMgmtSvcInfo.TcpPort = info.TcpPort;

                endpoints.ManagementServiceInfos.Add(newMgmtSvcInfo);
                configFile.Save();
                // Refreshing the section makes later ConfigurationManager.GetSection reads, such
                // as the one in Initialize, see the saved entry instead of the cached section.
                ConfigurationManager.RefreshSection("managementServiceInfo");
            }
        }

        public ManagementServiceInfo[] GetAllServices()
        {
            lock(serviceList)
            {
                // Returns a snapshot array, so callers can iterate it without holding the lock.
                return serviceList.Values.ToArray();
            }
        }

        public void AddCapabilityToService(string serviceName, BackupServiceCapability capability)
        {
            lock (serviceList)
            {
                Logger.Instance.Debug(string.Format("Adding capability {0} to service {1}", capability, serviceName));

                // Capabilities are flags, so OR sets only the given bit and leaves others such as
                // StorageManagement unchanged. An unknown service name throws. The senders are
                // hinted while the lock is still held.
                serviceList[serviceName.ToUpperInvariant()].Capabilities |= capability;

                HeartbeatManager.Instance.HintSenders();
            }
        }

        public void RemoveCapabilityFromService(string serviceName, BackupServiceCapability capability)
        {
            lock (serviceList)
            {
                Logger.Instance.Debug(string.Format("Removing capability {0} from service {1}", capability, serviceName));

                // AND with the complement clears only the given bit; clearing a bit that is not
                // set changes nothing.
                serviceList[serviceName.ToUpperInvariant()].Capabilities &= ~capability;

                HeartbeatManager.Instance.HintSenders();
            }
        }
    }
}
