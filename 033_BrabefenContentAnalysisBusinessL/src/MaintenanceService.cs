/*
 * Exposes maintenance operations for servers, services, jobs, settings and licensing, most of
 * which forward to a data-layer object created fresh on each call. CheckSystemHealthStatus carries
 * the logic: it runs three private checks in turn, for servers, services and the global queue.
 * These checks share a status message string passed by ref and a dictionary of incidence lists.
 * Their three results are then combined into one health level, which is returned and also stored
 * through JobsData.
 */
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Data.SupportService;
using Brabefen.ContentAnalysis.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class MaintenanceService
    {
       
        public List<string> CheckDeadServer()
        {
            ServerData deadServer = new ServerData();
            return deadServer.CheckDeadServer();
        }

        /// <summary>
        /// Checks the orphan jobs.
        /// </summary>
        /// <returns></returns>
        public List<JobsInfo> CheckOrphanJobs()
        {   
            JobsData jobsData = new JobsData();
            return jobsData.CheckOrphanJobs();
        }

        /// <summary>
        /// Updates the FileStatus For the Orphan Jobs.
        /// </summary>
        /// <param name="fileId">The file id.</param>
        public void UpdateFileStatusForOrphanJobs(int fileId)
        {
            JobsData jobsData = new JobsData();
            jobsData.UpdateFileStatusForOrphanJobs(fileId);
        }

        /// <summary>
        /// Gets the web services list.
        /// </summary>
        /// <returns></returns>
        public List<ServiceInfo> GetWebServiceList()
        {
            ServiceData webService = new ServiceData();
            return webService.GetWebServiceList();
        }

        /// <summary>
        /// Updates the service list.
        /// </summary>
        /// <param name="serviceList">The service list.</param>
        public void UpdateServiceList(List<ServiceInfo> serviceList)
        {
            // Builds a two-column table of ServiceID and ServiceHealth, with one row per entry,
            // and hands it to ServiceData in a single call. An empty list still sends an empty
            // table, and the table is disposed once that call returns.
            using (DataTable serviceDataTable = new DataTable())
            {
                serviceDataTable.Columns.Add("ServiceID");
                serviceDataTable.Columns.Add("ServiceHealth");

                foreach (ServiceInfo serviceInfo in serviceList)
                {
                    DataRow drNew = serviceDataTable.NewRow();
                    drNew["ServiceID"] = serviceInfo.ServiceID;
                    drNew["ServiceHealth"] = serviceInfo.ServiceHealth;
                    serviceDataTable.Rows.Add(drNew);
                }

                ServiceData webService = new ServiceData();
                webService.UpdateServiceList(serviceDataTable);
            }
        }

        /// <summary>
        /// Checks the specified tenant file.
        /// </summary>
        /// <param name="tenantFileId">The tenant file id.</param>
        /// <returns></returns>
        public bool CheckFile(string tenantFileId)
        {
            ServiceData service = new ServiceData();
            return service.CheckFile(tenantFileId);
        }

        /// <summary>
        /// Calculate Number Of Jobs For Each Status.
        /// </summary>
        public void CalculateJobsStatistics()
        {
            JobsData jobsData = new JobsData();
            jobsData.CalculateJobsStatistics();
        }

        /// <summary>
        /// The globalQueueLength value comes from the caller and is compared against the
        /// GlobalQueueLength setting.
        /// </summary>
        public SystemHealthInfo CheckSystemHealthStatus(int globalQueueLength)
        {
            SystemHealthInfo systemHealthInfo = new SystemHealthInfo();
            var healthStatus = SystemHealthStatus.Stable;
            var systemStatusMessageBuilder = string.Empty;
            IDictionary<string, IList<string>> serviceIncidenceMessage = new Dictionary<string, IList<string>>();

            // GetServerStatus must run first because it assigns the message rather than appending
            // to it, so running it later would erase the text the other two checks add. Each check
            // uses its own keys in this fresh incidence dictionary, so their Add calls do not
            // collide within one call.
            var serverStatus = GetServerStatus(ref systemStatusMessageBuilder, serviceIncidenceMessage);
            var serviceStatus = GetServiceStatus(ref systemStatusMessageBuilder, serviceIncidenceMessage);
            var globalQueueStatus = GetGlobalQueueStatus(ref systemStatusMessageBuilder, globalQueueLength, serviceIncidenceMessage);

            // Danger from servers or services wins, while the queue check on its own can only
            // lower the result to Warning. Example: servers Stable, services Stable and queue
            // Warning give Warning; servers Warning and services Danger give Danger.
            if (serverStatus == SystemHealthStatus.Danger || serviceStatus == SystemHealthStatus.Danger)
                healthStatus = SystemHealthStatus.Danger;
            else if (serverStatus == SystemHealthStatus.Stable && serviceStatus == SystemHealthStatus.Stable && globalQueueStatus == SystemHealthStatus.Stable)
                healthStatus = SystemHealthStatus.Stable;
            else
                healthStatus = SystemHealthStatus.Warning;

            systemHealthInfo.Health = healthStatus.ToString();
            systemHealthInfo.Message = systemStatusMessageBuilder;
            // The dictionary is sent as JSON that maps each heading to its list, e.g. {"Services
            // not running:":["FileUploadService"]}.
            systemHealthInfo.ServiceIncidenceMessage = JsonConvert.SerializeObject(serviceIncidenceMessage);

            // The level and message are persisted as well as returned, but the incidence
            // dictionary is not passed to this store.
            new JobsData().UpsertSystemHealthStatus(healthStatus.ToString(), systemStatusMessageBuilder);

            return systemHealthInfo;
        }

        public SystemHealthInfo GetSystemHealthStatus()
        {
            JobsData jobsData = new JobsData();
            return jobsData.GetSystemHealthStatus();
        }

        /// <summary>
        /// Updates the settings.
        /// </summary>
        /// <param name="settingsList">The settings list.</param>
        public void UpdateSettings(Dictionary<string, string> settingsList)
        {
            JobsData jobsData = new JobsData();
            jobsData.UpdateSettings(settingsList);
        }

        /// <summary>
        /// Saves the License DTO.
        /// </summary>
        /// <param name="encryptLicenseDto">The encrypted license DTO.</param>
        /// <param name="licenseType">The license type.</param>
        public void SaveLicenseDto(string encryptLicenseDto,LicenseType licenseType)
        {
            // The license is written under the LicenseDTO and LicenseType keys, first to the
            // settings store through UpdateSettings and then into the in-memory settings
            // collection.
            var settingsList = new Dictionary<string, string>();
            settingsList.Add("LicenseDTO", encryptLicenseDto);
            settingsList.Add("LicenseType", licenseType.ConvertToString());


            this.UpdateSettings(settingsList);
            SettingHelper.ModifySettingCollection(settingsList);
        }

        /// <summary>
        /// Gets the file count for metric service.
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, int> GetFileCountForMetricService()
        {
            var fileCount = new JobsData();
            return fileCount.GetFileCountForMetricService();
        }
        public List<ServerInfo> GetAllServers()
        {
            return this.GetServerList();
        }

        public List<TenatWiseJobInfo> GetTenantWiseJobsInfo()
        {
            JobsData jobData = new JobsData();
            return jobData.GetTenantWiseJobs();
        }

        public void AssignJobToServer(ServerInfo server)
        {
           ServerData serverData = new ServerData();
            serverData.AssignJobToServer(server);
        }
        
        public List<JobsInfo> GetJobsForLeaseExtend()
        {
            return new JobsData().GetJobsForLeaseExtend();
        }

        public void UpdateLeaseExpiryDate(List<JobsInfo> leaseExtendedJobs)
        {
            JobsData jobsData = new JobsData();
            jobsData.UpdateLeaseExpiryDate(leaseExtendedJobs);
        }

        /// <summary>
        /// Gets the list of servers.
        /// </summary>
        /// <returns>updated list of servers</returns>
        private List<ServerInfo> GetServerList()
        {
            var systemStatus = new SystemStatusService();
            return systemStatus.GetServers();
        }

        /// <summary>
        /// Gets the server status.
        /// </summary>
        /// <param name="statusMessage">The status message.</param>
        /// <returns>system health status</returns>
        private SystemHealthStatus GetServerStatus(ref string statusMessage, IDictionary<string, IList<string>> serviceIncidenceMessage)
        {
            // With no servers the result is Danger, and statusMessage and the incidence dictionary
            // are left untouched.
            List<ServerInfo> servers = this.GetServerList();

            if (!servers.Any())
            {
                return SystemHealthStatus.Danger;
            }

            // This assignment replaces whatever statusMessage held before.
            statusMessage = GetServerStatusMessage(servers, serviceIncidenceMessage);

            int totalServers = servers.Count;
            // NeedUpdate servers count as active and Stopped servers as inactive, while Dead,
            // InActive or any other value fall in neither count. The result is Danger when none is
            // active, even if all are Stopped. It is Stable when every server falls in one of the
            // two counts, and Warning otherwise. Example: Active, Stopped and Dead give 1 + 1 ≠ 3,
            // so the result is Warning.
            int activeServers = servers.Count(x => x.Active == (int)ServerStatus.Active || x.Active == (int)ServerStatus.NeedUpdate);
            int inActiveServers = servers.Count(x => x.Active == (int)ServerStatus.Stopped);

            if (activeServers == 0)
            {
                return SystemHealthStatus.Danger;
            }
            else if ((inActiveServers + activeServers) == totalServers)
            {
                return SystemHealthStatus.Stable;
            }
            else
            {
                return SystemHealthStatus.Warning;
            }
        }

        /// <summary>
        /// Gets the server status message.
        /// </summary>
        /// <param name="servers">The servers.</param>
        /// <returns></returns>
        private string GetServerStatusMessage(IEnumerable<ServerInfo> servers, IDictionary<string, IList<string>> serviceIncidenceMessage)
        {
            StringBuilder statusMessage = new StringBuilder();
            // Only Dead, InActive and NeedUpdate servers are reported; Stopped servers produce no
            // text.
            IEnumerable<ServerInfo> inActiveServers = servers.Where(x => x.Active == (int)ServerStatus.Dead || x.Active == (int)ServerStatus.InActive || x.Active == (int)ServerStatus.NeedUpdate);
            // Each entry reads "Processing Server {IPAddress}/{HostName} is …;" and entries are
            // concatenated, separated only by the semicolon.
            string message = "Processing Server {0}/{1}";
            List<string> deadServerList = new List<string>();
            List<string> inActiveServerList = new List<string>();
            List<string> needUpdateServerList = new List<string>();
            foreach (var server in inActiveServers)
            {
                if (server.Active == (int)ServerStatus.Dead)
                {
                    statusMessage.Append(string.Format(message, server.IPAddress, server.HostName) + " is Dead;");
                    deadServerList.Add(server.IPAddress);
                }
                else if (server.Active == (int)ServerStatus.InActive)
                {
                    statusMessage.Append(string.Format(message, server.IPAddress, server.HostName) + " is InActive;");
                    inActiveServerList.Add(server.IPAddress);
                }
                else if (server.Active == (int)ServerStatus.NeedUpdate)
                {
                    statusMessage.Append(string.Format(message, server.IPAddress, server.HostName) + " is Model Update Pending;");
                    needUpdateServerList.Add(server.IPAddress);
                }
            }
            // A heading key is added only when its list is non-empty, so servers needing no report
            // leave the dictionary unchanged.
            if (deadServerList.Any())
            {
                serviceIncidenceMessage.Add("Dead Servers:", deadServerList);
            }
            if (inActiveServerList.Any())
            {
                serviceIncidenceMessage.Add("Inactive Servers:", inActiveServerList);
            }
            if (needUpdateServerList.Any())
            {
                serviceIncidenceMessage.Add("Need to Restart:", needUpdateServerList);
            }

            return statusMessage.ConvertToString();
        }

        /// <summary>
        /// Gets the service status.
        /// </summary>
        /// <param name="statusMessage">The status message.</param>
        /// <returns></returns>
        private SystemHealthStatus GetServiceStatus(ref string statusMessage, IDictionary<string, IList<string>> serviceIncidenceMessage)
        {
            List<ServiceInfo> services = this.GetWebServiceList();

            if (!services.Any())
            {
                return SystemHealthStatus.Danger;
            }

            // The age threshold, in minutes, is read from the DeadSeverDuration setting.
            int deadDurationServer = SettingHelper.GetSettingValue("DeadSeverDuration").ConvertToInt32();

            // A service counts as not running when its health equals Open, when it has no health
            // date, or when that date is at least the threshold old. Example: with a threshold of
            // 10, a non-Open service last reported 12 minutes ago gives 12 ≥ 10, so it is listed.
            // The query is lazy, so each Any and the foreach below evaluate it again against the
            // clock at that moment.
            var inActiveServices = services.Where(x =>
                {
                    if (x.ServiceHealth != (int)ServiceHealthType.Open)
                    {
                        if (x.ServiceHealthDate.HasValue)
                        {
                            var minutes = DateTime.UtcNow.Subtract(x.ServiceHealthDate.Value).TotalMinutes;
                            return minutes >= deadDurationServer;
                        }
                        return true;
                    }
                    return true;
                });

            if (inActiveServices.Any())
            {
                string key = "Services not running:";
                // The key is added once before the loop, and each listed service then appends its
                // name to that list.
                serviceIncidenceMessage.Add(key, new List<string>());
                foreach (var service in inActiveServices)
                {
                    statusMessage = statusMessage + string.Format("Unable to communicate with {0};", service.ServiceName);
                    serviceIncidenceMessage[key].Add(service.ServiceName);
                }
                // Matching is by exact ServiceName: if any listed service has one of these two
                // names the result is Danger, otherwise it is Warning.
                var endToEndServiceTypes = new List<string>() { "FileUploadService", "HierarchicalStorageService" };
                if (inActiveServices.Any(x => endToEndServiceTypes.Contains(x.ServiceName)))
                {
                    return SystemHealthStatus.Danger;
                }
                else
                {
                    return SystemHealthStatus.Warning;
                }
            }
            else
            {
                return SystemHealthStatus.Stable;
            }
        }

        /// <summary>
        /// Get Global Queue Status
        /// </summary>
        /// <param name="statusMessage"></param>
        /// <param name="globalQueueLength"></param>
        /// <param name="serviceIncidenceMessage"></param>
        /// <returns></returns>
        private SystemHealthStatus GetGlobalQueueStatus(ref string statusMessage, int globalQueueLength, IDictionary<string, IList<string>> serviceIncidenceMessage)
        {
            // A length equal to the threshold is still Stable. Example: threshold 500 and length
            // 501 give Warning.
            var globalQueueThreashold = SettingHelper.GetSettingValue("GlobalQueueLength").ConvertToInt32();
            if (globalQueueLength <= globalQueueThreashold)
            {
                return SystemHealthStatus.Stable;
            }
            else
            {
                // This text is appended without the trailing semicolon that the server and service
                // entries carry.
                statusMessage = statusMessage + "Processing Queue Size is high";
                serviceIncidenceMessage.Add("Global Queue Length:", new List<string>() { "High" });
                return SystemHealthStatus.Warning;
            }
        }
    }
}
