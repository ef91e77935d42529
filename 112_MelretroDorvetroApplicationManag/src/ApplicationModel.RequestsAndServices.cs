/*
 * Lets a desktop management client work with a remote management service. It covers stored
 * requests, operations, live web applications, webs and document libraries, backup services, farm
 * configuration, partial restore, tracking records, search and licensing. Almost every method gets
 * a service proxy from GetManagementService, either for the default endpoint or for the endpoint
 * of a given farm connection, and passes the call through. Errors are reported in one of three
 * ways: an Exception is returned (null on success), a friendly exception is thrown, or the error
 * is logged and a default value is returned. Long-running service work follows a fixed order: an
 * Init call returns a request GUID, and the result is then polled every 500 ms until it is no
 * longer null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Encryption;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.SearchConditions;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    public sealed partial class ApplicationModel : ThreadSafeModel, IDisposable
    {
        #region Request Methods

        /// <summary>
        /// Returns the request stored under the GUID, or null if the service call fails. In that
        /// case the failure comes back through appException, which is null on success, so callers
        /// must check it rather than rely on a null result.
        /// </summary>
        public RequestConfigBase GetRequest(Guid requestGuid, out Exception appException)
        {
            Logger.Instance.Debug($"GetRequest({requestGuid})");

            RequestConfigBase requestConfig = null;
            appException = null;

            try
            {
                requestConfig = GetManagementService().GetRequest(requestGuid);

                Logger.Instance.Debug($"Retrieved request: {requestGuid}");
            }
            catch (Exception exc)
            {
                appException = exc;
            }

            return requestConfig;
        }

        /// <summary>
        /// Returns null on success; otherwise returns the raw service exception instead of throwing
        /// it.
        /// </summary>
        public Exception DeleteRequest(Guid requestGuid)
        {
            Logger.Instance.Debug($"DeleteRequest({requestGuid})");

            Exception appException = null;
            try
            {
                GetManagementService().DeleteRequest(requestGuid);

                Logger.Instance.Debug($"Deleted request: {requestGuid}");
            }
            catch (Exception exc)
            {
                appException = exc;
            }
            return appException;
        }

       /// <summary>
       /// A null or empty list returns true without contacting the service, so "nothing to delete"
       /// counts as success. A service exception is logged and turned into false.
       /// </summary>
       public bool DeleteSetOfRequests(IList<Guid> requestGuids)
        {
            var result = true;
            if (requestGuids != null && requestGuids.Count > 0)
            {
                Logger.Instance.Debug(string.Format("Deleting a set of requests."));
                try
                {
                    result = GetManagementService().DeleteSetOfRequests(requestGuids);
                }
                catch (Exception exc)
                {
                    Logger.Instance.Warn("A problem occurred trying to delete the old granular backup sets.", exc);
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true either when there is nothing to delete or when the batch delete reports
        /// success. It returns false when the batch reports failure or anything throws.
        /// </summary>
        public bool DeleteOldScheduleGranularBackupRequests()
        {
            bool state = false;
            try
            {
                var scheduledGranularBackups = GetScheduledGranularBackups();
                var requestIds = new List<Guid>();
                if (scheduledGranularBackups != null && scheduledGranularBackups.Count > 0)
                {
                    Logger.Instance.Debug("Deleting the old scheduled granular backups.");
                    // Null entries are skipped, so their GUIDs are never sent to the batch delete.
                    foreach (RequestConfigBase requestconfig in scheduledGranularBackups)
                    {
                        if (requestconfig != null)
                        {
                            requestIds.Add(requestconfig.RequestGuid);
                        }
                    }

                    if (DeleteSetOfRequests(requestIds))
                    {
                        Logger.Instance.Verbose("All the old scheduled granular backups were deleted.");
                        state = true;
                    }
                    else
                    {
                        Logger.Instance.Warn("A problem occurred trying to delete the old granular backup sets.");
                    }

                }
                else
                {
                    state = true;
                    Logger.Instance.Verbose("There are no granular scheduled backups to delete.");
                }


            }
            catch (Exception exc)
            {
                Logger.Instance.Warn("A problem occurred trying to delete the old granular backup sets.", exc);
                state = false;
            }

            return state;
        }

        /// <summary>
        /// Results are cached in requestExecutions by GUID, so each execution is fetched from the
        /// service at most once while its result is non-null. A null result is not cached, so the
        /// next call asks the service again. Exceptions are logged and null is returned.
        /// </summary>
        public RequestConfigBase GetRequestExecution(Guid requestExecutionGuid)
        {
            RequestConfigBase result = null;

            try
            {
                if (requestExecutions.ContainsKey(requestExecutionGuid))
                {
                    result = requestExecutions[requestExecutionGuid];
                }
                else
                {
                    result = GetManagementService().GetRequestExecution(requestExecutionGuid);
                    // The key is checked again before Add because Add throws on a duplicate key.
                    if (result != null && !requestExecutions.ContainsKey(requestExecutionGuid))
                    {
                        requestExecutions.Add(requestExecutionGuid, result);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc);
            }

            return result;
        }

        #endregion

        #region Operation Methods

        /// <summary>
        /// Returns null on success, or a friendly version of the service exception. The farm id is
        /// passed along so the service can find the operation within that farm.
        /// </summary>
        public Exception CancelOperation(Guid operationGuid, Guid farmId)
        {
            Logger.Instance.Debug("CancelOperation()");

            Exception result = null;
            try
            {
                GetManagementService().CancelOperation(operationGuid, farmId);

                Logger.Instance.Debug($"   Canceled operation: {operationGuid}");
            }
            catch (Exception exc)
            {
                result = GetFriendlyException(exc);
            }
            return result;
        }

        /// <summary>
        /// The farm connection supplies only the user name sent with the delete. By default the
        /// operation's files are removed from disk as well.
        /// </summary>
        public Exception DeleteOperation(Guid operationGuid, FarmConnection farmConnection, bool removeFilesFromDisk = true)
        {
            Logger.Instance.Debug("DeleteOperation()");

            Exception result = null;
            try
            {
                GetManagementService().DeleteOperation(operationGuid, farmConnection.GetUserName(), removeFilesFromDisk);

                Logger.Instance.Debug($"   Deleted operation: {operationGuid}");
            }
            catch (Exception exc)
            {
                result = GetFriendlyException(exc);
            }
            return result;
        }

        /// <summary>
        /// Unlike the delete methods, failures here are thrown as friendly exceptions rather than
        /// returned. The dictionary created up front is replaced by whatever the service returns.
        /// </summary>
        public Dictionary<Guid, OperationToDelete> GetOperationChildren(Guid operationId)
        {
            Dictionary<Guid, OperationToDelete> results = new Dictionary<Guid, OperationToDelete>();

            Logger.Instance.Debug($"GetOperationChildren()");

            try
            {
                results = GetManagementService().GetOperationChildren(operationId);
            }
            catch (Exception exc)
            {
                throw GetFriendlyException(exc);
            }

            Logger.Instance.Debug($"   {results.Count} children operation(s) were found for {operationId}.");
            return results;
        }

        /// <summary>
        /// Always asks the service to remove the operations' files from disk as well (the third
        /// argument is true). Returns null on success.
        /// </summary>
        public Exception DeleteOperations(List<OperationToDelete> operations, string userName)
        {
            Logger.Instance.Debug($"DeleteOperations()");

            Exception result = null;
            try
            {
                GetManagementService().DeleteOperations(operations, userName, true);
            }
            catch (Exception exc)
            {
                result = GetFriendlyException(exc);
            }
            return result;
        }
        #endregion

        #region Target Web App Methods

        /// <summary>
        /// Queries the management service endpoint of the given farm connection rather than the
        /// default one, using that connection's user name. Errors are thrown as friendly
        /// exceptions.
        /// </summary>
        public PBSerializedObjectList<LivePBWebApplication> GetTargetWebApps(FarmConnection farmConnection, Guid farmId)
        {
            Logger.Instance.Debug($"GetTargetWebApps({farmConnection})");

            PBSerializedObjectList<LivePBWebApplication> targetWebApplications = null;

            try
            {
                targetWebApplications = GetManagementService(farmConnection.ManagementServiceEndpoint)
                    .GetLiveWebApplications(farmConnection.GetUserName(), farmId);
            }
            catch (Exception exc)
            {
                throw GetFriendlyException(exc);
            }

            return targetWebApplications;
        }

        /// <summary>
        /// Shorthand that uses the currently active farm connection.
        /// </summary>
        public LivePBWebApplication GetTargetWebApp(Guid webServiceId, Guid webApplicationId, Guid farmId)
        {
            return GetTargetWebApp(activeFarmConnection, webServiceId, webApplicationId, farmId);
        }

        /// <summary>
        /// Errors are thrown as friendly exceptions, whereas GetWeb and GetDocumentLibraries only
        /// log errors and return null.
        /// </summary>
        public LivePBWebApplication GetTargetWebApp(FarmConnection farmConnection, Guid webServiceId, Guid webApplicationId, Guid farmId)
        {
            Logger.Instance.Debug($"GetTargetWebApp({farmConnection}, web app id = {webApplicationId}");

            LivePBWebApplication targetWebApplication = null;

            try
            {
                targetWebApplication = GetManagementService(farmConnection.ManagementServiceEndpoint)
                    .GetLiveWebApplication(webServiceId, webApplicationId, farmConnection.GetUserName(), farmId);
            }
            catch (Exception exc)
            {
                throw GetFriendlyException(exc);
            }

            return targetWebApplication;
        }
        #endregion

        #region Target Web Methods

        /// <summary>
        /// Shorthand that uses the currently active farm connection.
        /// </summary>
        public LivePBWeb GetWeb(Guid siteId, Guid webId, Guid farmId)
        {
            return GetWeb(activeFarmConnection, siteId, webId, farmId);
        }

        /// <summary>
        /// Returns null when the service call fails; the error is only logged.
        /// </summary>
        public LivePBWeb GetWeb(FarmConnection farmConnection, Guid siteId, Guid webId, Guid farmId)
        {
            LivePBWeb targetWeb = null;
            try
            {
                targetWeb = GetManagementService(farmConnection.ManagementServiceEndpoint)
                    .GetLiveWeb(siteId, webId, farmConnection.GetUserName(), farmId);
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc);
            }

            return targetWeb;
        }

        /// <summary>
        /// Shorthand that uses the currently active farm connection.
        /// </summary>
        public PBSerializedObjectList<LivePBList> GetDocumentLibraries(Guid siteId, Guid webId, Guid farmId)
        {
            return GetDocumentLibraries(activeFarmConnection, siteId, webId, farmId);
        }
        /// <summary>
        /// Returns null when the service call fails; the error is only logged.
        /// </summary>
        public PBSerializedObjectList<LivePBList> GetDocumentLibraries(FarmConnection farmConnection, Guid siteId, Guid webId, Guid farmId)
        {
            try
            {
                return GetManagementService(farmConnection.ManagementServiceEndpoint).GetLiveDocumentLibraries(siteId, webId, farmConnection.GetUserName(), farmId);
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc);
            }
            return null;
        }
        #endregion

        #region Backup Service Methods

        /// <summary>
        /// The password is encrypted before it leaves the client unless it is null or empty, in
        /// which case it is sent unchanged. The service then starts installing on every listed
        /// server and returns a request GUID, which is polled until a result appears.
        /// </summary>
        public ServiceInstallationResult InstallBackupServices(Guid farmId, IList<string> serversList, string userName, string password)
        {
            var passwordEncrypted = string.IsNullOrEmpty(password) ? password : EncryptionHelper.QuickEncrypt(password);
            var requestGuid = GetManagementService().InitBackupServicesInstallation(farmId, serversList, userName, passwordEncrypted);

            // This first poll sits outside the try block, so an exception from it reaches the
            // caller without the error log below.
            var result = GetManagementService().GetBackupServicesInstallationResult(requestGuid);
            try
            {
                // There is no attempt limit: the loop waits in 500 ms steps for as long as the
                // service keeps returning null, and only an exception ends it early.
                while (result == null)
                {
                    Logger.Instance.Verbose("Waiting for installation!");
                    Thread.Sleep(TimeSpan.FromMilliseconds(500));
                    result = GetManagementService().GetBackupServicesInstallationResult(requestGuid);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("An error ocurred Installing the backup services.", e);
                throw e;
            }

            return result;
        }

        /// <summary>
        /// Returns null on success, or a friendly exception. An installer token is built only when
        /// both installer name and password are non-empty; otherwise null is passed so the service
        /// handles it without one.
        /// </summary>
        public Exception InstallBackupService(Guid farmId, string hostname, string serviceUserName, string servicePassword, string installerUserName, string installerPassword)
        {
            Logger.Instance.Debug($"InstallBackupService(hostname={hostname},serviceUserName={serviceUserName},installerUserName={installerUserName})");

            Exception result = null;
            try
            {
                var token = new AuthToken(serviceUserName, servicePassword);
                AuthToken installerToken = null;
                if (!string.IsNullOrEmpty(installerUserName) && !string.IsNullOrEmpty(installerPassword))
                    installerToken = new AuthToken(installerUserName, installerPassword);
                GetManagementService()
                    .InstallBackupService(farmId, hostname, token, installerToken)
                    ;
                // wait until the service comes online.
                int attempt = 0;
                int attemptLimit = 20;
                // Waits at most 20 attempts of 3 seconds, about 60 seconds in all, for any backup
                // service to register with the farm. When the limit is reached the loop just stops
                // and the method still returns null. IsBackupServiceRegistered logs errors and
                // reports false, so an unreachable service uses up attempts instead of raising an
                // exception.
                while (!IsBackupServiceRegistered(farmId) && attempt < attemptLimit)
                {
                    Logger.Instance.Debug("Content backup service is not running. Trying again in 3 seconds...");
                    // DoEvents lets the UI thread process pending messages between sleeps, because
                    // this wait runs on that thread.
                    System.Windows.Forms.Application.DoEvents(); // keeps GUI refresh going
                    Thread.Sleep(3000);
                    attempt++;
                }
            }
            catch (Exception exc)
            {
                result = GetFriendlyException(exc);
                Logger.Instance.Debug(result);
            }
            return result;
        }

        /// <summary>
        /// Checks against the active farm connection's endpoint.
        /// </summary>
        public bool IsBackupServiceRegistered(Guid farmId)
        {
            return IsBackupServiceRegistered(activeFarmConnection.ManagementServiceEndpoint, farmId);
        }

        /// <summary>
        /// Returns false both when the host is registered with at most one farm and when the
        /// service call fails, which is logged only at debug level.
        /// </summary>
        public bool IsBackupServiceRegisteredWithMultipleFarms(string hostname)
        {
            Logger.Instance.Debug($"IsBackupServiceRegisteredWithMultipleFarms({hostname})");

            try
            {
                return GetManagementService().IsBackupServiceRegisteredWithMultipleFarms(hostname);
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(e);
            }

            return false;
        }

        /// <summary>
        /// Returns true if any backup service is registered for the farm on that endpoint. Any
        /// exception is logged at debug level and yields false.
        /// </summary>
        public bool IsBackupServiceRegistered(Uri managementServiceEndpoint, Guid farmId)
        {
            Logger.Instance.Debug($"IsBackupServiceRegistered({farmId}, {managementServiceEndpoint})");

            bool result = false;
            try
            {
                result = GetManagementService(managementServiceEndpoint).IsAnyBackupServiceRegisteredPerFarm(farmId);
            }
            catch (Exception exc)
            {
                Logger.Instance.Debug(exc);
            }

            Logger.Instance.Debug($"   Backup services registered on {farmId}: {result}");
            return result;
        }

        /// <summary>
        /// Exceptions are not caught here and reach the caller.
        /// </summary>
        public void UpdateBackupServicesStatus(FarmConnection farmConnection)
        {
            GetManagementService(farmConnection.ManagementServiceEndpoint).UpdateBackupServicesStatus();
        }

        /// <summary>
        /// Builds one status request per farm connection. The upgrade check is asked for only for
        /// farms not yet checked for upgrade. The method then starts the job on the given endpoint
        /// and polls the same proxy every 500 ms until a result arrives. Errors during polling are
        /// rethrown as PBException with the original message appended.
        /// </summary>
        public Dictionary<Guid, FarmServersUpgradeStatus> GetServicesStatusResult(Uri managementServiceEndPoint,
            List<FarmConnectionInfo> connectionList)
        {

            var requestsLists = new List<CheckServicesStatusRequest>();
            connectionList.ForEach(c =>
            {
                // CreateToken may return null when the farm has no administrator account, so such
                // a farm's request carries no credentials.
                requestsLists.Add(new CheckServicesStatusRequest(c.FarmId, !c.CheckedForUpgrade, CreateToken(c)));
            });

            IManagementServiceConsole service = GetManagementService(managementServiceEndPoint);
            Guid requestGuid = service.InitGetServicesStatus(requestsLists);


            // This first poll sits outside the try block, so an exception from it is not wrapped
            // in PBException.
            var result = service.GetServicesStatusResult(requestGuid);
            try
            {
                while (result == null)
                {
                    Logger.Instance.Verbose("Waiting for Services Status!");
                    Thread.Sleep(TimeSpan.FromMilliseconds(500));
                    result = service.GetServicesStatusResult(requestGuid);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("An error ocurred retrieving the services status.", e);
                throw new PBException("An error ocurred retrieving the services status: " + e.Message, e);
            }

            return result;
        }

        /// <summary>
        /// Returns null, with a warning, when the farm's stored administrator account is null or
        /// empty; the stored password is not checked. Otherwise the token pairs the stored
        /// administrator account and password.
        /// </summary>
        private AuthToken CreateToken(FarmConnectionInfo connectionInfo)
        {
            if (string.IsNullOrEmpty(connectionInfo.Metadata.AdminisratorAccount))
            {
                string message = $"The administrator account is empty for the farm {connectionInfo.FarmId}";
                Logger.Instance.Warn(message);
                return null;
            }

            return new AuthToken(connectionInfo.Metadata.AdminisratorAccount,
                connectionInfo.Metadata.AdministratorPassword);
        }

        /// <summary>
        /// Returns null on success. A token is passed only when both username and password are
        /// non-empty; otherwise null is sent.
        /// </summary>
        public Exception StartBackupService(string hostname, string username, string password)
        {
            Logger.Instance.Debug($"StartBackupService(hostname={hostname},username={username})");

            Exception result = null;
            try
            {
                AuthToken passedToken = null;
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    passedToken = new AuthToken(username, password);
                }

                GetManagementService().StartBackupService(hostname, passedToken);
            }
            catch (Exception exc)
            {
                result = GetFriendlyException(exc);
            }
            return result;
        }

        /// <summary>
        /// Same credential rule as StartBackupService: a token is passed only when both values are
        /// non-empty, and null is returned on success.
        /// </summary>
        public Exception StopBackupService(string hostname, string username, string password)
        {
            Logger.Instance.Debug($"StopBackupService(hostname={hostname},username={username})");

            Exception result = null;
            try
            {
                AuthToken passedToken = null;
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    passedToken = new AuthToken(username, password);
                }

                GetManagementService().StopBackupService(hostname, passedToken);
            }
            catch (Exception exc)
            {
                result = GetFriendlyException(exc);
            }
            return result;
        }

        /// <summary>
        /// For an empty farm id both values stay null. Otherwise each known farm connection is
        /// asked in turn, and the search stops at the first that yields a non-empty user name. If
        /// none does, the values are whatever the last connection set.
        /// </summary>
        public void GetFarmCredentials(Guid farmId, out string userName, out string password)
        {
            userName = null;
            password = null;

            if (farmId == Guid.Empty)
            {
                return;
            }

            foreach (var item in farmConnections.Value)
            {
                item.Value.GetFarmCredentials(farmId, out userName, out password);

                if (!string.IsNullOrEmpty(userName))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Shorthand that uses the active farm connection's management service endpoint.
        /// </summary>
        public string GetBackupServiceStatus(string hostname, string username, string password)
        {
            return GetBackupServiceStatus(activeFarmConnection.ManagementServiceEndpoint, hostname, username, password);
        }

        /// <summary>
        /// Turns the remote ServiceControllerStatus into a display string. For example, Running
        /// becomes "Online" and StopPending becomes "Stop Pending". Any status not listed, as well
        /// as any exception (logged as an error), gives "Unknown".
        /// </summary>
        public string GetBackupServiceStatus(Uri managementServiceEndpoint, string hostname, string username, string password)
        {
            Logger.Instance.Debug($"GetBackupServiceStatus(MgmtService={managementServiceEndpoint}, hostname={hostname}, username={username}");

            string status = "Unknown";
            try
            {
                AuthToken passedToken = null;
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    passedToken = new AuthToken(username, password);
                }

                switch (GetManagementService(managementServiceEndpoint).GetBackupServiceStatus(hostname, passedToken))
                {
                    case ServiceControllerStatus.Running:
                        status = "Online";
                        break;
                    case ServiceControllerStatus.ContinuePending:
                        status = "Continue Pending";
                        break;
                    case ServiceControllerStatus.Paused:
                        status = "Paused";
                        break;
                    case ServiceControllerStatus.PausePending:
                        status = "Pause Pending";
                        break;
                    case ServiceControllerStatus.StartPending:
                        status = "Start Pending";
                        break;
                    case ServiceControllerStatus.Stopped:
                        status = "Stopped";
                        break;
                    case ServiceControllerStatus.StopPending:
                        status = "Stop Pending";
                        break;
                    default:
                        status = "Unknown";
                        break;
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc);
            }

            return status;
        }

        /// <summary>
        /// Cuts a display suffix in parentheses off a host name. For example, "HOST1 (Offline)" is
        /// split at '(' into "HOST1 " and trimmed to "HOST1". A name without '(' is returned
        /// unchanged. A null name throws inside the try block, which is logged as a warning, and
        /// null is returned.
        /// </summary>
        private string CleanHostName(string hostname)
        {
            try
            {
                if (hostname.Contains("("))
                {
                    hostname = hostname.Split('(')[0].TrimEnd();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn($"Error in the CleanHostName {e}");
            }

            return hostname;
        }

        /// <summary>
        /// The host name is cleaned first so that a label shown in the UI with a parenthesized
        /// suffix still matches the server. Returns false when the service call fails.
        /// </summary>
        public bool IsBackupServiceUpgradable(string hostname, string username, string password)
        {
            hostname = CleanHostName(hostname);

            Logger.Instance.Debug($"IsBackupServiceUpgradable(hostname={hostname}, username={username})");
            bool status = false;
            try
            {
                AuthToken passedToken = null;
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    passedToken = new AuthToken(username, password);
                }

                status = GetManagementService().IsBackupServiceUpgradable(hostname, passedToken);
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc);
            }

            return status;
        }
        #endregion

        #region Initial/Farm Configuration Methods

        /// <summary>
        /// Starts a request that reads farm information from the configuration database on the
        /// given host, then polls every 500 ms until it returns data. A token is sent only when
        /// both username and password are non-empty.
        /// </summary>
        public SPConfigurationDatabaseInfo GetFarmInformationFromConfigDatabase(string hostname, string username, string password)
        {
            Logger.Instance.Debug($"GetFarmInformationFromConfigDatabase(hostname={hostname},username={username})");

            AuthToken passedToken = null;
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                passedToken = new AuthToken(username, password);
            }

            var requestGuid = GetManagementService().InitRequestFarmInformationFromConfigDatabase(hostname, passedToken);
            var config = GetManagementService().GetSPConfigurationDatabaseInfo(requestGuid);

            try
            {
                while (config == null)
                {
                    Logger.Instance.Verbose("Waiting for configuration DBs!");
                    Thread.Sleep(TimeSpan.FromMilliseconds(500));
                    config = GetManagementService().GetSPConfigurationDatabaseInfo(requestGuid);
                }
            }
            catch (Exception e)
            {
                // Polling errors are rethrown as PBException, with the underlying message added on
                // a new line.
                string message =
                    $"Unable to retrieve farm information from the configuration database.\n {e.Message}";
                Logger.Instance.Error(message, e);
                throw new PBException(message, e);
            }

            if (config == null)
            {
                throw new PBApplicationException("Could not retrieve servers configuration from DB.");
            }

            // An empty farm id is treated as a sign that the configuration database could not be
            // read with the given user, so the user name goes into the error message.
            if (config.FarmId.Equals(Guid.Empty))
            {
                throw new PBApplicationException($"The retrieved farm id is not valid. Please verify that the SharePoint Configuration database is accessible by the user '{username}'.");
            }

            return config;
        }

        /// <summary>
        /// Exceptions are not caught and reach the caller.
        /// </summary>
        public PBSerializedObjectList<LivePBServer> GetAllLiveServersForInitialConfiguration(Guid farmId)
        {
            return GetManagementService().GetAllLiveServersForInitialConfiguration(farmId);
        }

        #endregion

        #region Farm/Management Service/Configuration Methods

        /// <summary>
        /// Asks the default management service for every stored farm connection; exceptions reach
        /// the caller.
        /// </summary>
        public List<FarmConnectionInfo> GetActiveFarmConnections()
        {
            return GetManagementService().GetAllFarmConnection();
        }

        /// <summary>
        /// Reads the configuration from the default management service; exceptions reach the
        /// caller.
        /// </summary>
        public ManagementServiceConfig GetManagementServiceConfig()
        {
            return GetManagementService().GetManagementServiceConfig();
        }

        /// <summary>
        /// Same as the previous method, but for the management service at the given endpoint.
        /// </summary>
        public ManagementServiceConfig GetManagementServiceConfig(Uri managementServiceEndpoint)
        {
            return GetManagementService(managementServiceEndpoint).GetManagementServiceConfig();
        }

        /// <summary>
        /// Exceptions are not caught, so the caller sees a failed save.
        /// </summary>
        public void SaveManagementServiceConfig(ManagementServiceConfig managementServiceConfig)
        {
            GetManagementService().SaveManagementServiceConfig(managementServiceConfig);
        }


        /// <summary>
        /// Used to determine if the management database connection is valid from the Mgmt Service host
        /// </summary>
        public string IsValidRepositoryToImport(ManagementServiceConfig managementServiceConfig)
        {
            // Passes the service's string answer straight through; exceptions reach the caller.
            return GetManagementService().IsValidRepositoryToImport(managementServiceConfig);
        }
        #endregion

        #region Import/Export Methods
        /// <summary>
        /// Used to determine if the management database connection is valid
        /// </summary>
        public void TestRepositoryConnection(ManagementServiceConfig managementServiceConfig)
        {
            // Signals failure only by letting the service exception reach the caller.
            GetManagementService().TestRepositoryConnection(managementServiceConfig);
        }

        /// <summary>
        /// Test a repository connection.
        /// </summary>
        public void TestRepositoryConnection(Uri managementServiceEndpoint, ManagementServiceConfig managementServiceConfig)
        {
            // Same test, run through the management service at the given endpoint.
            GetManagementService(managementServiceEndpoint).TestRepositoryConnection(managementServiceConfig);
        }
        #endregion

        #region Partial Restore Methods

        /// <summary>
        /// Applies one backup service configuration through the default management service;
        /// exceptions are not caught.
        /// </summary>
        public void SetAllBackupServiceConfigs(BackupServiceConfig backupServiceConfig)
        {
            GetManagementService().SetAllBackupServiceConfigs(backupServiceConfig);
        }


        /// <summary>
        /// Only Succeeded and SucceededWithWarnings return the bytes. Any other status throws a
        /// generic exception inside the try block, so it is logged and converted by
        /// GetFriendlyException just like service exceptions. The string out value is discarded,
        /// and false is always passed for the boolean argument.
        /// </summary>
        public byte[] GetFileData(PartialRestoreRequestConfig requestConfig)
        {
            byte[] fileData;
            string unused;

            try
            {
                var opStatus = GetManagementService().GetFileData(requestConfig, false, out unused, out fileData);

                switch (opStatus)
                {
                    case OperationStatusCode.Succeeded:
                    case OperationStatusCode.SucceededWithWarnings:
                        break;
                    default:
                        throw new Exception(
                            string.Format(
                                "File data was not successfully retrieved.  Look at Event Log for additional details."));
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                throw GetFriendlyException(e);
            }

            return fileData;
        }
        #endregion

        #region Tracking Record Methods
        /// <summary>
        /// Returns Guid.Empty when the record cannot be created, so callers can test for that value
        /// instead of catching an exception.
        /// </summary>
        public Guid CreateTrackingRecord(PartialRestoreRequestConfig restoreRequest)
        {
            Guid operationGuid = Guid.Empty;
            try
            {
                operationGuid = GetManagementService().CreateTrackingRecord(restoreRequest);

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error creating tracking record. ", ex);
            }

            return operationGuid;
        }

        /// <summary>
        /// Failures are only logged, so a status that was not saved does not interrupt the caller.
        /// </summary>
        public void SaveTrackingRecordStatus(Guid operationGuid, OperationStatusCode statusCode, string resultText)
        {
            try
            {
                this.GetManagementService().SaveTrackingRecordStatus(operationGuid, statusCode, resultText);

            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Error saving tracking record status. ", ex);
            }

        }

        #endregion

        #region Search Operations

        /// <summary>
        /// Copies the input into a new list before sorting with the class's comparer, so the
        /// caller's sequence is left as it was.
        /// </summary>
        public List<PBSerializedObject> GetSortedObjects(IEnumerable<PBSerializedObject> pbObjList)
        {
            var list = new List<PBSerializedObject>(pbObjList);
            list.Sort(pbObjectSorter);

            return list;
        }

        /// <summary>
        /// Shorthand that passes Guid.Empty as the full backup set GUID.
        /// </summary>
        public List<PBSerializedObject> GetSortedObjects(Guid backupSetGuid, string backupSetRoot, List<Guid> pbObjGuidList)
        {
            return GetSortedObjects(backupSetGuid, backupSetRoot, pbObjGuidList, Guid.Empty);
        }

        /// <summary>
        /// Loads each object from the backup set one by one. Objects that come back null, or whose
        /// load throws (logged at debug level), are left out, so the result may be shorter than the
        /// GUID list. A null or empty GUID list gives an empty list.
        /// </summary>
        public List<PBSerializedObject> GetSortedObjects(Guid backupSetGuid, string backupSetRoot, List<Guid> pbObjGuidList, Guid fullBackupSetGuid)
        {
            List<PBSerializedObject> list = new List<PBSerializedObject>();

            if (pbObjGuidList != null && pbObjGuidList.Count > 0)
            {
                foreach (Guid objGuid in pbObjGuidList)
                {
                    try
                    {
                        PBSerializedObject pbObj = GetPartialBackupSetObject(backupSetGuid, backupSetRoot, objGuid, fullBackupSetGuid);
                        if (pbObj != null)
                            list.Add(pbObj);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Debug(e);
                    }
                }

                // Sorting is skipped for zero or one item, since that order is already final.
                if (list.Count > 1)
                    list.Sort(pbObjectSorter);
            }

            return list;
        }

        /// <summary>
        /// Appends a condition limiting results to the active farm onto the caller's own list, so
        /// that list must accept Add (a read-only IList throws NotSupportedException), and each
        /// call adds one more such condition to it. The service's two out values are discarded.
        /// </summary>
        public List<SearchOperationResult> SearchOperationsForUI(IList<SearchCondition> conditions)
        {
            //lock farmid to currently active farm
            conditions.Add(new RequestFarmIdSearchCondition(ActiveFarmConnection.ActiveFarm));

            DateTime? scheduleDate = null;
            bool dummy;
            return GetManagementService().SearchOperationsForUI(conditions, out dummy, out scheduleDate);
        }

        /// <summary>
        /// Unlike SearchOperationsForUI, no farm condition is added, so results are not limited to
        /// the active farm.
        /// </summary>
        public IList<OperationConfig> SearchOperations(IList<SearchCondition> conditions)
        {
            return GetManagementService().SearchOperations(conditions);
        }

        #endregion

        #region Licensing
        #region Activate

        /// <summary>
        /// Failures are logged and rethrown as friendly exceptions.
        /// </summary>
        public void ActivateLicenseOnline(Uri managementServiceEndpoint, string licenseKey)
        {
            try
            {
                this.GetManagementService(managementServiceEndpoint).ActivateLicenseOnline(licenseKey);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                throw GetFriendlyException(e);
            }
        }

        /// <summary>
        /// Returns the request data the service builds from the license key, for use in offline
        /// activation. Failures are logged and rethrown as friendly exceptions.
        /// </summary>
        public string GetOfflineActivationRequestData(Uri managementServiceEndpoint, string licenseKey)
        {
            try
            {
                return this.GetManagementService(managementServiceEndpoint).GetOfflineActivationRequestData(licenseKey);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                throw GetFriendlyException(e);
            }
        }

        /// <summary>
        /// Completes activation with the data that was produced offline. Failures are logged and
        /// rethrown as friendly exceptions.
        /// </summary>
        public void ActivateLicenseOffline(Uri managementServiceEndpoint, string activationData)
        {
            try
            {
                this.GetManagementService(managementServiceEndpoint).ActivateLicenseOffline(activationData);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                throw GetFriendlyException(e);
            }
        }
        #endregion

        #region Validate

        /// <summary>
        /// The reason for an invalid license comes from the service through the out parameter;
        /// exceptions reach the caller.
        /// </summary>
        public bool IsLicenseValid(Uri managementServiceEndpoint, string licenseKey, out string licenseInvalidReason)
        {
            return this.GetManagementService(managementServiceEndpoint).IsLicenseValid(licenseKey, out licenseInvalidReason);
        }

        /// <summary>
        /// includeInvalid is passed straight through, so the service decides whether an invalid
        /// license can be returned.
        /// </summary>
        public PBLicenseInfo GetActiveLicenseInfo(Uri managementServiceEndpoint, bool includeInvalid)
        {
            return this.GetManagementService(managementServiceEndpoint).GetActiveLicenseInfo(includeInvalid);
        }
        #endregion
        #endregion


    }
}
