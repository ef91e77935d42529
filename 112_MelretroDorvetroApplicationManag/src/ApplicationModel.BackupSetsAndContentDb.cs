using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.ServiceProcess;
using System.Windows.Forms;
using Melretro.IO;
using Melretro.Dorvetro.Application.ManagementModels.Utility;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.SearchConditions;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SQL;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    public sealed partial class ApplicationModel : ThreadSafeModel, IDisposable
    {
        #region public
        /// <summary>
        /// Get the most recent legacy key from the management service.
        /// </summary>
        public string GetMostRecentLegecyKey(Uri managementServiceEndpoint)
        {
            var managementService = GetManagementService(managementServiceEndpoint);
            return managementService.GetMostRecentLegacyKey();
        }

        /// <summary>
        /// Retrieve the license status from the Management Service.
        /// </summary>
        public LicenseStatus GetLicenseStatus(FarmConnection farmConnection)
        {
            var managementService = GetManagementService(farmConnection.ManagementServiceEndpoint);
            return managementService.RetrieveLicenseStatus();
        }

        /// <summary>
        /// Is licensed for full farm?
        /// </summary>
        public bool IsLicensedForFullFarm()
        {
            try
            {
                PBLicenseInfo licenseInfo = GetManagementService().GetActiveLicenseInfo(false);
                if (licenseInfo != null && (!licenseInfo.IsExpired && licenseInfo.HasFullFarmBackup))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
            return false;
        }

        /// <summary>
        /// Is  licensed?
        /// </summary>
        public bool IsLicensed()
        {
            try
            {
                PBLicenseInfo licenseInfo = GetManagementService().GetActiveLicenseInfo(false);
                if (licenseInfo != null && (!licenseInfo.IsExpired && licenseInfo.IsValid))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
            return false;
        }


        /// <summary>
        /// Is Valid Management Service Endpoint
        /// </summary>
        public bool IsValidMgmtServiceEndpoint(string mgmtService, int mgmtServicePort)
        {
            bool success = false;

            string uri = string.Empty;
            try
            {
                uri = Broker.GetBaseAddressForProvider(mgmtService, mgmtServicePort);
                var baseAddress = new Uri(uri);
                success = IsValidMgmtServiceEndpoint(baseAddress);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(string.Format("Get address for provider: Management Service: {0} Port: {1} Error Message: {2}", mgmtService, mgmtServicePort, ex));
                return success;
            }

            return success;
        }

        /// <summary>
        /// Is Valid Management Service Endpoint
        /// </summary>
        public bool IsValidMgmtServiceEndpoint(Uri managementServiceEndpoint)
        {
            bool success = false;
            try
            {
                // obtain a proxy to the service to verify that it's reachable
                ManagementServiceConsoleBroker.GetProxy(managementServiceEndpoint);
                success = true;
            }
            catch
            {
                Logger.Instance.Verbose(string.Format("Invalidate Management Service Endpoint: {0}", managementServiceEndpoint));
            }
            return success;
        }

        /// <summary>
        /// Notifies listeners that a refresh status has been requested.
        /// </summary>
        public void UpdateRefreshStatus()
        {
            EventHelper.Raise<EventArgs>(RefreshStatusChanged, null, EventArgs.Empty);
        }



        public void NotifyShowLoadingStatus()
        {
            EventHelper.Raise<EventArgs>(ShowLoadingStatus, null, EventArgs.Empty);
        }

        public void NotifyShowCurrentView()
        {
            EventHelper.Raise<EventArgs>(ShowCurrentView, null, EventArgs.Empty);
        }

        public void NotifyManagementServiceChange()
        {
            EventHelper.Raise<EventArgs>(ManagementServiceChanged, null, EventArgs.Empty);
        }

        public void NotifyConvertBackupSetCompleted()
        {
            EventHelper.Raise<EventArgs>(ConvertBackupSetCompleted, null, EventArgs.Empty);
        }

        /// <summary>
        /// Notifies subscribers that the backup set list has changed.
        /// </summary>
        public void NotifyBackupSetListChanged()
        {
            EventHelper.Raise<EventArgs>(BackupSetListChanged, null, EventArgs.Empty);
        }

        /// <summary>
        /// Use this function to obtain the site collection representation because unlike other UI parts, this function
        /// doesn't depend on a site collection instance being present.
        /// For example, the restoration selection panel will display all site collection even if they are not part of an
        /// active backup set
        /// </summary>
        public string GetSiteCollectionDisplayText(BackupSetPBSite site, Guid backupSetGuid, string backupSetRoot, Guid lastFullBackupSetId)
        {
            string siteName = String.Empty;
            string webName = String.Empty;

            if (site != null)
            {
                siteName = site.Name;
                BackupSetPBWeb web = GetPartialBackupSetObject(backupSetGuid, backupSetRoot, site.RootWeb, lastFullBackupSetId) as BackupSetPBWeb;

                if (web != null)
                {
                    webName = web.Name;
                }
            }

            return ClientHelper.GetDisplayText(siteName, webName);
        }

        /// <summary>
        /// Determines if a backup set is available based on its ID.
        /// </summary>
        public bool IsBackupSetAvailable(Guid id)
        {
            bool isAvailable = true;

            try
            {
                isAvailable = GetManagementService().IsBackupSetAvailable(id);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(string.Format(SharedResources.Warning_BackupSetNotAvailable, id), ex);
                isAvailable = false;
            }
            return isAvailable;
        }


        /// <summary>
        /// Opens a full farm config folder to ensure it exists on the server.
        /// Returns false if the directory can't be opened.
        /// </summary>
        public bool HasFarmConfigurationBackupFolder(StorageOptions storageOptions, string backupSetDirectory, Guid farmId)
        {
            bool hasConfigFolderBackup = true;

            try
            {
                string configFullPath = System.IO.Path.Combine(backupSetDirectory, SharedResources.FullFarmBackup_FarmConfigurationFolder);

                Exception ex = OpenBackupSetDirectory(storageOptions, configFullPath, farmId);

                if (ex != null)
                {
                    Logger.Instance.Warn(string.Format(SharedResources.Warning_ProblemOpeningADirectory, configFullPath), ex);
                    hasConfigFolderBackup = false;
                }
            }
            catch (Exception)
            {
                Logger.Instance.Verbose(string.Format(SharedResources.Warning_FarmConfigurationFolderDoesNotExist, backupSetDirectory));
                hasConfigFolderBackup = false;
            }

            return hasConfigFolderBackup;
        }

        /// <summary>
        /// Calls the management service to open the backup set directory/dir.
        /// </summary>
        public Exception OpenBackupSetDirectory(StorageOptions storageOptions, string backupSetDirectory, Guid farmId)
        {
            return OpenBackupSetDirectory(activeFarmConnection.ManagementServiceEndpoint, storageOptions, backupSetDirectory, farmId);
        }

        /// <summary>
        /// Calls the management service to open the backup set directory/dir.
        /// </summary>
        public Exception OpenBackupSetDirectory(BackupServer backupServer, StorageOptions storageOptions, string backupSetDirectory)
        {
            return OpenBackupSetDirectory(activeFarmConnection.ManagementServiceEndpoint, backupServer, storageOptions, backupSetDirectory);
        }

        /// <summary>
        /// Calls the management service to open the backup set directory/dir.
        /// </summary>
        public Exception OpenBackupSetDirectory(Uri managementServiceConnection, StorageOptions storageOptions, String backupSetDirectory, Guid farmId)
        {
            Logger.Instance.Debug(string.Format("OpenBackupSetDirectory(MgmtService = {0}, BackupSetDirectory = {1})", managementServiceConnection.ToString(), backupSetDirectory));

            Exception ex = null;

            try
            {
                var managementService = GetManagementService(managementServiceConnection);
                managementService.OpenBackupSetDirectory(storageOptions, backupSetDirectory, farmId);
            }
            catch (Exception e)
            {
                ex = GetFriendlyException(e);
            }

            return ex;
        }

        /// <summary>
        /// Calls the management service to open the backup set directory/dir.
        /// </summary>
        public Exception OpenBackupSetDirectory(Uri managementServiceConnection, BackupServer backupServer, StorageOptions storageOptions, String backupSetDirectory)
        {
            Logger.Instance.Debug(string.Format("OpenBackupSetDirectory(MgmtService = {0}, BackupService = {1}, BackupSetDirectory = {2})", managementServiceConnection.ToString(), backupServer.BackupServiceEndpoint, backupSetDirectory));

            Exception ex = null;

            try
            {
                var managementService = GetManagementService(managementServiceConnection);
                managementService.OpenBackupSetDirectory(backupServer, storageOptions, backupSetDirectory);
            }
            catch (Exception e)
            {
                ex = GetFriendlyException(e);
            }

            return ex;
        }

        /// <summary>
        /// Calls the management service to upgrade the legacy backup set.
        /// </summary>
        public Exception UpgradeBackupSetDirectory(String backupSetRoot, Guid backupSetGuid, Guid farmId)
        {
            Logger.Instance.Debug(string.Format("UpgradeBackupSetDirectory({0})", backupSetGuid));

            Exception ex = null;

            try
            {
                GetManagementService().UpgradeBackupSetDirectory(backupSetRoot, backupSetGuid, farmId);
                Logger.Instance.Debug("   Backup set upgraded successfully.");
            }
            catch (Exception e)
            {
                ex = GetFriendlyException(e);
            }

            return ex;
        }

        /// <summary>
        /// Calls the management service to get the total bytes, total free bytes and available free bytes on the volume of a particular directory/dir.
        /// </summary>
        public Exception GetDirectoryFreeSpace(StorageOptions storageOptions, String directory, out ulong totalBytes, out ulong totalFreeBytes, out ulong freeBytesAvailable)
        {
            Logger.Instance.Debug(string.Format("GetDirectoryFreeSpace({0})", directory));

            Exception ex = null;
            totalBytes = 0;
            totalFreeBytes = 0;
            freeBytesAvailable = 0;

            try
            {
                if (storageOptions != null && storageOptions.StorageType == StorageDevice.Tsm)
                {
                    Logger.Instance.Debug("GetDirectoryFreeSpace(): Cannot check free space of TSM locations.");
                }
                else
                {
                    GetManagementService().GetDirectoryFreeSpace(storageOptions, directory, out freeBytesAvailable, out totalBytes, out totalFreeBytes);
                    Logger.Instance.Verbose(string.Format("GetDirectoryFreeSpace(): Free Bytes Available = {0}, Total Bytes = {1}, Total Free Bytes = {2}.", freeBytesAvailable, totalBytes, totalFreeBytes));
                }
                 
            }
            catch (Exception e)
            {
                ex = GetFriendlyException(e);
            }

            return ex;
        }

        /// <summary>
        /// Calls the management service to get the total bytes, total free bytes and available free bytes on the volume of a particular directory/dir.
        /// </summary>
        public Exception GetDirectoryFreeSpace(BackupServer backupServer, StorageOptions storageOptions, String directory, out ulong totalBytes, out ulong totalFreeBytes, out ulong freeBytesAvailable)
        {
            Logger.Instance.Debug(string.Format("GetBackupSetDirectoryFreeSpace({0}, {1})", backupServer.BackupServiceEndpoint, directory));

            Exception ex = null;
            totalBytes = 0;
            totalFreeBytes = 0;
            freeBytesAvailable = 0;

            try
            {
                GetManagementService().GetDirectoryFreeSpace(backupServer, storageOptions, directory, out freeBytesAvailable, out totalBytes, out totalFreeBytes);
            }
            catch (Exception e)
            {
                ex = GetFriendlyException(e);
            }

            return ex;
        }

        /// <summary>
        /// Retrieves the activity totals for the active farm and stores them in the status model.
        /// </summary>
        public Exception GetStatusSummaryTotals()
        {
            Logger.Instance.Debug("GetStatusSummaryTotals()");

            Exception ex = null;

            try
            {
                int totalFullSuccess;
                int totalDiffSuccess;
                int totalLogSuccess;
                int totalBackupSetsRemoved;

                int totalFullFailed;
                int totalDiffFailed;
                int totalLogFailed;
                int totalRestore;
                int totalSecurityTrim;

                todayStatusModel.ClearStatusSummaryTotals();

                var searchConditions = new List<SearchCondition>(1);

                List<RequestType> requestTypes = new List<RequestType>();

                if (this.navigationMode == NavigationMode.Central)
                {
                    requestTypes.Add(RequestType.CentralBackup);
                    requestTypes.Add(RequestType.CentralRemove);
                }
                else if (this.navigationMode == NavigationMode.Granular)
                {
                    requestTypes.Add(RequestType.GranularBackup);
                    requestTypes.Add(RequestType.GranularRestore);
                    requestTypes.Add(RequestType.GranularRestoreSecurityTrim);
                    requestTypes.Add(RequestType.GranularRestoreSite);
                }

                searchConditions.Add(new RequestTypeSearchCondition(ConditionOperator.In, requestTypes));
                searchConditions.Add(new RequestFarmIdSearchCondition(ActiveFarmConnection.ActiveFarm));

                GetManagementService().GetLastXDaysActivityReport(7,
                           out totalFullSuccess, out totalDiffSuccess,
                           out totalLogSuccess, out totalRestore,
                           out totalFullFailed, out totalDiffFailed,
                           out totalLogFailed, out totalSecurityTrim,
           out totalBackupSetsRemoved, searchConditions);

                todayStatusModel.UpdateStatusSummaryTotals(totalFullSuccess,
                                                                      totalFullFailed,
                                                                      totalDiffSuccess,
                                                                      totalDiffFailed,
                                                                      totalLogSuccess,
                                                                      totalLogFailed,
                                                                      totalRestore,
                                                                      totalSecurityTrim,
                                                                      totalBackupSetsRemoved
                                                                      );
            }
            catch (Exception e)
            {
                ex = e;
            }

            return ex;
        }

        /// <summary>
        /// Since the status display for today is time sensitive and often times may deal with a significant amount of data, a partial
        /// refresh mechanism is implemented at the management service level. Every time this function is called, it will attempt to bring
        /// in any new operations that have been submitted since the last call was made.
        /// </summary>
        public List<SearchOperationResult> GetOperationConfigsForToday(bool fullRefresh, out bool fullResultsReturned)
        {
            Logger.Instance.Debug("GetOperationConfigsForToday()");

            List<SearchOperationResult> configsList = null;
            fullResultsReturned = false;

            try
            {
                ServerStatusFilter configFilter = new ServerStatusFilter { TimeFrame = StatusTimeFrame.Today };
                //The search set up is done in the Filter
                configFilter.Refresh();

                var searchConditions = configFilter.ToSearchConditions();

                //we don't always want to use this functionality; there are cases when a complete refresh is important
                if (!fullRefresh && lastModifiedDateForTodaysOperations.HasValue)
                {
                    Logger.Instance.Debug("   GetOperationConfigsForToday(): Adding condition for last modified date: " + lastModifiedDateForTodaysOperations.Value.ToLocalTime().ToString());
                    searchConditions.Add(new LastModifiedDateSearchCondition(ConditionOperator.GreaterThan, (DateTime)lastModifiedDateForTodaysOperations));
                }

                //we only want normal backups and restores to show up in the list, exclude anything that is attached to a diff or tlog backup
                searchConditions.Add(new IncludeRelatedFullBackupsSearchCondition(false));

                List<RequestType> requestTypes = new List<RequestType>();
                if (this.navigationMode == NavigationMode.Central)
                {
                    requestTypes.Add(RequestType.CentralBackup);
                    requestTypes.Add(RequestType.CentralRemove);
                }
                else if (this.navigationMode == NavigationMode.Granular)
                {
                    requestTypes.Add(RequestType.GranularBackup);
                    requestTypes.Add(RequestType.GranularRestore);
                    requestTypes.Add(RequestType.GranularRestoreSecurityTrim);
                    requestTypes.Add(RequestType.GranularRestoreSite);
                }

                searchConditions.Add(new RequestTypeSearchCondition(ConditionOperator.In, requestTypes));
                searchConditions.Add(new RequestFarmIdSearchCondition(ActiveFarmConnection.ActiveFarm));

                DateTime? newDateTime = null;
                configsList = GetManagementService().SearchOperationsForUI(searchConditions, out fullResultsReturned, out newDateTime);

                //if the full results weren't returned, we'll handle it as such on the console
                if (!fullResultsReturned && !fullRefresh && !lastModifiedDateForTodaysOperations.HasValue)
                {
                    fullResultsReturned = true;
                }

                if (configsList != null) { Logger.Instance.Debug( string.Format("   GetOperationConfigsForToday(): SearchOperationsForUI() returned {0} results.", configsList.Count)); };
                if (newDateTime.HasValue)
                {
                    Logger.Instance.Debug("   GetOperationConfigsForToday(): Setting new last modified date: " + newDateTime.Value.ToLocalTime().ToString());
                    lastModifiedDateForTodaysOperations = newDateTime;
                }
            }
            // check if there was a problem with the service
            catch (Exception e)
            {
                throw GetFriendlyException(e);
            }

            return configsList;
        }
        /// <summary>
        /// Checks if the passed in file path is the path of the content database found in Central Admin.
        /// </summary>
        public bool IsCentralAdminContentDatabase(string filePath)
        {
            return (GetManagementService().IsCentralAdminContentDatabase(filePath));
        }

        public bool ValidateTargetLocation(string uncLocation, ISqlConnectionDataProvider sqlCredentials)
        {
            return GetManagementService().ValidateTargetLocation(uncLocation, sqlCredentials, ActiveFarmConnection.ActiveFarm);
        }

        public bool IsClusterWithSql2008R2OrLower(SqlCredentials sqlCredentials)
        {
            return GetManagementService().IsClusterWithSql2008R2OrLower(sqlCredentials, ActiveFarmConnection.ActiveFarm);
        }

        public string GetSQLValidFileLocation(string uncLocation, ISqlConnectionDataProvider sqlCredentials)
        {
            return GetManagementService().GetValidFileLocation(uncLocation, sqlCredentials, ActiveFarmConnection.ActiveFarm);
        }

        /// <summary>
        /// Gets list of templates
        /// </summary>
        public IList<string> GetTemplates(FarmConnection connection, SpContentNode spNode, SpContentMetadata metadata, Guid farmId)
        {
            if (connection == null)
            {
                return GetManagementService().GetTemplates(spNode, metadata, farmId);
            }
            return GetManagementService(connection.ManagementServiceEndpoint).GetTemplates(spNode, metadata, farmId);
        }

        /// <summary>
        /// Gets list of all content db names
        /// </summary>
        public IList<string> GetContentDbs(FarmConnection connection, SpContentNode spNode, Guid farmId)
        {
            if (connection == null)
            {
                return GetManagementService().GetContentDbs(spNode, farmId);
            }
            return GetManagementService(connection.ManagementServiceEndpoint).GetContentDbs(spNode, farmId);
        }

        /// <summary>
        /// Gets list of all managed paths in the web application
        /// </summary>
        public IList<ManagedPath> GetManagedPaths(FarmConnection connection, SpContentNode spNode, bool loadAllManagedPaths, Guid farmId)
        {
            if (connection == null)
            {
                return GetManagementService().GetManagedPaths(spNode, loadAllManagedPaths, farmId);
            }
            return GetManagementService(connection.ManagementServiceEndpoint).GetManagedPaths(spNode, loadAllManagedPaths, farmId);
        }

        /// <summary>
        /// Return a list of {instance_name,server_name} pairs for SQL Servers in the farm. If differentiating between multiple SQL Servers on one machine is unnecessary, then the SQL Server instance_name is removed and only one entry per server_name value is returned.
        /// </summary>
        public IList<SQLServer> GetSQLServers(Guid farmId)
        {
            return GetManagementService().GetSQLServers(farmId);
        }

        /// <summary>
        /// Returns the SQL backup sets matching the filter for the selected SQL Servers.
        /// </summary>
        public List<SQLBackupSet> GetSQLBackupSets(BackupSetFilter backupSetFilter, IDictionary<string, IList<string>> selectedSqlServers, Guid farmId)
        {
            return GetManagementService().GetSQLBackupSets(backupSetFilter, selectedSqlServers, farmId);
        }
        /// <summary>
        /// Returns the sql backojup sets from a list of bak files
        /// </summary>
        public List<SQLBackupSet> GetSQLBackupSetsFromSelectedFiles(IList<string> bakFilesPath, string connectionString, SQLBackupPreferences backupsetPreferences, Guid farmId, bool onlyCheckPassword = false)
        {
            return GetManagementService().BuildBackupSetsFromSQLFiles(bakFilesPath, connectionString, backupsetPreferences, farmId, onlyCheckPassword);
        }

        public SQLBackupSet RebuildSqlBackupSet(SQLBackupSet backupSet, Guid farmId)
        {
            return GetManagementService().RebuildSqlBackupSet(backupSet, farmId);
        }

        public HostNamedSSLCapabilities GetHNSCSSLCapabilities(FarmConnection connection, string hostNameUrl, Guid farmId)
        {
            if (connection == null)
            {
                return GetManagementService().GetHNSCRestoreRestricctions(hostNameUrl, farmId);
            }
            return GetManagementService(connection.ManagementServiceEndpoint).GetHNSCRestoreRestricctions(hostNameUrl, farmId);
        }

        public IDictionary<string, string> GetLanguages(Guid farmId)
        {
            return GetManagementService().GetLanguages(farmId);
        }

        // NOTE: !!! do not use this function to initialize a site colleciton tree that is going to be reused in search controls.
        // This function has side effects - it fills the provided metadata structure so it is only indicated to perform all filtering tasks in a given location
        public SpContentTree GetSiteCollectionsTree(SpContentMetadata metadata, Guid farmId)
        {
            return GetManagementService().GetSiteCollectionsTree(metadata, farmId);
        }

        public SpContentTree GetSiteCollectionsTree(FarmConnection connection, Guid farmId)
        {
            return GetManagementService(connection.ManagementServiceEndpoint).GetSiteCollectionsTree(null, farmId);
        }

        public SpContentTree GetWebApplicationsTree(FarmConnection connection, Guid farmId)
        {
            return GetManagementService(connection.ManagementServiceEndpoint).GetWebApplicationsTree(farmId);
        }

        public List<SpContentNode> LoadNode(LoadSpNodeOptions loadOptions, FarmConnection connection, Guid farmId)
        {
            return GetManagementService(connection.ManagementServiceEndpoint).LoadNodeContent(loadOptions, farmId);
        }

        public string GetSiteUrl(SpContentNode node, SpContentMetadata metadata, Guid farmId)
        {
            return GetManagementService().GetSiteUrl(node, metadata, farmId);
        }

        public string GetLinkUrl(SpContentNode node, SpContentMetadata metadata, Guid farmId)
        {
            return GetManagementService().GetLinkUrl(node, metadata, farmId);
        }

        public List<SpContentNode> LoadNode(LoadSpNodeOptions loadOptions, Guid farmId)
        {
            return GetManagementService().LoadNodeContent(loadOptions, farmId);
        }

        public SpContentNode GetMatchingNode(SpContentNode spContentNode, SpContentMetadata spContentMetadata, Guid farmId)
        {
            return GetManagementService().GetMatchingNode(spContentNode, spContentMetadata, farmId);
        }

        public string GetSiteLanguageCode(FarmConnection connection, SpContentNode spContentNode, SpContentMetadata spContentMetadata, Guid farmId)
        {
            if (connection == null)
            {
                return GetManagementService().GetSiteLanguageCode(spContentNode, spContentMetadata, farmId);
            }

            return GetManagementService(connection.ManagementServiceEndpoint).GetSiteLanguageCode(spContentNode, spContentMetadata, farmId);
        }

        public byte[] RetrieveNodeBinaryContent(string spContentNodeId, SpContentMetadata spContentMetadata, Guid farmId)
        {
            return GetManagementService().RetrieveNodeBinaryContent(spContentNodeId, spContentMetadata, farmId);
        }

        public IList<string> GetOwnersList(SpContentNode spContentNode, SpContentMetadata contentMetadata, Guid farmId)
        {
            return GetManagementService().GetOwnersList(spContentNode, contentMetadata, farmId);
        }

        public SqlValidationResult CheckBackupSetAccessibility(ISqlConnectionDataProvider sqlCredentials, SQLBackupSet sqlBackupSet, Guid farmId)
        {
            return GetManagementService().CheckSQLBackupSetAccessibility(sqlCredentials, sqlBackupSet, farmId);
        }

        public IDictionary<string, bool> ValidateDomainUsers(FarmConnection connection, IList<string> usersList, Guid farmId)
        {
            return GetManagementService(connection.ManagementServiceEndpoint).ValidateDomainUsers(usersList, farmId);
        }

        /// <summary>
        /// Just go get the backup set IDs from all the directories.
        /// </summary>
        public int ImportBackupSets(StorageOptions storageOptions, String backupSetRoot, Guid farmId)
        {
            Logger.Instance.Debug(string.Format("ImportBackupSets({0})", backupSetRoot));
            return GetManagementService().ImportBackupSets(storageOptions, backupSetRoot, farmId);
        }

        public bool IsBackupSetLocationValid(string backupSetRoot, Guid farmId, out string errorMessage)
        {
            return IsBackupSetLocationValid(null, new DiskStorageOptions(), backupSetRoot, farmId, out errorMessage);
        }

        public bool IsBackupSetLocationValid(StorageOptions storageOptions, string backupSetRoot, Guid farmId, out string errorMessage)
        {
            return IsBackupSetLocationValid(null, storageOptions, backupSetRoot, farmId, out errorMessage);
        }
        public bool IsBackupSetLocationValid(BackupServer backupServer, StorageOptions storageOptions, string backupSetRoot, Guid farmId, out string errorMessage)
        {
            bool isStorageDisk = storageOptions == null || storageOptions.StorageType == StorageDevice.Disk;
            bool isStorageTSM = storageOptions != null && storageOptions.StorageType == StorageDevice.Tsm;

            errorMessage = string.Empty;

            if (isStorageDisk && !SharedHelper.PathIsUNC(backupSetRoot))
            {
                errorMessage = "Please enter a valid UNC path." + "<br/><br/>" + @"Example: \\server\share\...";
                return false;
            }

            Exception ex = null;

            if (backupServer != null)
            {
                ex = OpenBackupSetDirectory(backupServer, storageOptions, backupSetRoot);
            }
            else
            {
                ex = OpenBackupSetDirectory(storageOptions, backupSetRoot, farmId);
            }

            // if opening the backup set directory failed, return false
            if (ex != null)
            {
                if (isStorageDisk)
                {
                    errorMessage = string.Format(
                        "The directory {0} could not be verified. {1}",
                        backupSetRoot,
                        "Ensure that the directory exists, and that the backup service account has read permission on this directory." +
                        @"  If you specified a local path, ensure that the path exists on all backup service computers.");
                }
                else if (isStorageTSM)
                {
                    errorMessage = string.Format(
                        "The TSM settings could not be verified. {0}" + "<br/><br/>" + "<b>Error:</b><br/>{1}",
                        "Ensure that the TSM client node has been registered on the TSM server.",
                        ex.Message);
                }
                return false;
            }

            return true;
        }

        public FarmValidationResult CheckBackupServiceAccountRequirements(string centralAdmin, string encryptedAccount, string encryptedPassword)
        {
            return GetManagementService().CheckBackupServiceAccountRequirements(centralAdmin, encryptedAccount, encryptedPassword);
        }

        /// <summary>
        /// Logs the exception only if the user requested something that resulted in a management service call.  Some calls
        /// are run silently in the background for which we don't want to show the user an error, i.e. - refreshing the tree
        /// each 2 seconds.  Only show the error to the user when they did something that invoked it, i.e. - they clicked a
        /// button that refreshed the tree or they wanted to open a farm and it failed connecting.
        /// </summary>
        public bool HandleException(Exception ex)
        {
            bool returnValue = false;

            if (ex != null)
            {
                if (!ex.Message.Equals(LastErrorMessage))
                {
                    LastErrorMessage = ex.Message;
                    Logger.Instance.Error(ex);
                }

                // If a user refreshes the console with management service logging on, the timeout expires while the management 
                // service is checking the backup service for that user.
                if (ex.InnerException != null && ex.InnerException is System.IO.IOException && ex.InnerException.InnerException != null && ex.InnerException.InnerException is SocketException)
                {
                    returnValue = false;
                }
                else if (RequestedByUser)
                {
                    returnValue = true;
                }
            }

            // the next thing to happen probably isn't user-requested anyway, so always turn this off
            RequestedByUser = false;
            return returnValue;
        }

        public Exception GetFriendlyException(Exception ex)
        {
            Exception frex = ex;

            if (ex != null)
            {
                if (ex.InnerException != null)
                {
                    // If the console's connection has timed out with management service, the message has this inner exception type:
                    // System.NullReferenceException: Object reference not set to an instance of an object.
                    // else it has this inner exception type: System.ArgumentNullException: Value cannot be null.\r\nParameter name: s 
                    // or it may show this inner exception type.
                    // System.TimeoutException: Timeout expired.  The timeout elapsed prior to completion of the operation or the server is not responding.
                    if (ex.InnerException is System.NullReferenceException
                     || ex.InnerException is System.ArgumentNullException
                     || (ex.InnerException.InnerException != null && ex.InnerException.InnerException is System.TimeoutException)
                     || ex.Message.StartsWith("Timeout expired."))
                    {
                        switch (ex.InnerException.Source)
                        {
                            case "PBBackupService":
                            case "Microsoft.SharePoint":
                                frex = new PBApplicationException("The Backup Service encountered an error. Ensure that the Backup Service is running as a farm administrator account.", ex);
                                break;
                            case "PBManagementService":
                                frex = new PBApplicationException("The Management Service encountered an error. Ensure that the Melretro SharePoint backup Repository is online.", ex);
                                break;
                        }
                        return frex;
                    }
                }

                // A remoting exception naming a missing IBackupService method means the backup service is out of date.
                if (ex.InnerException != null && ex.InnerException is System.Runtime.Remoting.RemotingException && ex.Message.StartsWith("The method") && ex.Message.Contains("was not found") && ex.Message.Contains("IBackupService"))
                {
                    frex = new PBApplicationException("The Backup Service needs to be upgraded.", ex);
                }
                else if (ex.InnerException != null && ex.InnerException is System.InvalidOperationException && ex.Message.StartsWith(string.Format("Service {0} was not found on computer", "PBBackupService")))
                {
                    frex = new PBApplicationException(ex.Message.Replace("Service PBBackupService", "The Brabefen SharePoint Backup Service"), ex);
                }
                else if (ex is System.IO.FileLoadException && ex.Message.Contains("PBShared, Version=1.0.0.0"))
                {
                    frex = new PBApplicationException("The Management Service is an older version.", ex);
                }
            }

            return frex;
        }

        #endregion
    }
}
