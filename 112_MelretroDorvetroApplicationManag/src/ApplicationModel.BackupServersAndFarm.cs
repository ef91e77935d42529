/*
 * Wraps calls to a management service for alerts, weekly alert totals,
 * web-application-to-backup-server bindings, backup server ordering, farm information, document
 * previews, managed locations, farm configuration files, permission checks and SharePoint
 * solutions. Each method gets a service proxy from GetManagementService, either for the active
 * connection or for an endpoint the caller passes, and forwards the request. Failures are reported
 * in one of three ways, which callers must respect: some methods log and return null, some return
 * the caught exception, and the rest log and rethrow it through GetFriendlyException. Shared state
 * read here includes activeFarmConnection (user name, admin flag, endpoint, active farm),
 * navigationMode, which decides which request types alerts are filtered by, and todayStatusModel,
 * which receives the summary totals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.Management.Alerting;
using Melretro.Dorvetro.Shared.Service.SearchConditions;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    /// <summary>
    /// This class has business logic and methods to work
    /// with alerts and to communicate with the server to get
    /// and set server specific properties.
    /// </summary>
    public sealed partial class ApplicationModel : ThreadSafeModel, IDisposable
    {
        /// <summary>
        /// Gets today's alerts using the given management service end point. Returns null if an error occurs.
        /// </summary>
        /// <param name="managementServiceEndpoint">management service. CANNOT BE NULL.</param>
        /// <returns>today's alerts using the given management service end point. Returns null if an error occurs.</returns>
        public List<Alert> GetAlertsForToday(Uri managementServiceEndpoint)
        {
            // The endpoint is dereferenced before the try block, so a null endpoint throws a
            // NullReferenceException to the caller instead of returning null.
            Logger.Instance.Debug(string.Format("GetAlertsForToday({0})", managementServiceEndpoint.ToString()));
            try
            {
                var conditions = new List<SearchCondition>();
                // The window runs from local midnight today up to, but not including, local
                // midnight tomorrow, both converted to UTC; in a UTC+2 zone on the 15th this is
                // 22:00 UTC on the 14th to 22:00 UTC on the 15th.
                conditions.Add(new AlertDateSearchCondition(ConditionOperator.GreaterThanOrEqual, DateTime.Today.ToUniversalTime()));
                conditions.Add(new AlertDateSearchCondition(ConditionOperator.LessThan, DateTime.Today.AddDays(1).ToUniversalTime()));

                // Adds the request-type exclusion for the current navigation mode, so the alert
                // list matches what the current view shows.
                conditions.Add(CreateConditionForExcludedTypesByMode());

                List<Alert> alerts = GetManagementService(managementServiceEndpoint).SearchAlerts(conditions);
                if (alerts != null)
                {
                    Logger.Instance.Debug(string.Format("   GetAlertsForToday(): SearchAlerts() returned {0} items.", alerts.Count));
                    return alerts;
                }
                
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("Error getting alerts for today. ", ex);
            }

            // Reached both when the service throws and when it returns a null list, so callers
            // cannot tell those two cases apart.
            return null;
        }

        /// <summary>
        /// Retrieves an alert from the repository.
        /// </summary>
        /// <param name="alertGuid">The alert id</param>
        /// <returns>Alert if the operation was successful. null otherwise</returns>
        public Alert GetAlert(Guid alertGuid)
        {
            Logger.Instance.Debug(string.Format("GetAlert({0})", alertGuid));
            // Stays null if the service call throws, so null means either no such alert or a
            // failed lookup.
            Alert alert = null;
            try
            {
                alert = GetManagementService().GetAlert(alertGuid);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("Error getting alert. ", ex);
            }
            return alert;
        }

        /// <summary>
        /// Updates an alert in the repository.
        /// </summary>
        /// <param name="alert">Alert object that will be updated</param>
        public void SaveAlert(Alert alert)
        {
            Logger.Instance.Debug("GetAlertsForToday()");
            // Exceptions from the service are not caught here and reach the caller directly.
            GetManagementService().SaveAlert(alert);
        }

        /// <summary>
        /// Retrieves the alert summary totals for a time interval that starts one week ago and ends at the end of today. Returns exception
        /// object if there was an error, null otherwise.
        /// </summary>
        /// <returns>null on success, exception on error.</returns>
        public Exception GetAlertSummaryTotals()
        {
            Logger.Instance.Debug("GetAlertSummaryTotals()");
            
            Exception ex = null;
            
            // Local time is used, so the window's day boundaries follow the machine's time zone.
            DateTime current = DateTime.Now;         
            DateTime endDate = new DateTime(current.Year, current.Month, current.Day, 23, 59, 59);
            // Example: if now is the 15th at 10:00, endDate is the 15th at 23:59:59 and startDate
            // is the 8th at 23:59:59.
            DateTime startDate = endDate.AddDays(-7);

            // Totals are cleared before the query, so after a failure or a null report the status
            // model shows cleared totals instead of stale ones.
            todayStatusModel.ClearAlertSummaryTotals();

            try {

                List<SearchCondition> searchConditions = new List<SearchCondition>(1);
                searchConditions.Add(CreateConditionForExcludedTypesByMode());
                // Restricts the counts to alerts raised for the active farm, on top of the
                // mode-based request-type filter.
                searchConditions.Add(new RequestFarmIdSearchCondition(ActiveFarmConnection.ActiveFarm));


                Dictionary<AlertTriggerType, int> report =  GetManagementService().GetAlertTriggerCountReport(startDate,
                    endDate, searchConditions);
                {
                    // A null report leaves the totals cleared and still returns null, which
                    // callers treat as success.
                    if (report != null)
                    {
                        int activeCount = 0;
                        int historicalCount = 0;
                        int scheduledCount = 0;

                        // Only system failures count as active alerts.
                        activeCount += GetTriggerTypeCount(report, AlertTriggerType.AlertSystemFailure);
                        // Seven trigger types go into the historical bucket; any trigger type not
                        // named in these lines is left out of all three totals.
                        historicalCount += GetTriggerTypeCount(report, AlertTriggerType.AlertCriticalOperationFailure);
                        historicalCount += GetTriggerTypeCount(report, AlertTriggerType.AlertNotice);
                        historicalCount += GetTriggerTypeCount(report, AlertTriggerType.AlertWarning);
                        historicalCount += GetTriggerTypeCount(report, AlertTriggerType.AlertStorageAvailabilityLow);
                        historicalCount += GetTriggerTypeCount(report, AlertTriggerType.AlertStorageConsumptionFull);
                        historicalCount += GetTriggerTypeCount(report, AlertTriggerType.AlertSystemHealth);
                        historicalCount += GetTriggerTypeCount(report, AlertTriggerType.AlertContentDBOperationFailure);
                        // Both schedule trigger types go into the scheduled bucket. Example: a
                        // report of {OperationSchedule: 2, PruningSchedule: 1, AlertWarning: 4}
                        // gives active 0, historical 4 and scheduled 3.
                        scheduledCount += GetTriggerTypeCount(report, AlertTriggerType.AlertOperationSchedule);
                        scheduledCount += GetTriggerTypeCount(report, AlertTriggerType.AlertPruningSchedule);

                        todayStatusModel.UpdateAlertSummaryTotals(activeCount, historicalCount, scheduledCount);
                    }
                }
            } catch(Exception error) {
                // Any failure, including one thrown by the status model update, is returned rather
                // than thrown.
                ex = error;
            }
            
            return ex;
        }

        /// <summary>
        /// Builds a NotIn request-type condition: Standard mode hides the four partial backup and
        /// restore types, Granular mode hides the two asynchronous full backup and restore types,
        /// and any other mode passes an empty exclusion list.
        /// </summary>
        private RequestTypeSearchCondition CreateConditionForExcludedTypesByMode()
        {
            List<RequestType> excludedTypes = new List<RequestType>();
            if(navigationMode == NavigationMode.Standard)
            {
                excludedTypes.Add(RequestType.AsyncPartialBackup);
                excludedTypes.Add(RequestType.SyncPartialBackup);
                excludedTypes.Add(RequestType.SyncPartialRestore);
                excludedTypes.Add(RequestType.AsyncPartialRestore);
            }
            else if(navigationMode == NavigationMode.Granular)
            {
                excludedTypes.Add(RequestType.AsyncFullBackup);
                excludedTypes.Add(RequestType.AsyncFullRestore);
            }

            return new RequestTypeSearchCondition(ConditionOperator.NotIn, excludedTypes);
        }

        /// <summary>
        /// Returns the count for one trigger type, or 0 when the report has no entry for it. The
        /// dictionary must not be null; GetAlertSummaryTotals checks that before calling.
        /// </summary>
        private int GetTriggerTypeCount(Dictionary<AlertTriggerType, int> triggerCounts , AlertTriggerType triggerType)
        {
            int result = 0;
            if (triggerCounts.ContainsKey(triggerType))
            {
                result = triggerCounts[triggerType];
            }
            
            return result;
        }

        public PBSerializedObjectList<LivePBWebApplication> GetWebApplicationsForLoadBalancing(Guid farmId)
        {
            Logger.Instance.Debug("GetWebApplicationsForLoadBalancing()");
            PBSerializedObjectList<LivePBWebApplication> allWebApps = null;
            try
            {
                // The current user's name is passed along with the farm id; on failure the error
                // is logged and null is returned.
                allWebApps =
                    GetManagementService().GetLiveWebApplications(activeFarmConnection.GetUserName(), farmId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("Error getting web apps for load balancing. ", ex);
            }
            return allWebApps;
        }

        // Default to the management service end point for the repository.
        public Dictionary<string, BackupServer> GetWebApplicationBindings()
        {
            // Throws if there is no active connection, because its endpoint is read before the
            // overload runs.
            return GetWebApplicationBindings(activeFarmConnection.ManagementServiceEndpoint);
        }

        public Dictionary<string, BackupServer> GetWebApplicationBindings(Uri managementServiceEndpoint)
        {
            Logger.Instance.Debug(string.Format("GetWebApplicationBindings({0})", managementServiceEndpoint.ToString()));
            Dictionary<string, BackupServer> backupServers = null;
            try
            {
                // Keys are web application names and values are the backup servers bound to them.
                backupServers = GetManagementService(managementServiceEndpoint).GetWebApplicationBindings();
                if (backupServers != null)
                {
                    foreach (string key in backupServers.Keys)
                    {
                        // If this logging throws, the catch still returns the dictionary already
                        // fetched, so a non-null result does not guarantee that every entry was
                        // logged.
                        Logger.Instance.Debug(string.Format("   Web App Binding: {0}, {1}", key, backupServers[key].ServerName));
                    }
                }
            } catch(Exception ex)
            {
                Logger.Instance.Debug("Error getting web app bindings. ", ex);
            }
            return backupServers;
        }

        /// <summary>
        /// Returns null on success, or the user-facing exception built from the failure. The same
        /// convention holds for UnbindWebApplication, SwapBackupServiceOrders,
        /// PromoteBackupServerToPrimary and SaveBackupServer.
        /// </summary>
        public Exception BindWebApplicationToBackupService(string webApplicationName, int backupServerId)
        {
            Logger.Instance.Debug(string.Format("BindWebApplicationToBackupService({0}, {1})", webApplicationName, backupServerId.ToString()));
            Exception exception = null;
            try
            {
                GetManagementService().BindWebApplicationToBackupService(webApplicationName, backupServerId);
            } catch(Exception e)
            {
                Logger.Instance.Debug("Error binding web app to backup service. ", e);
                exception = GetFriendlyException(e);
            }
            return exception;
        }

        public Exception UnbindWebApplication(string webApplicationName)
        {
            Logger.Instance.Debug(string.Format("UnbindWebApplication({0})", webApplicationName));
            Exception exception = null;
            try
            {
                GetManagementService().UnbindWebApplication(webApplicationName);
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Error unbinding web app from backup service. ", e);
                exception = GetFriendlyException(e);
            }
            return exception;
        }

        // Default to the current management service end point.
        public List<BackupServer> GetBackupServers(Guid? farmId)
        {
            return GetBackupServers(activeFarmConnection.ManagementServiceEndpoint, farmId);
        }

        public List<BackupServer> GetBackupServers(Uri managementServiceEndpoint, Guid? farmId)
        {
            Logger.Instance.Debug(string.Format("GetBackupServers({0})", managementServiceEndpoint.ToString()));
            List<BackupServer> backupServers = null;
            try
            {
                // When no farm id is given, Guid.Empty is sent to the service in its place.
                if (farmId != null && farmId.HasValue)
                {
                    backupServers = GetManagementService(managementServiceEndpoint).GetBackupServersPerFarm(farmId.Value);
                }
                else
                {
                    backupServers = GetManagementService(managementServiceEndpoint).GetBackupServersPerFarm(Guid.Empty);
                }
                if (backupServers != null)
                {
                    foreach (BackupServer backupServer in backupServers)
                    {
                        // ServiceOrder is the field GetBackupServerInfoForWebApp uses to pick the
                        // server with order 1 when a web application has no binding.
                        Logger.Instance.Debug(string.Format("   Backup Server: {0}, Id {1}, Order {2}", backupServer.ServerName, backupServer.Id, backupServer.ServiceOrder.ToString()));
                    }
                }
            } catch(Exception ex)
            {
                Logger.Instance.Debug("Error getting list of backup servers. ", ex);
            }
            return backupServers;
        }

        public Exception SwapBackupServiceOrders(int firstBackupServiceId, int secondBackupServiceId)
        {
            Logger.Instance.Debug(string.Format("SwapBackupServiceOrders({0}, {1})", firstBackupServiceId.ToString(), secondBackupServiceId.ToString()));
            Exception exception = null;
            try
            {
                GetManagementService().SwapBackupServiceOrders(firstBackupServiceId, secondBackupServiceId);
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Error swapping backup service orders. ", e);
                exception = GetFriendlyException(e);
            }
            return exception;
        }

        public Exception PromoteBackupServerToPrimary(BackupServer backupServer)
        {
            // backupServer is dereferenced before the try block, so null throws to the caller
            // instead of coming back as a returned exception.
            Logger.Instance.Debug(string.Format("PromoteBackupServerToPrimary({0})", backupServer.Id));
            Exception exception = null;
            try
            {
                // The server's own FarmId is sent with its id, so the promotion is scoped to the
                // farm the server belongs to.
                GetManagementService().PromoteBackupServerToPrimary(backupServer.Id, backupServer.FarmId);
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Error promoting backup server to primary. ", e);
                exception = GetFriendlyException(e);
            }
            return exception;
        }

        public Exception SaveBackupServer(BackupServer backupServer)
        {
            // Unlike PromoteBackupServerToPrimary, a null server is tolerated in the log message;
            // whatever the service does with it is caught and returned.
            Logger.Instance.Debug(string.Format("SaveBackupServer({0})", backupServer != null ? backupServer.ServerName : "null"));
            Exception exception = null;
            try
            {
                GetManagementService().SaveBackupServer(backupServer);
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Error saving backup server. ", e);
                exception = GetFriendlyException(e);
            }
            return exception;
        }

        /// <summary>
        /// Both out values start as empty strings and stay empty when no server is found or every
        /// lookup fails, so callers always receive non-null strings.
        /// </summary>
        public void GetBackupServerInfoForWebApp(FarmConnection farmConnection, string webAppName, out string backupServerName, out string backupSetLocation)
        {
            Logger.Instance.Debug(string.Format("GetBackupServerInfoForWebApp(WebApp={0}, {1})", webAppName, farmConnection.ToString()));
            BackupServer backupServer = null;
            string defaultBackupSetLocation = string.Empty;
            backupServerName = string.Empty;
            backupSetLocation = string.Empty;
            // Reading the default location has its own try block, so a failure here does not stop
            // the binding lookup below.
            try
            {
                ManagementServiceConfig managementServiceConfig = GetManagementServiceConfig(farmConnection.ManagementServiceEndpoint);
                if (managementServiceConfig != null)
                {
                    defaultBackupSetLocation = managementServiceConfig.BackupSetFolderLocation;
                }
            } catch(Exception ex)
            {
                Logger.Instance.Debug("Error getting default backup set location. ", ex);
            }

            try
            {
                // GetWebApplicationBindings and GetBackupServers log their own errors and return
                // null, which is why the null checks here are needed.
                Dictionary<string, BackupServer> bindings = GetWebApplicationBindings(farmConnection.ManagementServiceEndpoint);
                // An explicit binding takes precedence. Example: if "Portal" is bound to server B,
                // B is used even when server A has ServiceOrder 1.
                if (bindings != null && bindings.ContainsKey(webAppName))
                {
                    backupServer = bindings[webAppName];
                }
                else
                {
                    List<BackupServer> allBackupServers =
                        GetBackupServers(farmConnection.ManagementServiceEndpoint, farmConnection.ActiveFarm);
                    if (allBackupServers != null)
                    {
                        foreach (BackupServer bs in allBackupServers)
                        {
                            // Without a binding, the first listed server with ServiceOrder 1 is
                            // used; if none has that order, both out values stay empty.
                            if (bs.ServiceOrder == 1)
                            {
                                backupServer = bs;
                                break;
                            }
                        }
                    }
                }
                if (backupServer != null)
                {
                    backupServerName = backupServer.ServerName;
                    // The server's own backup set root wins when it is set; otherwise the
                    // service-wide default folder read above is used, which is itself empty if
                    // that read failed.
                    backupSetLocation = !string.IsNullOrEmpty(backupServer.BackupSetRoot) ? backupServer.BackupSetRoot :
                                                     defaultBackupSetLocation;
                }
            } catch(Exception ex)
            {
                Logger.Instance.Debug("Error getting backup server info. ", ex);
            }
        }
        public bool IsFarmBuildVersionPreSP2(Guid farmId)
        {
            bool isPreSP2 = false;
            try
            {
                Version farmBuildVersion = GetFarmBuildVersion(farmId);
                Version sp2BuildVersion = new Version("12.0.0.6421");
                // True when the farm's version is lower than the fixed version. Version.CompareTo
                // returns a positive value for a null argument, so a null farm version also gives
                // true, while an exception leaves the result false.
                isPreSP2 = sp2BuildVersion.CompareTo(farmBuildVersion) > 0;
            }
            catch (Exception ex) { Logger.Instance.Debug("Error getting farm build version. ", ex); }

            return isPreSP2;
        }

        public Guid TryToGetFarmIdFromService(string serverName)
        {
            // There is no error handling in this method or in the one-argument
            // GetFarmBuildVersion, so service exceptions reach the caller unchanged.
            return GetManagementService().TryToGetFarmIdFromService(serverName);
        }

        public Version GetFarmBuildVersion(Guid farmId)
        {
            return GetManagementService().GetFarmBuildVersion(farmId);
        }
        public Version GetFarmBuildVersion(Uri managementServiceEndpoint, Guid farmId)
        {
            // This overload, unlike the one above, logs failures and returns null.
            try { return GetManagementService(managementServiceEndpoint).GetFarmBuildVersion(farmId); }
            catch (Exception ex) { Logger.Instance.Debug(ex); }
            return null;
        }


        public FarmGeneralInfo RetrieveFarmGeneralInfo(FarmConnection connection)
        {
            try
            {
                // Looks the farm up by the active farm's name; any failure, including a missing
                // active farm, falls back to FarmGeneralInfo.Default.
                return GetManagementService(connection.ManagementServiceEndpoint).RetrieveFarmGeneralInfoByName(connection.GetActiveFarm().FarmName);
            }
            catch (Exception farmError)
            {
                Logger.Instance.Verbose(string.Format("Error while retrieveing general farm information: {0}", farmError.Message));
            }
            return FarmGeneralInfo.Default;
        }

        public FarmGeneralInfo RetrieveFarmGeneralInfoFromService(FarmConnection connection)
        {
            try
            {
                // Asks the service for its own farm's information without passing a farm name, and
                // uses the same Default fallback on failure.
                return GetManagementService(connection.ManagementServiceEndpoint).RetrieveFarmGeneralInfo();
            }
            catch (Exception farmError)
            {
                Logger.Instance.Verbose(string.Format("Error while retrieveing general farm information: {0}", farmError.Message));
            }
            return FarmGeneralInfo.Default;
        }

        public Exception PreviewDocumentForCdb(SpContentNode spContentNode, SpContentMetadata spContentMetadata, Guid farmId)
        {
            Exception error = null;

            try
            {
                // If the content is empty nothing is written or opened and null is returned; a
                // null byte array throws, and that exception is returned.
                byte[] spData = RetrieveNodeBinaryContent(spContentNode.Id, spContentMetadata, farmId);
                if (spData.Length > 0)
                {
                    // Each preview gets a new randomly named folder, so two documents with the
                    // same name do not overwrite each other or a file another application still
                    // has open.
                    string tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    Directory.CreateDirectory(tempFolder);

                    string tempFile = GetPreviewFilePath(tempFolder, spContentNode.DisplayName);
                    File.WriteAllBytes(tempFile, spData);

                    // Opens the file with whatever application the operating system associates
                    // with its extension.
                    Process.Start(tempFile);
                }
            }
            catch (Exception getObjectError) { error = getObjectError; }

            return error;
        }

        /// <summary>
        /// Keeps only the final name segment and checks that the resolved path stays directly
        /// inside the folder. Example: "sub\\a.docx" becomes "a.docx"; ".." resolves to the
        /// folder's parent and throws; an empty name, or one ending in a separator, yields no file
        /// name and throws.
        /// </summary>
        private static string GetPreviewFilePath(string folder, string documentName)
        {
            string fileName = Path.GetFileName(documentName);
            string folderPath = Path.GetFullPath(folder);
            string filePath = string.IsNullOrEmpty(fileName) ? null : Path.GetFullPath(Path.Combine(folderPath, fileName));
            if (filePath == null || !string.Equals(Path.GetDirectoryName(filePath), folderPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The document name is not a valid file name.");
            }
            return filePath;
        }

        public Exception PreviewDocument(BackupSetPBFile pbFile, Guid parentListId, PartialOperationConfig config)
        {
            Exception error = null;

            Guid backupSetGuid = Guid.Empty;
            string message = string.Empty;
            // Status and message stay Initialized and empty unless the preview completes, and the
            // finally block records whatever they hold.
            OperationStatusCode status = OperationStatusCode.Initialized;

            try
            {
                if (config != null)
                {
                    // Without a config nothing is done and null is returned.
                    var compressedObject = Instance.GetPartialBackupSetCompressedObject(config.RequestBackupSetGuid, config.RequestBackupSetRoot, parentListId);
                    if (compressedObject != null)
                    {
                        string currentUsername = activeFarmConnection.GetUserName();
                        // Farm administrators pass null and so, going by the argument passed, get
                        // the tree without a user filter; other users pass their own name.
                        PBSerializedObject tree = compressedObject.UncompressObject(activeFarmConnection.UserIsFarmAdmin ? null : currentUsername);
                        // If the file is not found in the tree, no tracking record is created and
                        // the method returns null without opening anything.
                        if (tree != null && pbFile != null && BackupSetPBObjectHelper.MarkObjectSelected(tree, pbFile.Id))
                        {
                            // After the requested file is marked selected, the tree is pruned
                            // before being sent as the only object of a SpecificObject partial
                            // restore request.
                            BackupSetPBObjectHelper.PruneTopLevelObject(tree);

                            PBSerializedObjectList<PBSerializedObject> objects = new PBSerializedObjectList<PBSerializedObject>(1);
                            objects.Add(tree);

                            var partialConfig = new PartialRestoreRequestConfig(PartialRestoreType.SpecificObject,  
                                                                config.PartialBackupType, 
                                                                true, 
                                                                objects, 
                                                                config.RequestBackupSetGuid, 
                                                                config.StorageOptions, 
                                                                config.RequestBackupSetRoot,
                                                                config.BackupSetDirectoryName,
                                                                currentUsername,
                                                                RequestSourceType.PBManagement, 
                                                                config.FarmId){Name = config.BackupSetName, Description = config.BackupSetDescription};
                            // The tracking record is created before the file data is fetched, so a
                            // failure during the fetch is still recorded by the finally block.
                            backupSetGuid = CreateTrackingRecord(partialConfig);

                            byte[] spData = Instance.GetFileData(partialConfig);
                            // Empty data leaves the status Initialized, and that is what gets
                            // saved for the tracking record.
                            if (spData.Length > 0)
                            {
                                string tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                                Directory.CreateDirectory(tempFolder);

                                string tempFile = GetPreviewFilePath(tempFolder, pbFile.Name);
                                File.WriteAllBytes(tempFile, spData);

                                Process.Start(tempFile);

                                status = OperationStatusCode.Completed;
                                message = "The selected document was previewed successfully.";
                            }
                        }
                    }
                }
            }
            catch (Exception getObjectError) 
            { 
                error = getObjectError;
                // On failure the saved status stays Initialized, and only the message carries the
                // error text.
                message = "Could not preview the selected document. " + error.Message;
            }
            finally
            {
                // Guid.Empty means no tracking record was created, so there is nothing to update.
                if (backupSetGuid != Guid.Empty)
                {
                    SaveTrackingRecordStatus(backupSetGuid, status, message);
                }
            }

            return error;
        }

        #region Managed locations methods

        /// <summary>
        /// Get the managed locations for the repository.
        /// </summary>
        public List<ManagedLocation> GetManagedLocations()
        {
            // Returns null when there is no active connection, whereas the endpoint overload
            // rethrows failures.
            if (activeFarmConnection != null)
            {
                return GetManagedLocations(activeFarmConnection.ManagementServiceEndpoint);
            }
            return null;
        }

        /// <summary>
        /// Get the managed locations for the management service queried by the given URI.
        /// </summary>
        public List<ManagedLocation> GetManagedLocations(Uri managementServiceEndpoint) 
        {
            try
            {
                // Logging is inside the try block here, so a null endpoint surfaces as a friendly
                // exception instead of a raw NullReferenceException.
                Logger.Instance.Debug(string.Format("GetManagedLocations({0})", managementServiceEndpoint.ToString()));
                var managedLocations = GetManagementService(managementServiceEndpoint).GetManagedLocations();
                LogManagedLocations(managedLocations);
                return managedLocations;
            } 
            catch(Exception e)
            {
                Logger.Instance.Debug(e);
                // Unlike the null-returning getters earlier in this class, managed location
                // queries rethrow, so callers must catch.
                throw GetFriendlyException(e);
            }
        }

        /// <summary>
        /// Get the managed locations of a given type for the repository.
        /// </summary>
        public List<ManagedLocation> GetManagedLocations(ManagedLocationType managedLocationType)
        {
            if (activeFarmConnection != null)
            {
                return GetManagedLocations(activeFarmConnection.ManagementServiceEndpoint, managedLocationType);
            }
            return null;
        }

        /// <summary>
        /// Get the managed locations of a given type for the management service queried by the given URI.
        /// </summary>
        public List<ManagedLocation> GetManagedLocations(Uri managementServiceEndpoint, ManagedLocationType managedLocationType)
        {
            try
            {
                // The endpoint is formatted directly rather than through ToString, so a null
                // endpoint is logged as empty before the service call fails.
                Logger.Instance.Debug(string.Format("GetManagedLocations(URI: {0}, Type:{1})", managementServiceEndpoint, managedLocationType.ToString()));
                var managedLocations = GetManagementService(managementServiceEndpoint).GetManagedLocations(managedLocationType);
                LogManagedLocations(managedLocations);
                return managedLocations;
            } 
            catch(Exception e)
            {
                Logger.Instance.Debug(e);
                throw GetFriendlyException(e);
            }
        }

        /// <summary>
        /// Logs all the managed locations in the given list.
        /// </summary>
        private void LogManagedLocations(List<ManagedLocation> managedLocations)
        {

            if (managedLocations != null)
            {
                foreach (ManagedLocation managedLocation in managedLocations)
                {
                    Logger.Instance.Debug(string.Format("Managed Location: {0}, Path:{1}, Type:{2}, IsDefault:{3}", 
                                                        managedLocation.ManagedLocationGuid, 
                                                        managedLocation.Path, 
                                                        managedLocation.ManagedLocationType.ToString(),
                                                                managedLocation.IsDefault.ToString()));
                }
            }

        }

        public void SaveManagedLocation(ManagedLocation location)
        {
            // location is dereferenced before the try block, so null throws the raw exception
            // rather than a friendly one; DeleteManagedLocation behaves the same way.
            Logger.Instance.Debug(string.Format("SaveManagedLocation(Guid:{0}, Path:{1})", location.ManagedLocationGuid, location.Path));
            try
            {
                GetManagementService().SaveManagedLocation(location);
            }
            catch(Exception e)
            {
                Logger.Instance.Debug(e);
                throw GetFriendlyException(e);
            }
        }

        public void DeleteManagedLocation(ManagedLocation location)
        {
            Logger.Instance.Debug(string.Format("DeleteManagedLocation(Guid:{0}, Path:{1})", location.ManagedLocationGuid, location.Path));
            try
            {
                GetManagementService().DeleteManagedLocation(location);
            }
            catch(Exception e)
            {
                Logger.Instance.Debug(e);
                throw GetFriendlyException(e);
            }
        }
        #endregion

        public List<string> GetFarmConfigFileList(Guid backupSetGuid)
        {
            try
            {
                // Lists the farm configuration file names stored for a backup set; failures are
                // rethrown as friendly exceptions.
                return GetManagementService().GetFarmConfigFileList(backupSetGuid);
            }
            catch (Exception exc)
            {
                throw GetFriendlyException(exc);
            }
        }

        public System.Xml.Linq.XDocument GetFarmConfigFile(Guid backupSetGuid, string fileName, Guid farmId)
        {
            try
            {
                System.Xml.Linq.XDocument doc = null;

                // An empty backup set id or file name returns null without calling the service.
                if (backupSetGuid != Guid.Empty && !string.IsNullOrEmpty(fileName))
                {
                    byte[] docBytes = GetManagementService().GetFarmConfigFile(backupSetGuid, fileName, farmId);

                    // Null bytes from the service also produce a null document, not an error.
                    if (docBytes != null)
                    {
                        using (MemoryStream fileBytes = new MemoryStream(docBytes))
                        {

                            // The file arrives GZip-compressed and is decompressed while the XML
                            // is parsed. Data that is not GZip or not well-formed XML throws and
                            // is rethrown as a friendly exception.
                            using (System.IO.Compression.GZipStream zipStream = new System.IO.Compression.GZipStream(fileBytes, System.IO.Compression.CompressionMode.Decompress))
                            {
                                doc = System.Xml.Linq.XDocument.Load(System.Xml.XmlReader.Create(zipStream));
                            }

                        }

                    }

                }

                return doc;
            }
            catch (Exception exc)
            {
                throw GetFriendlyException(exc);
            }

        }

        public void AddFarmConfiguration(FarmConnectionInfo farmConnection)
        {
            try
            {
                // Add, update, fresh-installation check and remove all follow the same pattern:
                // call the service and rethrow any failure as a friendly exception.
                GetManagementService().AddFarmConnection(farmConnection);
            }
            catch (Exception e)
            {
                throw GetFriendlyException(e);
            }
        }

        public void UpdateFarmConfiguration(FarmConnectionInfo farmConnection)
        {
            try
            {
                GetManagementService().UpdateFarmConnection(farmConnection);
            }
            catch (Exception e)
            {
                throw GetFriendlyException(e);
            }
        }

        public bool HasRepositoryFreshInstallationFarmConnection()
        {
            try
            {
                return GetManagementService().HasRepositoryFreshInstallationFarmConnection();
            }
            catch (Exception e)
            {
                throw GetFriendlyException(e);
            }
        }

        public bool RemoveFarmConfiguration(Uri managementServiceUri, Guid farmId)
        {
            try
            {
                // Removal targets the given endpoint rather than the active connection and returns
                // the service's own result.
                return GetManagementService(managementServiceUri).RemoveFarmConnection(farmId);
            }
            catch (Exception e)
            {
                throw GetFriendlyException(e);
            }
        }

        public bool ValidatePermissions(RequestConfigBase request)
        {
            // Grants access when the request's user matches the current user, compared
            // case-insensitively (so "User1" matches "user1"), or when the current user is a farm
            // administrator.
            if (string.Compare(activeFarmConnection.GetUserName(), request.Username, true) == 0 || activeFarmConnection.UserIsFarmAdmin)
            {
                return true;
            }
            return false;
        }

        public bool ValidatePermissions(OperationConfig config)
        {
            // Same rule as the request overload, applied to an operation config's user name.
            if (string.Compare(activeFarmConnection.GetUserName(), config.Username, true) == 0 || activeFarmConnection.UserIsFarmAdmin)
            {
                return true;
            }
            return false;
        }

        #region SharePoint solution

        public bool DetectSharePointSolution(SharePointSolution solution, Guid farmId)
        {
            try
            {
                Logger.Instance.Debug(string.Format("DetectSharePointSolution(Solution:{0})", solution));
                // Detection, deployment and repair all log the call, target the given farm and
                // rethrow failures as friendly exceptions.
                return GetManagementService().DetectSharePointSolution(solution, farmId);
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(e);
                throw GetFriendlyException(e);
            }
        }


        public void DeploySharePointSolution(SharePointSolution solution, IList<string> siteCollectionUrls, Guid farmId)
        {
            try
            {
                Logger.Instance.Debug(string.Format("DeploySharePointSolution(Solution:{0}, SiteCollections:{1})", solution, siteCollectionUrls));
                // All listed site collections are passed to the service in a single call.
                GetManagementService().DeploySharePointSolution(solution, siteCollectionUrls, farmId);
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(e);
                throw GetFriendlyException(e);
            }
        }


        public void RepairSharePointSolution(SharePointSolution solution, Guid farmId)
        {
            try
            {
                Logger.Instance.Debug(string.Format("RepairSharePointSolution(Solution:{0})", solution));
                // Repair takes the same solution and farm arguments as detection, but no site
                // collection list.
                GetManagementService().RepairSharePointSolution(solution, farmId);
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(e);
                throw GetFriendlyException(e);
            }
        }

        #endregion
    }
}
