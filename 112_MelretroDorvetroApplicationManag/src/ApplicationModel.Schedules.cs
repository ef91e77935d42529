/*
 * Builds management-service searches for scheduled requests, VSS component schedules and past
 * operations, and sends new requests and restore batches to a farm's management service. Most
 * methods build a list of SearchCondition objects, pass it to the service returned by
 * GetManagementService, and filter or group what comes back on the client side. Errors are handled
 * in three ways, depending on the method: they are rethrown through GetFriendlyException; they are
 * logged and turned into null, false or an empty string; or they are returned as an Exception
 * value that is null on success. The VSS methods form a chain: GetDiffScheduledVssComponents and
 * GetAllScheduledVssComponents both call GetScheduledVssComponents and then GetScheduleIds, which
 * groups the matched components by schedule id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.Management.Schedule;
using Melretro.Dorvetro.Shared.Service.SearchConditions;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    /// <summary>
    /// The ApplicationModel contains the data for the objects that are populated
    /// through the management service.
    /// </summary>
    public sealed partial class ApplicationModel : ThreadSafeModel, IDisposable
    {
        /// <summary>
        /// Gets a PBSerializedObject for the given backup set, recording first whether
        /// the current user has full control over that backup set.
        /// </summary>
        public Shared.SPWrappers.PBSerializedObject GetTopLevelObject(Shared.SPWrappers.Live.LivePBWebApplication liveWebApp, Guid backupSetGuid, string backupSetRoot, Guid objectId, Guid fullBackupSetGuid, Guid farmId)
        {
            // A null web application or an empty backup set or object id gives null at once,
            // before the permission check runs. fullBackupSetGuid and farmId are not checked here.
            if (liveWebApp == null || backupSetGuid == Guid.Empty || objectId == Guid.Empty)
            {
                return null;
            }

            // The full-control flag is computed only the first time a backup set guid is seen.
            // Later calls for the same guid reuse the stored value and skip the policy lookup.
            if (!BackupSetFullControl.ContainsKey(backupSetGuid))
            {
                // A farm administrator short-circuits the ||, so the policy check runs only for
                // users who are not farm admins.
                bool fullControl = (activeFarmConnection.UserIsFarmAdmin) ||
                    (IsUserFullControlByPolicy(liveWebApp.Id, liveWebApp.Name,
                     activeFarmConnection.GetUserName(), farmId));
                // Add throws if the key is already present, for example when another call stored
                // it after the ContainsKey check. The empty catch ignores that, and the value
                // stored first stays.
                try
                {
                    BackupSetFullControl.Add(backupSetGuid, fullControl);
                }
                catch
                {
                }
            }

            // The partial object is fetched whether or not the flag was just stored.
            return GetPartialBackupSetObject(backupSetGuid, backupSetRoot, objectId, fullBackupSetGuid);
        }

        /// <summary>
        /// Checks if there are scheduled requests that use email alerts
        /// </summary>
        public bool DoScheduledRequestsWithEmailAlertsExist()
        {
            // Stays false unless a matching request is found. A failed search is rethrown, so
            // false always comes from a completed search.
            bool exists = false;

            Logger.Instance.Debug("DoScheduledRequestsWithEmailAlertsExist()");

            try
            {
                // Only Daily, Weekly and Monthly schedules are searched. No farm, web application
                // or request type condition is added, so this looks across every request the
                // service returns for those schedule types.
                IList<ScheduleType> scheduleTypes = new List<ScheduleType>();
                scheduleTypes.Add(ScheduleType.Daily);
                scheduleTypes.Add(ScheduleType.Weekly);
                scheduleTypes.Add(ScheduleType.Monthly);

                IList<SearchCondition> conditions = new List<SearchCondition>();
                conditions.Add(new ScheduleTypeCondition(scheduleTypes));

                IList<RequestConfigBase> requests = GetManagementService().SearchRequests(conditions);

                foreach (RequestConfigBase request in requests)
                {
                    // A request with no alert configuration is skipped. The loop stops at the
                    // first request that publishes alerts over SMTP.
                    if (request.AlertConfig != null && request.AlertConfig.PublishToSmtp)
                    {
                        exists = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw GetFriendlyException(ex);
            }

            return exists;
        }

        /// <summary>
        /// Get list of requests for scheduled and continuous requests.
        /// </summary>
        public IList<RequestConfigBase> GetScheduledRequests(Guid farmId)
        {
            Logger.Instance.Debug("GetScheduledRequests()");

            try
            {
                // The conditions are combined in one list: schedule type, farm id and then request
                // type, which depends on the navigation mode.
                IList<ScheduleType> scheduleTypes = new List<ScheduleType>();
                scheduleTypes.Add(ScheduleType.Daily);
                scheduleTypes.Add(ScheduleType.Weekly);
                scheduleTypes.Add(ScheduleType.Monthly);

                IList<SearchCondition> conditions = new List<SearchCondition>();
                conditions.Add(new ScheduleTypeCondition(scheduleTypes));
                conditions.Add(new RequestFarmIdSearchCondition(farmId));

                IList<RequestType> requestTypes = new List<RequestType>();
                // Traditional mode searches Web requests, and Granular mode searches Granular
                // requests. In any other mode the request type list stays empty, but the condition
                // is still added with it.
                if (this.NavigationMode == NavigationMode.Traditional)
                {
                    requestTypes.Add(RequestType.Web);
                }
                else if (this.NavigationMode == NavigationMode.Granular)
                {
                    // Granular mode also passes the conditions list here, with the selected web
                    // application id, so the search can be narrowed to that web application.
                    AddWebAppCondition(this.selectedWebAppId, conditions);

                    requestTypes.Add(RequestType.Granular);
                }
                conditions.Add(new RequestTypeSearchCondition(ConditionOperator.In, requestTypes));

                IList<RequestConfigBase> requests = GetManagementService().SearchRequests(conditions);

                // The cancel flag is read only after the search has finished, so a cancel cannot
                // stop the service call itself. When cancelled, the method returns null, not the
                // results.
                if (Cancel_GetSchedule)
                {
                    Logger.Instance.Debug("   GetScheduledRequests() canceled.");
                    return null;
                }

                // A null result from the service is logged as nothing and passed through
                // unchanged.
                if (requests != null)
                {
                    Logger.Instance.Debug(string.Format("   SearchRequests() returned {0} items.", requests.Count));
                }

                return requests;
            }
            catch (Exception ex)
            {
                throw GetFriendlyException(ex);
            }
        }

        public IList<RequestConfigBase> GetScheduledGranularBackups()
        {
            Logger.Instance.Debug("GetScheduledGranularBackups()");

            try
            {
                // Same schedule types as GetScheduledRequests, but with no farm or web application
                // filter and with Granular as the only request type, whatever the navigation mode.
                IList<ScheduleType> scheduleTypes = new List<ScheduleType>();
                scheduleTypes.Add(ScheduleType.Daily);
                scheduleTypes.Add(ScheduleType.Weekly);
                scheduleTypes.Add(ScheduleType.Monthly);

                IList<SearchCondition> conditions = new List<SearchCondition>();
                conditions.Add(new ScheduleTypeCondition(scheduleTypes));

                IList<RequestType> requestTypes = new List<RequestType>();
                requestTypes.Add(RequestType.Granular);
                conditions.Add(new RequestTypeSearchCondition(ConditionOperator.In, requestTypes));

                IList<RequestConfigBase> requests = GetManagementService().SearchRequests(conditions);

                // As in GetScheduledRequests, a cancel set during the search turns the result into
                // null.
                if (Cancel_GetSchedule)
                {
                    Logger.Instance.Debug("   GetScheduledGranularBackups() canceled.");
                    return null;
                }

                if (requests != null)
                {
                    Logger.Instance.Debug(string.Format("   GetScheduledGranularBackups() returned {0} items.", requests.Count));
                }

                return requests;
            }
            catch (Exception ex)
            {
                throw GetFriendlyException(ex);
            }
        }

        public IList<RequestConfigBase> GetScheduledRequestsForToday(Uri managementServiceEndpoint)
        {
            // The endpoint is read before the try block, so it must not be null. A null endpoint
            // throws here without passing through GetFriendlyException.
            Logger.Instance.Debug(string.Format("GetScheduledRequestsForToday({0})", managementServiceEndpoint.ToString()));

            try
            {
                // Searches through the given endpoint, not the active connection, and adds no farm
                // condition.
                List<ScheduleType> scheduleTypes = new List<ScheduleType> { ScheduleType.Daily, ScheduleType.Weekly, ScheduleType.Monthly };

                List<SearchCondition> conditions = new List<SearchCondition> { new ScheduleTypeCondition(scheduleTypes) };

                List<RequestType> requestTypes = new List<RequestType>();
                if (this.NavigationMode == NavigationMode.Traditional)
                {
                    requestTypes.Add(RequestType.Web);
                }
                else if (this.NavigationMode == NavigationMode.Granular)
                {
                    requestTypes.Add(RequestType.Granular);
                }

                conditions.Add(new RequestTypeSearchCondition(ConditionOperator.In, requestTypes));

                // Request types follow the same navigation-mode rule as GetScheduledRequests.
                List<RequestConfigBase> requests = GetManagementService(managementServiceEndpoint).SearchRequests(conditions);

                if (requests != null)
                {
                    // A request is kept when its main schedule or its differential schedule is
                    // enabled and the matching next run date, converted with ToLocalTime, falls on
                    // today's local date. ToLocalTime leaves a Local value as it is and converts
                    // Utc or Unspecified values as UTC. For example, in UTC+2 a run stored as
                    // 23:00 UTC on the previous day becomes 01:00 local today, so it is kept.
                    IEnumerable<RequestConfigBase> enabledRequests =
                        requests.Where(r => 
                            ((r.Schedule != null && r.Schedule.Enabled && r.NextExecutionDate != null &&
                            IsSameDay(r.NextExecutionDate.Value.ToLocalTime(), DateTime.Today)) ||
                            (r.DifferentialSchedule != null && r.DifferentialSchedule.Enabled && r.NextDiffExecutionDate != null &&
                            IsSameDay(r.NextDiffExecutionDate.Value.ToLocalTime(), DateTime.Today))));

                    // The Where is deferred, so Count() and ToList() each run the filter again
                    // over the results. When nothing matches, or the service returned null, the
                    // method gives null, not an empty list.
                    if (enabledRequests.Count() > 0)
                    {
                        Logger.Instance.Debug(string.Format("   GetScheduledRequestsForToday() returned {0} items.", enabledRequests.Count()));
                        return enabledRequests.ToList();
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                throw GetFriendlyException(ex);
            }
        }

        /// <summary>
        /// Gets scheduled VssComponents for differential backups and checks if the components passed into this method are found in the collection.
        /// </summary>
        public Dictionary<int, List<VssComponent>> GetDiffScheduledVssComponents(IList<VssComponent> components)
        {
            try
            {
                if (components == null)
                {
                    return null;
                }

                // Only components marked Selected are checked. If there are none, the result is
                // null, with no service call.
                IEnumerable<VssComponent> filteredComponents = components.Where(c => c.Selected == true);

                if (filteredComponents.Count() <= 0)
                {
                    return null;
                }

                // Guid.Empty is passed as the request to exclude. GetScheduledVssComponents
                // already turns its own failures into null, which is handled just below.
                Dictionary<VssComponent, Dictionary<VssBackupType, ScheduleBase>> allScheduledComponents = GetScheduledVssComponents(Guid.Empty);

                if (allScheduledComponents == null || allScheduledComponents.Count <= 0)
                {
                    return null;
                }

                // Keeps only scheduled components whose schedule map has a Differential entry.
                IEnumerable<VssComponent> scheduledComponents = allScheduledComponents.Keys.Where(c => allScheduledComponents[c].ContainsKey(VssBackupType.Differential));

                if (scheduledComponents.Count() <= 0)
                {
                    return null;
                }

                // A selected component matches a differential-scheduled one when Name and
                // ServerName are equal. All other fields are ignored.
                List<VssComponent> filteredScheduledComponents = filteredComponents.
                    Intersect(scheduledComponents, new LambdaComparer<VssComponent>(
                    (x, y) =>
                    {
                        return x.Name == y.Name && x.ServerName == y.ServerName;
                    })).ToList();

                if (filteredScheduledComponents.Count() <= 0)
                {
                    return null;
                }

                // Each empty stage above returns null. The final grouping is by schedule id, which
                // GetScheduleIds takes from each component's Full schedule.
                Dictionary<int, List<VssComponent>> result = this.GetScheduleIds(filteredScheduledComponents, allScheduledComponents);

                if (result != null && result.Count > 0)
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged at debug level and ends as null, the same as "nothing
                // scheduled".
                Logger.Instance.Debug(ex);
            }

            return null;
        }

        /// <summary>
        /// Gets scheduled VssComponents for all backup types and checks if the components passed into this method are found in the collection.
        /// </summary>
        public Dictionary<int, List<VssComponent>> GetAllScheduledVssComponents(IList<VssComponent> components, Guid excludeRequestGuid)
        {
            try
            {
                if (components == null)
                {
                    return null;
                }

                IEnumerable<VssComponent> filteredComponents = components.Where(c => c.Selected == true);

                if (filteredComponents.Count() <= 0)
                {
                    return null;
                }

                // Unlike the differential variant, the caller's excludeRequestGuid is passed on,
                // and components with any backup type count as scheduled.
                Dictionary<VssComponent, Dictionary<VssBackupType, ScheduleBase>> allScheduledComponents = GetScheduledVssComponents(excludeRequestGuid);

                if (allScheduledComponents == null || allScheduledComponents.Count <= 0)
                {
                    return null;
                }

                List<VssComponent> scheduledComponents = filteredComponents.Intersect(allScheduledComponents.Keys, new LambdaComparer<VssComponent>(
                    (x, y) =>
                    {
                        // Besides matching Name and ServerName, a pair never matches when the
                        // comparer's first argument has DisplayName "IIS Metabase". Such a
                        // component is therefore not reported as already scheduled.
                        return x.Name == y.Name && x.ServerName == y.ServerName && x.DisplayName != "IIS Metabase";
                    })).ToList();

                if (scheduledComponents.Count() <= 0)
                {
                    return null;
                }

                // Returns null when nothing matched or no schedule ids could be resolved. Errors
                // are logged and also end as null.
                Dictionary<int, List<VssComponent>> result = this.GetScheduleIds(scheduledComponents, allScheduledComponents);

                if (result != null && result.Count > 0)
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }

            return null;
        }

        public Dictionary<VssComponent, Dictionary<VssBackupType, ScheduleBase>> GetScheduledVssComponents(Guid excludeRequestGuid)
        {
            Logger.Instance.Debug("GetScheduledVssComponents()");

            try
            {
                // The service returns, for each component, a map from backup type to schedule. The
                // request named by excludeRequestGuid is passed to the service along with the
                // call.
                Dictionary<VssComponent, Dictionary<VssBackupType, ScheduleBase>> result = GetManagementService().GetScheduledVssComponents(excludeRequestGuid);

                // A null from the service, or any exception, results in null. Callers treat that
                // the same as an empty map.
                if(result != null)
                {
                    Logger.Instance.Debug(string.Format("GetScheduledVssComponents() returned {0} items", result.Count));
                    return result;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }

            return null;
        }

        public Dictionary<int, List<VssComponent>> GetScheduleIds(List<VssComponent> scheduledComponents, Dictionary<VssComponent, Dictionary<VssBackupType, ScheduleBase>> allScheduledComponents)
        {
            try
            {
                // Groups components by schedule id. For example, if A and B resolve to Full
                // schedule 7 and C resolves to schedule 9, the result is {7: [A, B], 9: [C]}.
                Dictionary<int, List<VssComponent>> scheduleList = new Dictionary<int, List<VssComponent>>();

                foreach (var scheduledComponent in scheduledComponents)
                {
                    try
                    {
                        // Finds the dictionary key with the same Name and ServerName, so the
                        // stored key object is added to the result, not the caller's component.
                        // ElementAt(0) throws when there is no such key.
                        VssComponent selectedComponent = allScheduledComponents.Keys.Where(x => x.Name == scheduledComponent.Name && x.ServerName == scheduledComponent.ServerName).ElementAt(0);

                        // Always reads the Full schedule, even when called from the differential
                        // path. If a component has no Full entry, the lookup throws.
                        ScheduleBase schedule = allScheduledComponents[selectedComponent][VssBackupType.Full];

                        if (!scheduleList.ContainsKey(schedule.Id))
                        {
                            List<VssComponent> componentList = new List<VssComponent>();
                            componentList.Add(selectedComponent);

                            scheduleList.Add(schedule.Id, componentList);
                        }
                        else
                        {
                            scheduleList[schedule.Id].Add(selectedComponent);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one component is logged and that component is skipped. The
                        // rest of the loop carries on.
                        Logger.Instance.Debug(string.Format("Error in foreach {0} ApplicationModel.GetScheduleIds()", ex.Message));
                        continue;
                    }
                }

                // An empty grouping is returned as null, not as an empty dictionary.
                if (scheduleList.Count > 0)
                {
                    return scheduleList;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }

            return null;
        }

        public string GetRequestNameForSchedule(int scheduleId)
        {
            try
            {
                // On failure the exception is logged and string.Empty is returned instead of
                // throwing.
                return GetManagementService().GetRequestNameForSchedule(scheduleId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }

            return string.Empty;
        }

        public void RunSchedule(int scheduleId)
        {
            Logger.Instance.Debug(string.Format("RunSchedule(scheduleId={0})", scheduleId.ToString()));

            try
            {
                // Failures are rethrown through GetFriendlyException, unlike the logging-only
                // lookups above.
                GetManagementService().RunSchedule(scheduleId);
            }
            catch (Exception ex)
            {
                throw GetFriendlyException(ex);
            }
        }       

        public bool DoFullBackupsExistForScheduledRequest(Guid requestGuid)
        {
            Logger.Instance.Debug(string.Format("DoFullBackupsExistForScheduledRequest({0})", requestGuid.ToString()));

            try
            {
                List<SearchCondition> conditions = new List<SearchCondition>();

                // Only operations that ended Successful or with a Warning are searched, so failed
                // or other-status full backups do not count.
                List<OperationStatusCode> opStatusCodes = new List<OperationStatusCode> { OperationStatusCode.Successful, OperationStatusCode.Warning };
                conditions.Add(new OperationStatusCodeSearchCondition(opStatusCodes));

                conditions.Add(new RequestGuidSearchCondition(requestGuid));

                // The conditions are combined with the request guid, so only that request's
                // operations are returned.
                List<SearchOperationResult> searchOperationResults = SearchOperationsForUI(conditions);

                if (searchOperationResults != null && searchOperationResults.Count > 0)
                {
                    foreach (SearchOperationResult searchOpResult in searchOperationResults)
                    {
                        // BackupType is stored as an int and compared with the Full enum value.
                        // The first match ends the search with true.
                        if (searchOpResult.BackupType == (int)BackupType.Full)
                        {
                            Logger.Instance.Debug("DoFullBackupsExistForScheduledRequest(): Found a full backup.");
                            return true; // if there is just one full, return true
                        }
                    }
                }

                Logger.Instance.Debug("DoFullBackupsExistForScheduledRequest(): No full backups found.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }

            // Reached when no full backup was found and also after any exception, so an error
            // reads as "no full backup".
            return false;
        }

        public bool WillDiffScheduledRunBeEscalated(int scheduleId)
        {
            Logger.Instance.Debug(string.Format("WillDiffScheduledRunBeEscalated(scheduleId={0})", scheduleId.ToString()));

            try
            {
                BackupEscalationInfo backupEscalationInfo;

                // The out escalation info is used only to log the reason. It is read only when
                // escalate is true.
                bool escalate = GetManagementService().WillDiffScheduledRunBeEscalated(scheduleId, out backupEscalationInfo);

                if (escalate)
                {
                    string reasonMessage = string.Format("WillDiffScheduledRunBeEscalated(): Diff will be escalated. Reason: {0}. {1}",
                        backupEscalationInfo.EscalationReason.ToString(), backupEscalationInfo.EscalationReasonMessage);

                    Logger.Instance.Debug(reasonMessage);
                }
                else
                {
                    Logger.Instance.Debug("WillDiffScheduledRunBeEscalated(): Diff will not be escalated.");
                }

                return escalate;
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }

            // An exception is logged and reported as "will not be escalated".
            return false;
        }

        public bool IsSameDay(DateTime dateTime1, DateTime dateTime2)
        {
            // Compares only the calendar date fields and ignores the time and DateTimeKind. For
            // example, 00:01 and 23:59 on one date give true, while 23:59 and 00:00 of the next
            // day give false.
            return dateTime1.Year == dateTime2.Year &&
                dateTime1.Month == dateTime2.Month &&
                dateTime1.Day == dateTime2.Day;
        }


        /// <summary>
        /// Given a list of operation search results (from e.g. SearchBackupHistory), gets the
        /// operation config of the non-dependent operation.
        /// </summary>
        public OperationConfig GetMasterOperationConfig(List<SearchOperationResult> searchResults)
        {
            try
            {
                if (searchResults != null)
                {
                    // SingleOrDefault throws when more than one result is non-dependent. That
                    // exception is rethrown through GetFriendlyException. No non-dependent result,
                    // or a null list, gives null.
                    SearchOperationResult firstNonDependentResult = searchResults.SingleOrDefault(r => !r.IsDependentOperation);
                    if (firstNonDependentResult != null)
                    {
                        return GetOperationConfig(firstNonDependentResult.OperationGuid);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                throw GetFriendlyException(ex);
            }
        }

        public Exception SetBackupPercent()
        {
            Logger.Instance.Debug("SetBackupPercent()");
            // Returns the friendly exception instead of throwing it, and null on success.
            Exception error = null;
            try
            {
                ServerStatusFilter serverStatusFilter = new ServerStatusFilter();
                // The filter is set to the last 30 days and refreshed before it is turned into
                // search conditions.
                serverStatusFilter.TimeFrame = StatusTimeFrame.Last30Days;
                serverStatusFilter.Refresh();
                IList<OperationConfig> latestOps = this.SearchOperations(serverStatusFilter.ToSearchConditions());
                // When the active farm has no entry in farmWebApps, the percentage is not updated,
                // yet null is still returned.
                if (farmWebApps.ContainsKey(this.activeFarmConnection.Id))
                {
                    this.TodayStatusModel.SetBackupPercentage(farmWebApps[this.activeFarmConnection.Id], latestOps);
                }
            }
            catch (Exception ex)
            {
                error = GetFriendlyException(ex);
            }
            return error;
        }

        public Exception SubmitRequest(RequestConfigBase requestConfig)
        {
            // Uses the active farm connection's endpoint.
            return SubmitRequest(this.activeFarmConnection, requestConfig);
        }

        public Exception SubmitRequest(FarmConnection farmConnection, RequestConfigBase requestConfig)
        {
            Logger.Instance.Debug("SubmitRequest()");
            Exception error = null;
            try
            {
                Uri managementServiceEndpoint = null;
                // A null farm connection falls back to the active farm connection's endpoint.
                if (farmConnection != null)
                {
                    managementServiceEndpoint = farmConnection.ManagementServiceEndpoint;
                }
                else
                {
                    managementServiceEndpoint = this.activeFarmConnection.ManagementServiceEndpoint;
                }
                Logger.Instance.Debug("   Management Service Endpoint: " + managementServiceEndpoint.ToString());

                // Any failure, including a null endpoint in the log line above, is caught and
                // returned as a friendly exception. The success log is reached only after the
                // service call returns.
                GetManagementService(managementServiceEndpoint).SubmitRequest(requestConfig);
                Logger.Instance.Debug(String.Format("   Submitted request: {0}, {1}", requestConfig.Name, requestConfig.RequestGuid.ToString()));
            }
            catch (Exception ex)
            {
                error = GetFriendlyException(ex);
            }
            return error;
        }

        public Exception SubmitRequestBatch(Uri managementServiceEndpoint, Shared.ContentDB.RestoreModels.BasicRestoreModel model, CdbPartialRestoreRequestConfig requestConfig)
        {
            Exception error = null;
            try
            {
                Logger.Instance.Debug("   Management Service Endpoint: " + managementServiceEndpoint.ToString());

                // Sends the restore model and partial restore config through RestoreInformation at
                // the given endpoint. The exception is returned as caught, without
                // GetFriendlyException.
                GetManagementService(managementServiceEndpoint).RestoreInformation(model, requestConfig);
                Logger.Instance.Debug(String.Format("   Submitted request: {0}, {1}", requestConfig.Name, requestConfig.RequestGuid.ToString()));
            }
            catch(Exception ex)
            {
                error = ex;
            }
            return error;
        }

        public Exception SubmitRequestBatch(List<RequestConfigBase> requestConfigs)
        {
            // Uses the active farm connection's endpoint.
            return SubmitRequestBatch(this.activeFarmConnection, requestConfigs);
        }

        public Exception SubmitRequestBatch(FarmConnection farmConnection, List<RequestConfigBase> requestConfigs)
        {
            Logger.Instance.Debug("SubmitRequestBatch()");
            Exception error = null;
            try
            {
                Uri managementServiceEndpoint = null;
                // A null farm connection falls back to the active farm connection, as in
                // SubmitRequest.
                if (farmConnection != null)
                {
                    managementServiceEndpoint = farmConnection.ManagementServiceEndpoint;
                }
                else
                {
                    managementServiceEndpoint = this.activeFarmConnection.ManagementServiceEndpoint;
                }
                Logger.Instance.Debug("   Management Service Endpoint: " + managementServiceEndpoint.ToString());

                // All configs go to the service in one call. Each config is logged only after that
                // call returns; if it throws, nothing is logged per config and the friendly
                // exception is returned.
                GetManagementService(managementServiceEndpoint).SubmitRequestBatch(requestConfigs);
                foreach (RequestConfigBase config in requestConfigs)
                    Logger.Instance.Debug(String.Format("   Submitted batch request: {0}, {1}", config.Name, config.RequestGuid.ToString()));
            }
            catch (Exception ex)
            {
                error = GetFriendlyException(ex);
            }
            return error;
        }
    }
}
