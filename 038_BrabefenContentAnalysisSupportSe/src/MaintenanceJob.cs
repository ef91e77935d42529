namespace Brabefen.ContentAnalysis.SupportService.Jobs
{
    using Brabefen.ContentAnalysis.BusinessLogic;
    using Brabefen.ContentAnalysis.Common.Entities;
    using Brabefen.ContentAnalysis.Common.Enumerations;
    using Brabefen.ContentAnalysis.CloudHelper;
    using Brabefen.ContentAnalysis.Utility;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Http.Formatting;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;

    public class MaintenanceJob : JobBase
    {
        #region Declarations
        private const string TrainingJob = "Training";
        private readonly MaintenanceService _maintenanceService;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public MaintenanceJob()
        {
            this._maintenanceService = new MaintenanceService();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Executes execute job.
        /// </summary>
        public override void ExecuteJob()
        {
            ServerActivity.UpdateRemarks("MaintenanceJob Started");

            //Validate License - Cloud and On-Prem
            try
            {
                SettingManager.LoadSettingsValue();
                ValidateLicense();
                ServerActivity.UpdateRemarks("Validating license from maintenance job.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"MaintenanceJob: Issue with ValidateLicense");
                Logger.Instance.Error(ex);
            }
            //Check if any server is dead i.e not sending heart beat since 'x' mins or more, mark it inactive
            try
            {
                this.CheckForDeadServer();
                ServerActivity.UpdateRemarks("Checking for dead server from maintenance job.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"MaintenanceJob: Issue with CheckForDeadServer");
                Logger.Instance.Error(ex);
            }

            // Check if any jobs is eligible for retry, rest it to ready, 
            // process them by available servers
            try
            {
                this.CheckForOrphanJobs();
                ServerActivity.UpdateRemarks("Checking for orphan jobs from maintenance job.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"MaintenanceJob: Issue with CheckForOrphanJobs");
                Logger.Instance.Error(ex);
            }

            // Extend job lease duration based on the last updated date and current date
            try
            {
                this.ExtendJobLeaseDuration().GetAwaiter().GetResult();
                ServerActivity.UpdateRemarks("Checking for lease extend from maintenance job.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"MaintenanceJob: Issue with ExtendJobLeaseDuration");
                Logger.Instance.Error(ex);
            }

            //assign jobs to servers- load balancing
            try
            {
                this.AssignJobsToServers();
                ServerActivity.UpdateRemarks("Assigning Jobs to server from maintenance job.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"MaintenanceJob: Issue with AssignJobsToServers");
                Logger.Instance.Error(ex);
            }

            //Check Web-Service status i.e services are running or not.
            try
            {
                this.CheckWebServiceStatus().GetAwaiter().GetResult();
                ServerActivity.UpdateRemarks("Checking web service status from maintenance job.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"MaintenanceJob: Issue with CheckWebServiceStatus");
                Logger.Instance.Error(ex);
            }

            try
            {
                this.CalculateJobsStatistics();
                ServerActivity.UpdateRemarks("Calculating Jobs Statistics from maintenance job.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"MaintenanceJob: Issue with CalculateJobsStatistics");
                Logger.Instance.Error(ex);
            }

            try
            {
                this.CheckSystemHealthStatus();
                ServerActivity.UpdateRemarks("Checking System Health Status from maintenance job.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"MaintenanceJob: Issue with CheckSystemHealthStatus");
                Logger.Instance.Error(ex);
            }

            try
            {
                this.SendMetricReport();
                ServerActivity.UpdateRemarks("Sending Metric Report from maintenance job.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"MaintenanceJob: Issue with SendMetricReport");
                Logger.Instance.Error(ex);
            }

            ServerActivity.UpdateRemarks("MaintenanceJob Completed");
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Checks for dead server.
        /// </summary>
        private void CheckForDeadServer()
        {
            List<String> deadServers = _maintenanceService.CheckDeadServer();

            if (deadServers != null && deadServers.Count > 0)
            {
                foreach (string deadServer in deadServers)
                {
                    Logger.Instance.Info(string.Format("The server with IP address '{0}' was not responding.", deadServer));
                }
            }
        }

        /// <summary>
        /// Checks for orphan jobs.
        /// </summary>
        private void CheckForOrphanJobs()
        {
            List<JobsInfo> orphanJobList = _maintenanceService.CheckOrphanJobs();

            if (orphanJobList != null)
            {
                foreach (JobsInfo orphanJob in orphanJobList)
                {
                    if (orphanJob.Code == JobCode.FileAnalysis)
                    {
                        int fileId = CustomFieldsHelper.GetCustomFieldsValue(orphanJob.CustomFields)[CustomFields.FileID.ToString()].ConvertToInt32();

                        _maintenanceService.UpdateFileStatusForOrphanJobs(fileId);
                    }

                    Logger.Instance.Info(string.Format("Orphan Job: JobID: {0}, JobCode: {1}({2}), is reset to 0", orphanJob.JobID, orphanJob.Code, (int)orphanJob.Code));
                }
            }
        }

        /// <summary>
        /// Gets the web service list.
        /// </summary>
        /// <returns></returns>
        private List<ServiceInfo> GetWebServiceList()
        {
            return this._maintenanceService.GetWebServiceList();
        }

        /// <summary>
        /// Updates the service list.
        /// </summary>
        /// <param name="serviceList">The service list.</param>
        private void UpdateServiceList(List<ServiceInfo> serviceList)
        {
            this._maintenanceService.UpdateServiceList(serviceList);
        }

        /// <summary>
        /// Checks the web service status.
        /// </summary>
        /// <returns></returns>
        private async Task CheckWebServiceStatus()
        {
            CloudCoreHelper cloudHelper = new CloudCoreHelper();
            string accessToken = cloudHelper.GetAccessToken();
            List<ServiceInfo> serviceList = GetWebServiceList();

            foreach (var serviceObj in serviceList)
            {
                string webAPIUrl = serviceObj.ServiceEndPoint;
                string requestType = serviceObj.RequestType;

                HttpResponseMessage response = null;

                using (WebRequestHandler msgHandler = new WebRequestHandler())
                {
                    msgHandler.UseDefaultCredentials = true;

                    using (var httpClient = new HttpClient(msgHandler))
                    {
                        try
                        {
                            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                            if (string.Equals(requestType, "get", StringComparison.OrdinalIgnoreCase))
                            {
                                string templatePath = string.Empty;

                                if (string.Equals(serviceObj.ServiceName, "ContentAnalysisResultsService", StringComparison.OrdinalIgnoreCase))
                                {
                                    templatePath = "/SystemTestJob/1";
                                }
                                else if (string.Equals(serviceObj.ServiceName, "RedactionService", StringComparison.OrdinalIgnoreCase) || string.Equals(serviceObj.ServiceName, "HierarchicalStorageService", StringComparison.OrdinalIgnoreCase))
                                {
                                    templatePath = "/api/service-version";
                                }

                                response = await httpClient.GetAsync(webAPIUrl.TrimEnd('/') + templatePath).ConfigureAwait(false);
                            }
                            else
                            {
                                if (string.Equals(serviceObj.ServiceName, "FileSubmissionService", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (SettingHelper.IsOnPremMode())
                                    {
                                        response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                                    }
                                    else
                                    {
                                        Dictionary<string, string> requestData = new Dictionary<string, string>();

                                        requestData.Add("HealthCheck", "true");

                                        using (var content = new StringContent(cloudHelper.GetServiceMessage(requestData)))
                                        {
                                            response = await httpClient.PostAsync(webAPIUrl.TrimEnd('/'), content).ConfigureAwait(false);
                                        }
                                    }
                                }
                                else if (string.Equals(serviceObj.ServiceName, "FileUploadService", StringComparison.OrdinalIgnoreCase))
                                {
                                    response = EndToEndFlowCheck(webAPIUrl, accessToken);
                                }
                            }

                            if (response == null || response.IsSuccessStatusCode == false)
                            {
                                serviceObj.ServiceHealth = (int)ServiceHealthType.ServiceInactive;
                                string errorMessage = $"HealthCheck: Service Name: {serviceObj.ServiceName}, ";
                                errorMessage += response == null ? "Response object is null" : response.ToString();
                                Logger.Instance.Error(new Exception(errorMessage));
                                continue;
                            }
                            serviceObj.ServiceHealth = (int)ServiceHealthType.ServiceActive;
                        }
                        catch (Exception ex)
                        {
                            serviceObj.ServiceHealth = (int)ServiceHealthType.ServiceInactive;
                            Logger.Instance.Error(new Exception("HealthCheck: Issue with CheckWebServiceStatus : Service Name : " + serviceObj.ServiceName, ex));
                        }
                    }
                }
            }

            UpdateServiceList(serviceList);
        }

        /// <summary>
        /// This method is used if end to end flow health check is required. In the current flow while making an end to end
        /// flow check a file is uploaded to cloud and then checked if the file exists in WS-files or not if file exists then 
        /// if flow is completed.
        /// This method is only supported in ccom.
        /// </summary>
        /// <param name="webAPIUrl"></param>
        /// <param name="accessToken"></param>
        /// <returns></returns>
        private HttpResponseMessage EndToEndFlowCheck(string webAPIUrl, string accessToken)
        {
            using (HttpRequestMessage requestMessage = new HttpRequestMessage())
            {
                //using random guid to avoid case when same file is uploaded twice on s3, thereby, not triggering s3 event.
                string fileId = Guid.NewGuid().ToString();
                var response = CloudCoreHelper.EndToEndFlowCheck(webAPIUrl, accessToken, fileId);

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    int defaultFlowHealthCheckWaitTime = 30000;
                    Thread.Sleep(string.IsNullOrWhiteSpace(SettingHelper.GetSettingValue("End-to-End-FlowHealthCheckWaitTime")) ? defaultFlowHealthCheckWaitTime : SettingHelper.GetSettingValue("End-to-End-FlowHealthCheckWaitTime").ConvertToInt32());

                    bool isFileExists = _maintenanceService.CheckFile(fileId);
                    if (isFileExists)
                    {
                        return requestMessage.CreateResponse(System.Net.HttpStatusCode.OK);
                    }
                    Logger.Instance.Error(new Exception("HealthCheck: End to end flow, File not found in WS-Files after waiting time, Error Message :" + ReadContentFromHttpResponse(response)));
                    return requestMessage.CreateResponse(System.Net.HttpStatusCode.InternalServerError);
                }
                Logger.Instance.Error(new Exception("HealthCheck: End to end flow, Error in File Upload Service call, Error Message :" + ReadContentFromHttpResponse(response)));
                return requestMessage.CreateResponse(System.Net.HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Calculates the jobs statistics.
        /// </summary>
        private void CalculateJobsStatistics()
        {
            this._maintenanceService.CalculateJobsStatistics();
        }

        /// <summary>
        /// Checks the system health status.
        /// </summary>
        private void CheckSystemHealthStatus()
        {
            SystemHealthInfo previousSystemHealth = _maintenanceService.GetSystemHealthStatus();
            int globalQueueLength = new FileAnalysisService().GetGlobalQueueLength();
            SystemHealthInfo systemHealth = _maintenanceService.CheckSystemHealthStatus(globalQueueLength);
            bool isSysMsgChanged = this.VerifySystemHealthMessage(previousSystemHealth, systemHealth);
            string serviceCatalogEndpoint = CloudCoreServiceHelper.GetCoreServiceEndpoint("ServiceCatalog");

            var incidenceId = this.RetrieveIncidence("SCMApp", serviceCatalogEndpoint).GetAwaiter().GetResult();

            if (systemHealth.Health == SystemHealthStatus.Operational.ToString())
            {
                //remove existing incidence if system health is operational
                this.RemoveIncidence(serviceCatalogEndpoint, incidenceId).GetAwaiter().GetResult();
            }

            //if system health changed or global queue length exceeded, send notification (email)
            if ((systemHealth.Health != SystemHealthStatus.Operational.ToString() &&
                    ((previousSystemHealth.Health != systemHealth.Health) || isSysMsgChanged)) || IsGlobalQueueExceeded(globalQueueLength))
            {
                this.SendNotificationAsync(systemHealth.Health, systemHealth.Message).ConfigureAwait(false);
                //log or update incidence
                this.UpsertIncidence(incidenceId, "SCMApp", serviceCatalogEndpoint, systemHealth).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Verifies the system health message.
        /// </summary>
        /// <param name="previousSystemHealth">The previous system health.</param>
        /// <param name="updatedSystemHealth">The updated system health.</param>
        /// <returns></returns>
        private bool VerifySystemHealthMessage(SystemHealthInfo previousSystemHealth, SystemHealthInfo updatedSystemHealth)
        {
            List<string> previousSystemList = new List<string>();
            List<string> updatedSystemList = new List<string>();

            //Split previous system health messages into lists using string separator delimeter ';'
            if (!string.IsNullOrEmpty(previousSystemHealth.Message))
            {
                previousSystemList = previousSystemHealth.Message.Split(new char[] { ';' }).ToList();
            }
            else
            {
                previousSystemList.Add(string.Empty);
            }

            //Split updated system health messages into lists using string separator delimeter ';'
            if (!string.IsNullOrEmpty(updatedSystemHealth.Message))
            {
                updatedSystemList = updatedSystemHealth.Message.Split(new char[] { ';' }).ToList();
            }
            else
            {
                updatedSystemList.Add(string.Empty);
            }

            //Initially verify by count that both messages have equal number of messages or not
            if (previousSystemList.Count != updatedSystemList.Count)
            {
                return true;
            }

            // If messages count are equal then compare a single list with all items of other list
            foreach (string systemMessage in previousSystemList)
            {
                if (!updatedSystemList.Contains(systemMessage))
                {
                    return true;
                }
            }

            // Otherwise System health message are same 
            return false;
        }

        /// <summary>
        /// Sends notification asynchronous.
        /// </summary>
        /// <param name="systemHealth">Specifies system health</param>
        /// <param name="systemMessage">Specifies system message</param>
        /// <returns></returns>
        private async Task SendNotificationAsync(string systemHealth, string systemMessage)
        {
            try
            {
                if (SettingHelper.IsCloudMode())
                {
                    string emailAddress = SettingHelper.GetSettingValue("HealthNotification");
                    string templateCode = "systemhealth-email";

                    var tokenReplacements = new Dictionary<string, object>();
                    tokenReplacements.Add("$$SystemStatus$$", systemHealth);
                    tokenReplacements.Add("$$SystemMessage$$", systemMessage);

                    var cloudHelper = new CloudCoreHelper();

                    await cloudHelper.SendMailNotification(emailAddress, templateCode, tokenReplacements).ConfigureAwait(false);

                    Logger.Instance.Info(string.Format("Successfully sent health notification to administrator's email: {0}", emailAddress));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Check if global queue length exceeded then trigger an email
        /// </summary>
        /// <param name="globalQueueLength">Specifies global queue length</param>
        /// <returns></returns>
        private bool IsGlobalQueueExceeded(int globalQueueLength)
        {
            if (SettingHelper.IsOnPremMode())
            {
                return false;
            }

            try
            {
                int analysisThreasholdLength = SettingHelper.GetSettingValue("GlobalQueueLength").ConvertToInt32();
                if (analysisThreasholdLength == 0)
                {
                    analysisThreasholdLength = 25000;
                }
                int lastAlertedAnalysisQueueLength = SettingHelper.GetSettingValue("LastGlobalQueueLength").ConvertToInt32();
                int globalQueueLengthMultiplierFactor = globalQueueLength / analysisThreasholdLength;
                //adjust last global queue length before sending email
                //if globalqueue length is 26700 and settings is 25000 then last global queue multiplier factor =((26700/25000)*25000)=25000
                globalQueueLengthMultiplierFactor = analysisThreasholdLength * globalQueueLengthMultiplierFactor;

                //update lastglobalqueuelength for further validation
                Dictionary<string, string> settingDictionary = new Dictionary<string, string>();
                settingDictionary.Add("LastGlobalQueueLength", globalQueueLength.ConvertToString());
                _maintenanceService.UpdateSettings(settingDictionary);
                //if last alerted analysis queue length is 26700 and current length is 26765 then consider it as 25000
                //re alert only if current length is 50000 which is (lastalerted length:25000 + 25000)
                return globalQueueLengthMultiplierFactor > lastAlertedAnalysisQueueLength;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the content from HTTP response.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns></returns>
        private string ReadContentFromHttpResponse(HttpResponseMessage response)
        {
            try
            {
                return $"Status Code: {response.StatusCode}, Content: {response.Content.ReadAsStringAsync().Result}";
            }
            catch
            {
                return "An error occured while uploading file from web api.";
            }
        }

        /// <summary>
        /// Validates the license.
        /// </summary>
        private void ValidateLicense()
        {
            LicenseService licenseService = new LicenseService();
            bool isValidLicense = true;

            // Validate license based on license revalidation period setting
            DateTime validatedOn = SettingHelper.GetSettingValue("LicenseValidatedOn").ConvertToDateTime();
            double licenseRevalidationPeriod = SettingHelper.GetSettingValue("LicenseRevalidationPeriod").ConvertToDouble() * 60;
            licenseRevalidationPeriod = licenseRevalidationPeriod == 0 ? 24 * 60 : licenseRevalidationPeriod;

            if ((DateTime.UtcNow - validatedOn).TotalMinutes > licenseRevalidationPeriod)
            {
                isValidLicense = licenseService.IsValidLicense();
            }

            if (!isValidLicense)
            {
                this.ReleaseMaintenanceJobFromServer();
                this.StopSupportService();
            }
        }

        /// <summary>
        /// Stops the support service.
        /// </summary>
        private void StopSupportService()
        {
            try
            {
                // Stop the service process using the serviceProcessId
                string analysisServiceName = SettingHelper.GetSettingValue("AnalysisServiceName");
                string escapedServiceName = analysisServiceName?.Replace("\\", "\\\\").Replace("\"", "\\\"");
                string query = $"SELECT * FROM Win32_Service WHERE Name =\"{escapedServiceName}\"";

                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject managementObject in searcher.Get())
                    {
                        int analysisServiceProcessId = managementObject.Properties["ProcessId"].Value.ConvertToInt32();
                        Process.GetProcessById(analysisServiceProcessId).Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Releases the maintenance job from server.
        /// </summary>
        private void ReleaseMaintenanceJobFromServer()
        {
            Logger.Instance.Info(string.Format("Delete Server Activity from Maintenance Job for JobId '{0}'", JobID));
            ServerActivity.DeleteServerActivity();

            State = JobState.Failed;
            Logger.Instance.Info(string.Format("Maintenance job is free from serverId:{0}", ServerActivity.ServerId));
        }

        /// <summary>
        /// This method is responsible for sending metric report
        /// </summary>
        private void SendMetricReport()
        {
            if (SettingHelper.IsCloudMode())
            {
                var fileCount = _maintenanceService.GetFileCountForMetricService();
                var cloudHelper = new CloudCoreHelper();
                cloudHelper.SendMetricReport(fileCount).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// This is responsible for assigning pending-ready jobs to servers
        /// based on total brand wise job-ready and total server count
        /// divide each servers to brands - 1-to1/1-to-many basis
        /// Update TenantJobId in Jobs, ServerId in Servers
        /// servers will process these jobs normally
        /// </summary>
        private void AssignJobsToServers()
        {
            /* Active and free servers here */
            List<ServerInfo> serverList = this._maintenanceService.GetAllServers().Where(x => x.Active == ((ServerStatus.Free).ConvertToInt16())).ToList();
            
            /* Retrieving count of ready jobs per tenant/brand */
            var tenantWiseJobList = _maintenanceService.GetTenantWiseJobsInfo();

            if (!tenantWiseJobList.Any() || !serverList.Any())
            {
                return;
            }

            /* each available job can be execute on how many servers */
            tenantWiseJobList.ForEach(x => x.AvailableJobs = x.Count);

            int sumTenantJobs = tenantWiseJobList.Sum(x => x.Count);
            int jobsPerServer = sumTenantJobs / serverList.Count;
            jobsPerServer = (jobsPerServer < 1) ? 1 : jobsPerServer;

            // Give Priority first to Training-Job
            this.AssignTrainingjobs(tenantWiseJobList, serverList);

            //reserve Last Server for small Tenant
            this.ReserveServer(tenantWiseJobList, serverList);

            this.AssignJobs(tenantWiseJobList, serverList, jobsPerServer);
        }

        /// <summary>
        /// This is responsible for load balance and prioritize training job
        /// </summary>
        /// <param name="tenantWiseJobList"></param>
        /// <param name="serverList"></param>
        private void AssignTrainingjobs(List<TenatWiseJobInfo> tenantWiseJobList, List<ServerInfo> serverList)
        {
            TenatWiseJobInfo trainingTenantInfo = tenantWiseJobList.FirstOrDefault(x => x.TenantId.Equals(TrainingJob, StringComparison.OrdinalIgnoreCase) && x.TenantJobId.Equals(TrainingJob, StringComparison.OrdinalIgnoreCase));

            if (trainingTenantInfo == null || trainingTenantInfo.Count == 0)
            {
                return;
            }

            int serverTrainingCount = 3;
            int trainingJobCount = 0;
            List<ServerInfo> assignedServerInfo = new List<ServerInfo>();

            foreach (ServerInfo server in serverList)
            {
                //Assign Tenant Id and Job Id  for  current Server
                this.AssignToServer(server, trainingTenantInfo);
                assignedServerInfo.Add(server);
                trainingJobCount++;

                if (trainingJobCount.Equals(serverTrainingCount))
                {
                    break;
                }

                if (trainingJobCount >= trainingTenantInfo.Count)
                {
                    break;
                }
            }

            foreach (ServerInfo assignedServer in assignedServerInfo)
            {
                serverList.Remove(assignedServer);
            }

            tenantWiseJobList.Remove(trainingTenantInfo);
        }

        /// <summary>
        /// This method is responsible for assigning ready jobs to servers
        /// in round-robin method rearrange list in descending order of tenant-job count
        /// </summary>
        /// <param name="tenantWiseJobList"></param>
        /// <param name="serverList"></param>
        /// <param name="jobsPerServer"></param>
        private void AssignJobs(List<TenatWiseJobInfo> tenantWiseJobList, List<ServerInfo> serverList, int jobsPerServer)
        {
            if (!tenantWiseJobList.Any())
            {
                return;
            }

            int tenatWiseIndex = 0;

            foreach (ServerInfo server in serverList)
            {
                if (tenatWiseIndex == tenantWiseJobList.Count)
                {
                    tenatWiseIndex = 0;
                }

                TenatWiseJobInfo tenatWiseJobInfo = tenantWiseJobList[tenatWiseIndex];

                if (tenatWiseJobInfo.AvailableJobs == 0)
                {
                    tenatWiseIndex = 0;
                    tenatWiseJobInfo = tenantWiseJobList[tenatWiseIndex];
                }

                if (tenatWiseJobInfo.AvailableJobs > 0)
                {
                    this.AssignToServer(server, tenatWiseJobInfo);
                    int availableJobs = ((tenatWiseJobInfo.AvailableJobs).ConvertToInt32() - jobsPerServer);
                    tenatWiseJobInfo.AvailableJobs = (availableJobs < 0) ? 0 : availableJobs;
                }

                tenatWiseIndex++;
            }
        }

        /// <summary>
        /// This method is responsible for peak a server for smaller tenant.
        /// use A server cutting another eyebrow. When system has 20 server.
        /// but we have only 11 tenant to process.
        /// we need to cut 10 eyebrows (servers) for big tenant 1 remaining eyebrow (servers)for  smallest tenant.
        /// we can not divider a/any server into 2 part.
        /// </summary>
        /// <param name="tenantWiseJobList"></param>
        /// <param name="serverList"></param>
        private void ReserveServer(List<TenatWiseJobInfo> tenantWiseJobList, List<ServerInfo> serverList)
        {  
            if (!tenantWiseJobList.Any() || tenantWiseJobList.Count <= serverList.Count || serverList.Count < 2)
            {
                return;
            }

            ServerInfo lastServer = serverList.Last(); //last server
            TenatWiseJobInfo minTenantWiseJobInfo = tenantWiseJobList.OrderByDescending(x => x.Count).LastOrDefault(); // smallest tenant

            AssignToServer(lastServer, minTenantWiseJobInfo);

            serverList.Remove(lastServer);
            tenantWiseJobList.Remove(minTenantWiseJobInfo);
        }

        /// <summary>
        ///This is responsible for assigning jobs to servers
        /// </summary>
        /// <param name="server"></param>
        /// <param name="jobInfo"></param>
        private void AssignToServer(ServerInfo server, TenatWiseJobInfo jobInfo)
        {
            server.TenantJobId = jobInfo.TenantJobId;
            server.TenantId = jobInfo.TenantId;
            _maintenanceService.AssignJobToServer(server);
            Logger.Instance.Debug(string.Format("Server:{0}({1}) assigned to tenatJobId:{2} of tenant:{3}", server.HostName, server.IPAddress, server.TenantJobId, server.TenantId));
        }

        /// <summary>
        /// Extends job lease duration.
        /// </summary>
        private async Task ExtendJobLeaseDuration()
        {
            if (SettingHelper.IsCloudMode())
            {
                MaintenanceService maintenanceService = new MaintenanceService();
                var jobs = maintenanceService.GetJobsForLeaseExtend();

                if (jobs != null && jobs.Count > 0)
                {
                    Logger.Instance.Debug($"Total job retrieve for lease extend: {jobs.Count}. Time: {DateTime.UtcNow}");
                    var result = await CloudCoreServiceHelper.ExtendJobLeaseDuration(jobs).ConfigureAwait(false);

                    if (result != null && result.Count > 0)
                    {
                        maintenanceService.UpdateLeaseExpiryDate(result);
                    }
                }                
            }
        }

        /// <summary>
        /// Retrieves the incidence.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="endpoint">The endpoint.</param>
        /// <returns></returns>
        private async Task<Guid> RetrieveIncidence(string serviceName, string endpoint)
        {
            Guid incidenceGuid = Guid.Empty;

            if (SettingHelper.IsCloudMode())
            {
                var incidenceId = await CloudCoreServiceHelper.RetrieveIncidenceEntry(serviceName, endpoint).ConfigureAwait(false);

                return await Task.FromResult(incidenceId).ConfigureAwait(true);
            }

            return await Task.FromResult(incidenceGuid).ConfigureAwait(true);
        }

        /// <summary>
        /// Creates the new incidence.
        /// </summary>
        /// <param name="incidenceId">The incidence unique identifier.</param>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="serviceEndpoint">The service endpoint.</param>
        /// <param name="healthStatus">The health status of service.</param>
        /// <returns></returns>
        private async Task<bool> UpsertIncidence(Guid incidenceId, string serviceName, string serviceEndpoint, SystemHealthInfo healthStatus)
        {
            if (SettingHelper.IsCloudMode())
            {
                string incidenceMessage = this.ConstructIncidentMessage(incidenceId, serviceName, healthStatus);

                bool incidenceResponse;

                if (incidenceId.Equals(Guid.Empty))
                {
                    incidenceResponse = await CloudCoreServiceHelper.WriteIncidenceEntry(serviceEndpoint, incidenceMessage).ConfigureAwait(false);
                }
                else
                {
                    incidenceResponse = await CloudCoreServiceHelper.UpdateIncidenceEntry(incidenceId, serviceEndpoint, incidenceMessage).ConfigureAwait(false);
                }

                return incidenceResponse;
            }

            return false;
        }

        /// <summary>
        /// Constructs the incident message.
        /// </summary>
        /// <param name="incidenceId">The incidence unique identifier.</param>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="healthStatus">The health status of service.</param>
        /// <returns></returns>
        private string ConstructIncidentMessage(Guid incidenceId, string serviceName, SystemHealthInfo healthStatus)
        {
            string serviceHealth = string.Equals(healthStatus.Health, "Error", StringComparison.OrdinalIgnoreCase) ? "Not Running" : healthStatus.Health;
            return CloudCoreServiceHelper.ConstructIncidentMessage(serviceName, serviceHealth, healthStatus.ServiceIncidenceMessage, incidenceId);
        }

        /// <summary>
        /// Removes the incidence.
        /// </summary>
        /// <param name="serviceEndpoint">The service endpoint.</param>
        /// <param name="incidenceId">The incidence unique identifier.</param>
        private async Task<bool> RemoveIncidence(string serviceEndpoint, Guid incidenceId)
        {
            return SettingHelper.IsCloudMode() && incidenceId != Guid.Empty && await CloudCoreServiceHelper.DeleteIncidenceEntry(incidenceId, serviceEndpoint, null).ConfigureAwait(false);
        }
        #endregion

    }
}
