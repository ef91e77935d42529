/*
 * Holds the console's client-side model operations: clearing per-farm and cached view state,
 * asking the management service about a user's rights, copying selections from one live site tree
 * onto another, and reading backup-set, database-size and alert data. Service calls go through
 * GetManagementService, either for a given endpoint or the default one. Many of these wrappers
 * catch failures, so callers get false or an empty result instead of an exception. Alert fetches
 * share state with ClearCachedData. GetAlerts and GetAlertsForToday each keep a last-modified
 * watermark that narrows later searches to changed rows, and clearing the cache resets those
 * watermarks so the next fetch covers the whole range. Selection copying walks site collections,
 * then webs recursively, and stops at the first target object the user may not select.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.Service.Management.Alerting;
using Melretro.Dorvetro.Shared.Service.SearchConditions;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    public sealed partial class ApplicationModel: ThreadSafeModel, IDisposable
    {
        /// <summary>
        /// Empties the cached web application and live server collections for one farm rather than
        /// removing them, so an entry keyed by that farm id stays present but empty. Farms with no
        /// entry are skipped. The populated web application list is cleared only when farmId equals
        /// activeFarmConnection.Id.
        /// </summary>
        public void ClearWebAppsAndFarmServers(Guid farmId)
        {
            if (farmWebApps.ContainsKey(farmId))
                farmWebApps[farmId].Clear();
            if (allLiveServers.ContainsKey(farmId))
                allLiveServers[farmId].Clear();
            if (farmId == activeFarmConnection.Id)
                ClearPopulatedWebApps();
        }

        /// <summary>
        /// Does nothing while populatedWebApps is still null.
        /// </summary>
        public void ClearPopulatedWebApps()
        {
            if (populatedWebApps != null)
            {
                populatedWebApps.Clear();
            }
        }

        /// <summary>
        /// Resets all cached view data so the next loads start over. Collections are emptied, not
        /// replaced, and each is null-checked because some may not have been created yet.
        /// loadingObjects and backupSetLoadStatuses are tested through their Value, so those
        /// wrapper objects themselves must already exist.
        /// </summary>
        public void ClearCachedData()
        {
            todayStatusModel.ClearAlertSummaryTotals();
            todayStatusModel.ClearStatusSummaryTotals();
            ClearPopulatedWebApps();
            if (backupSetOperationConfigIds != null)
            {
                backupSetOperationConfigIds.Clear();
            }
            if (partialBackupSetList != null)
            {
                partialBackupSetList.Clear();
            }
            if (vssBackupSetList != null)
            {
                vssBackupSetList.Clear();
            }
            if (requestExecutions != null)
            {
                requestExecutions.Clear();
            }
            if (partialBackupSetObjects != null)
            {
                partialBackupSetObjects.Clear();
            }
            if (loadingObjects.Value != null)
            {
                loadingObjects.Value.Clear();
            }
            if (backupSetLoadStatuses.Value != null)
            {
                backupSetLoadStatuses.Value.Clear();
            }
            if (BackupSetFullControl != null)
            {
                BackupSetFullControl.Clear();
            }
            // With the four last-modified watermarks dropped, the next alert and operation
            // searches add no LastModifiedDate condition and so cover their whole date range
            // instead of only changed rows.
            lastModifiedDateForAlerts = null;
            lastModifiedDateForOperations = null;
            lastModifiedDateForTodaysAlerts = null;
            lastModifiedDateForTodaysOperations = null;
        }

        /// <summary>
        /// Treats a list as a document library when its root folder reports the list's own id as
        /// its containing document library. Backup-set and live lists get the same test. Any other
        /// PBList subtype, a null list, or a list without a root folder yields false.
        /// </summary>
        public bool IsDocumentLibrary(PBList pbList)
        {
            bool isDocumentLibrary = false;
            if (pbList is BackupSetPBList)
            {
                var backupSetList = pbList as BackupSetPBList;
                if (backupSetList != null &&
                    backupSetList.RootFolder != null &&
                    backupSetList.RootFolder.ContainingDocumentLibrary == backupSetList.Id)
                {
                    isDocumentLibrary = true;
                }
            }
            else if (pbList is LivePBList)
            {
                var liveList = pbList as LivePBList;
                if (liveList != null &&
                    liveList.RootFolder != null &&
                    liveList.RootFolder.ContainingDocumentLibrary == liveList.Id)
                {
                    isDocumentLibrary = true;
                }
            }
            return isDocumentLibrary;
        }

        /// <summary>
        /// Returns true and sets e.Cancel when the worker has a pending cancellation, so a DoWork
        /// handler can mark the run as cancelled and stop. With a null worker or null args it
        /// reports false and changes nothing.
        /// </summary>
        public bool CheckForWorkerCancellation(BackgroundWorker worker, DoWorkEventArgs e)
        {
            bool cancellationPending = false;
            if ((worker != null) && (e != null))
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    cancellationPending = true;
                }
            }
            return cancellationPending;
        }

        /// <summary>
        /// Asks the management service at the given endpoint whether the user is a local admin. Any
        /// failure of the call is logged at debug level and reported as false, so a caller can't
        /// tell a denial from a failed call.
        /// </summary>
        public bool IsUserMgmtServiceAdmin(Uri managementServiceEndpoint, string username)
        {
            Logger.Instance.Debug(string.Format("IsUserMgmtServiceAdmin({0}, {1})", managementServiceEndpoint.ToString(), username));
            try
            {
                return GetManagementService(managementServiceEndpoint).IsUserLocalAdmin(username);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
            return false;
        }

        /// <summary>
        /// Uses the management endpoint of the active farm connection.
        /// </summary>
        public bool IsUserSPFarmAdmin(string username, Guid farmId)
        {
            return IsUserSPFarmAdmin(activeFarmConnection.ManagementServiceEndpoint, username, farmId);
        }

        /// <summary>
        /// Unlike the other rights checks, this one logs failures at error level. The result stays
        /// false when the call throws.
        /// </summary>
        public bool IsUserSPFarmAdmin(Uri managementServiceEndpoint, string username, Guid farmId)
        {
            Logger.Instance.Debug(string.Format("IsUserSPFarmAdmin({0}, {1})", managementServiceEndpoint.ToString(), username));
            bool isFarmAdmin = false;
            try
            {
                isFarmAdmin = GetManagementService(managementServiceEndpoint).IsUserSPFarmAdmin(username, farmId);
                Logger.Instance.Debug(string.Format("IsFarmAdmin = {0}", isFarmAdmin));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return isFarmAdmin;
        }

        /// <summary>
        /// Queries the default management service rather than a given endpoint and returns its
        /// answer for this web application and user. Any exception is logged at debug level and
        /// gives false.
        /// </summary>
        public bool IsUserFullControlByPolicy(Guid webAppId, string webAppName, string username, Guid farmId)
        {
            Logger.Instance.Debug(string.Format("IsUserFullControlByPolicy(webAppId={0}, webAppName={1}, username={2})", webAppId, webAppName, username));
            bool isLocalFarmMoss = false;
            try
            {
                isLocalFarmMoss = GetManagementService().IsUserFullControlByPolicy(webAppId, webAppName, username, farmId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
            return isLocalFarmMoss;
        }

        /// <summary>
        /// Returns the service's IsLocalFarmMoss answer for the farm, or false if the call throws.
        /// </summary>
        public bool IsLocalFarmMoss(Uri managementServiceEndpoint, Guid farmId)
        {
            Logger.Instance.Debug("isLocalFarmMoss");
            bool isLocalFarmMoss = false;
            try
            {
                isLocalFarmMoss = GetManagementService(managementServiceEndpoint).IsLocalFarmMoss(farmId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
            return isLocalFarmMoss;
        }

        /// <summary>
        /// Only partial and VSS configurations can count as differential: a PartialOperationConfig
        /// with PartialBackupType.Differential, or a VssOperationConfig with
        /// VssBackupType.Differential. Any other OperationConfig subtype, and null, yield false.
        /// </summary>
        public bool IsDifferentialBackupType(OperationConfig config)
        {
            return
            (
                 (config is PartialOperationConfig && ((PartialOperationConfig)config).PartialBackupType == PartialBackupType.Differential)
                 ||
                 (config is VssOperationConfig && ((VssOperationConfig)config).BackupType == VssBackupType.Differential)
            );
        }

        /// <summary>
        /// Copies selection flags from a source web application tree onto the matching target tree
        /// and checks at each level that the user may select the target. A selected source web
        /// application requires farm admin rights and marks the target web application. Each source
        /// site that has a counterpart in the target, matched by id, is then handled; sites missing
        /// from the target are skipped. Returns false at the first refusal and leaves any flags
        /// already set in place. With a null source or target it returns true and does nothing.
        /// </summary>
        public bool CheckPermissionsAndMarkObjectsSelected(LivePBWebApplication sourceWebApp, LivePBWebApplication targetWebApp, string username, Guid farmId)
        {
            bool permissionExists = true;

            if ((sourceWebApp != null) && (targetWebApp != null))
            {
                if (sourceWebApp.Selected == true)
                {
                    // Calls the management service of the active connection, and a failed call
                    // counts as not admin.
                    if (IsUserSPFarmAdmin(username, farmId))
                    {
                        targetWebApp.Selected = true;
                    }
                    else
                    {
                        permissionExists = false;
                    }
                }

                // When the web application check has failed, no site is examined.
                if (permissionExists)
                {
                    foreach (LivePBSite sourceLiveSite in sourceWebApp.Sites)
                    {
                        LivePBSite targetLiveSite = null;
                        if (targetWebApp.Sites.ContainsKey(sourceLiveSite.Id))
                        {
                            targetLiveSite = targetWebApp.Sites[sourceLiveSite.Id];
                        }

                        if (targetLiveSite != null)
                        {
                            // A selected site marks its target only if SelectedAllowed is true;
                            // otherwise the whole check fails.
                            if (sourceLiveSite.Selected == true)
                            {
                                if (targetLiveSite.SelectedAllowed)
                                {
                                    targetLiveSite.Selected = true;
                                }
                                else
                                {
                                    permissionExists = false;
                                    break;
                                }
                            }
                            else
                            {
                                // An unselected site may still contain selected webs, so its root
                                // web is compared with the target's root web.
                                if (!CheckPermissionsAndMarkObjectsSelected(sourceLiveSite.RootWeb, targetLiveSite.RootWeb))
                                {
                                    permissionExists = false;
                                    break;
                                }
                            }
                        }
                     }
                }

            }

            return permissionExists;
        }

        /// <summary>
        /// Recursive web-level step of the selection copy. For each child web of the source, the
        /// target child with the same id is looked up. A selected source web needs a target
        /// counterpart whose SelectedAllowed is true; if the counterpart is missing or not allowed,
        /// the whole check fails. An unselected source web is descended into. When its counterpart
        /// is missing, the recursive call receives null and returns true, so unselected webs absent
        /// from the target are ignored.
        /// </summary>
        private bool CheckPermissionsAndMarkObjectsSelected(LivePBWeb sourceParentWeb, LivePBWeb targetParentWeb)
        {
            if ((sourceParentWeb != null) && (targetParentWeb != null))
            {
                foreach (LivePBWeb sourceLiveWeb in sourceParentWeb.Webs)
                {
                    LivePBWeb targetLiveWeb = null;
                    if (targetParentWeb.Webs.ContainsKey(sourceLiveWeb.Id))
                    {
                        targetLiveWeb = targetParentWeb.Webs[sourceLiveWeb.Id];
                    }

                    if (sourceLiveWeb.Selected == true)
                    {
                        if (targetLiveWeb != null)
                        {
                            if (targetLiveWeb.SelectedAllowed)
                            {
                                targetLiveWeb.Selected = true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (!CheckPermissionsAndMarkObjectsSelected(sourceLiveWeb, targetLiveWeb))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps each server's IIS Metabase component selection equal to its IIS Configuration
        /// selection. For every component named IIS Configuration, the Metabase component with the
        /// same server name, compared case-insensitively, gets the same Selected value.
        /// </summary>
        public void MatchIISFarmComponentSelections(IEnumerable<VssComponent> vssComponents)
        {
            try
            {
                if (vssComponents != null)
                {
                    foreach (VssComponent iisConfigComponent in vssComponents.Where(c => VssFarmComponentHelper.GetDisplayName(c).Equals("IIS Configuration")))
                    {
                        try
                        {
                            // SingleOrDefault throws when one server has more than one matching
                            // Metabase component. That exception is logged and only that server is
                            // skipped, whereas an exception caught by the outer handler ends the
                            // whole pass.
                            VssComponent iisMetabaseComponent = vssComponents.SingleOrDefault(c => VssFarmComponentHelper.GetDisplayName(c).Equals("IIS Metabase") && String.Compare(c.ServerName, iisConfigComponent.ServerName, true) == 0);
                            if (iisMetabaseComponent != null)
                                iisMetabaseComponent.Selected = iisConfigComponent.Selected;
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Debug(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
        }

        #region Implementation of IDisposable

        ///<summary>
        ///Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        ///</summary>
        ///<filterpriority>2</filterpriority>
        public void Dispose()
        {
            // Dispose(bool) has an empty body, so disposing only suppresses finalization.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Constructs a new list object from the source's scalar properties, so later changes to
        /// the copy's own fields leave the source object as it was.
        /// </summary>
        private BackupSetPBList CloneBackupSetPBList(BackupSetPBList sourceList)
        {
            return new BackupSetPBList(sourceList.Id, sourceList.Title, sourceList.Description, sourceList.RootFolderServerRelativeUrl, sourceList.Hidden,
                                       sourceList.ParentWeb, sourceList.ListTemplateType, sourceList.HasUniqueRoleAssignments);
        }

        private BackupSetPBFile CloneBackupSetPBFile(BackupSetPBFile sourceFile)
        {
            return new BackupSetPBFile(sourceFile.Id, sourceFile.ParentFolder, sourceFile.Name, sourceFile.ListItemUniqueId,
                                       sourceFile.HasUniqueRoleAssignments, sourceFile.Length);
        }

        private BackupSetPBFolder CloneBackupSetPBFolder(BackupSetPBFolder sourceFolder)
        {
            return CloneBackupSetPBFolder(sourceFolder, sourceFolder.WebRelativeUrl);
        }

        /// <summary>
        /// Copies a folder while replacing its web-relative URL with newUrl. The one-argument
        /// overload passes the source's own URL.
        /// </summary>
        private BackupSetPBFolder CloneBackupSetPBFolder(BackupSetPBFolder sourceFolder, string newUrl)
        {
            return new BackupSetPBFolder(sourceFolder.Id, sourceFolder.ParentWeb, sourceFolder.ParentList, sourceFolder.ParentFolder,
                                         sourceFolder.ContainingDocumentLibrary, sourceFolder.Name, newUrl);
        }

        private BackupSetPBListItem CloneBackupSetPBListItem(BackupSetPBListItem sourceItem)
        {
            return CloneBackupSetPBListItem(sourceItem, sourceItem.WebRelativeUrl);
        }

        /// <summary>
        /// Copies a list item with newUrl as its web-relative URL. The one-argument overload keeps
        /// the source URL.
        /// </summary>
        private BackupSetPBListItem CloneBackupSetPBListItem(BackupSetPBListItem sourceItem, string newUrl)
        {
            return new BackupSetPBListItem(sourceItem.Id, sourceItem.OrdinalId, sourceItem.Name, sourceItem.DisplayName,
                                           newUrl, sourceItem.ParentList, sourceItem.HasUniqueRoleAssignments);
        }
        #endregion

        /// <summary>
        /// Builds the chain of container ids above a file in a partial backup set, nearest first.
        /// The file's parent folder is read but not added. If the folder belongs to a list, the
        /// list id is added and the walk continues at the list's parent web; otherwise it starts at
        /// the folder's parent web. Example: a file in a library on subsite S under root web R
        /// gives [library, S, R]. A missing file or folder gives an empty list. The hard casts
        /// throw if an id resolves to an object of another type.
        /// </summary>
        public List<Guid> GetParentGuidStack(Guid backupSet, string backupSetRoot, Guid fileGuid)
        {
            List<Guid> guids = new List<Guid>();
            BackupSetPBFile file = (BackupSetPBFile)GetPartialBackupSetObject(backupSet, backupSetRoot, fileGuid);
            if (file != null)
            {
                var guid = file.ParentFolder;

                BackupSetPBFolder folder = (BackupSetPBFolder)GetPartialBackupSetObject(backupSet, backupSetRoot, guid);
                if (folder != null)
                {
                    if (folder.ParentList != Guid.Empty)
                    {
                        guid = folder.ParentList;
                        guids.Add(guid);
                        BackupSetPBList list = (BackupSetPBList)GetPartialBackupSetObject(backupSet, backupSetRoot, guid);
                        if (list != null)
                        {
                            guid = list.ParentWeb;
                        }
                        else
                        {
                            guid = Guid.Empty;
                        }
                    }
                    else
                    {
                        guid = folder.ParentWeb;
                    }

                    // Each id is added before its web is looked up, so a web that can't be loaded
                    // still appears as the last entry. The walk ends at a root web, a web without
                    // ParentWeb, or a lookup that returns null.
                    while (guid != Guid.Empty)
                    {
                        guids.Add(guid);
                        BackupSetPBWeb web = (BackupSetPBWeb)GetPartialBackupSetObject(backupSet, backupSetRoot, guid);
                        if (web != null && !web.IsRootWeb && web.ParentWeb.HasValue)
                        {
                            guid = web.ParentWeb.Value;
                        }
                        else
                        {
                            guid = Guid.Empty;
                        }
                    }
                }
            }
            return guids;
        }

        /// <summary>
        /// Asks the default management service for the sizes of the given database components in
        /// this farm, keyed by string. On failure it logs at debug level and returns a new empty
        /// dictionary.
        /// </summary>
        public IDictionary<string, long> RetrieveContentDbsSize(IList<VssComponent> databaseComponents, Guid farmId)
        {
            try
            {
                return GetManagementService().RetrieveDatabasesSize(databaseComponents, farmId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
            return new Dictionary<string, long>();
        }

        /// <summary>
        /// These three alert config calls have no catch, so any service exception reaches the
        /// caller.
        /// </summary>
        public AlertConfig GetDefaultAlertConfig()
        {
            return GetManagementService().GetDefaultAlertConfig();
        }

        public void SaveAlertConfig(AlertConfig alertConfig)
        {
            GetManagementService().SaveAlertConfig(alertConfig);
        }

        public void TestSmtpConnection(AlertConfig alertConfig)
        {
            GetManagementService().TestSmtpConnection(alertConfig);
        }

        /// <summary>
        /// Fetches alerts for the active farm within the filter's date range, converted to UTC,
        /// with the exclusion built by CreateConditionForExcludedTypesByMode. Unless fullRefresh is
        /// set, a call made after a watermark exists asks only for alerts modified after
        /// lastModifiedDateForAlerts. The service reports whether the results are complete and
        /// returns a new watermark, which is kept for the next call. Returns null when
        /// Cancel_GetAlerts is set.
        /// </summary>
        public List<Shared.Service.Management.SearchAlertResult> GetAlerts(ServerStatusFilter filter, bool fullRefresh, out bool fullResultsReturned)
        {
            Logger.Instance.Debug(String.Format("GetAlerts({0})", filter.ToString()));
            List<Shared.Service.Management.SearchAlertResult> resultAlerts = null;
            fullResultsReturned = false;

            try
            {
                var conditions = new List<SearchCondition>();
                conditions.Add(new AlertDateSearchCondition(ConditionOperator.GreaterThanOrEqual, filter.FromDate.ToUniversalTime()));
                conditions.Add(new AlertDateSearchCondition(ConditionOperator.LessThan, filter.ToDate.ToUniversalTime()));
                conditions.Add(new RequestFarmIdSearchCondition(ActiveFarmConnection.ActiveFarm));

                // The comparison is strictly greater, so rows modified exactly at the stored
                // watermark are not requested again.
                if (!fullRefresh && (lastModifiedDateForAlerts != null))
                {
                    Logger.Instance.Debug("   GetAlerts(): Adding condition for last modified date: " + ((DateTime)lastModifiedDateForAlerts).ToLocalTime().ToString());
                    conditions.Add(new LastModifiedDateSearchCondition(ConditionOperator.GreaterThan, (DateTime)lastModifiedDateForAlerts));
                }

                conditions.Add(CreateConditionForExcludedTypesByMode());

                DateTime? newLastModifiedDate = null;

                resultAlerts = GetManagementService().SearchAlertsForUI(conditions, out fullResultsReturned, out newLastModifiedDate);

                // When no watermark existed before the call and no full refresh was asked for, the
                // result is reported as complete whatever the service's flag said.
                if (!fullResultsReturned && !fullRefresh && (lastModifiedDateForAlerts == null))
                {
                    fullResultsReturned = true;
                }

                // The cancellation check comes after the search but before the watermark is
                // updated, so a cancelled fetch leaves the watermark unchanged and the next call
                // asks for the same changes again.
                if (Cancel_GetAlerts)
                {
                    Logger.Instance.Debug("   GetAlerts() canceled.");
                    return null;
                }
                else
                {
                    if (resultAlerts != null)
                    {
                        Logger.Instance.Debug(String.Format("   GetAlerts(): SearchAlertsForUI() returned {0} rows.", resultAlerts.Count));
                    }

                    if (newLastModifiedDate != null)
                    {
                        Logger.Instance.Debug("   GetAlerts(): Setting new last modified date: " + ((DateTime)newLastModifiedDate).ToLocalTime().ToString());
                        lastModifiedDateForAlerts = newLastModifiedDate;
                    }
                }
            }
            catch (Exception ex)
            {
                // Throws the exception returned by GetFriendlyException in place of the caught
                // one.
                throw GetFriendlyException(ex);
            }
            return resultAlerts;
        }

        /// <summary>
        /// Follows the same incremental scheme as GetAlerts, but the range is fixed to the local
        /// calendar day, from midnight to the next midnight, converted to UTC, and it keeps its own
        /// watermark, lastModifiedDateForTodaysAlerts. There is no cancellation check. Example: on
        /// a clock at UTC+2, today's 00:00 local becomes 22:00 UTC of the previous day.
        /// </summary>
        public List<Shared.Service.Management.SearchAlertResult> GetAlertsForToday(bool fullRefresh, out bool fullResultsReturned)
        {
            Logger.Instance.Debug("GetAlertsForToday()");
            List<Shared.Service.Management.SearchAlertResult> resultAlerts = null;
            fullResultsReturned = false;

            try
            {
                // receive today's alerts from web service
                var conditions = new List<SearchCondition>();
                conditions.Add(new AlertDateSearchCondition(ConditionOperator.GreaterThanOrEqual, DateTime.Today.ToUniversalTime()));
                conditions.Add(new AlertDateSearchCondition(ConditionOperator.LessThan, DateTime.Today.AddDays(1).ToUniversalTime()));

                if (!fullRefresh && (lastModifiedDateForTodaysAlerts != null))
                {
                    Logger.Instance.Debug("   GetAlertsForToday(): Adding condition for last modified date: " + ((DateTime)lastModifiedDateForTodaysAlerts).ToLocalTime().ToString());
                    conditions.Add(new LastModifiedDateSearchCondition(ConditionOperator.GreaterThan, (DateTime)lastModifiedDateForTodaysAlerts));
                }

                conditions.Add(CreateConditionForExcludedTypesByMode());
                conditions.Add(new RequestFarmIdSearchCondition(ActiveFarmConnection.ActiveFarm));

                DateTime? newLastModifiedDate = null;

                resultAlerts = GetManagementService().SearchAlertsForUI(conditions, out fullResultsReturned, out newLastModifiedDate);

                // Same completeness rule as GetAlerts, applied to the today watermark.
                if (!fullResultsReturned && !fullRefresh && (lastModifiedDateForTodaysAlerts == null))
                {
                    fullResultsReturned = true;
                }

                if (resultAlerts != null)
                {
                    Logger.Instance.Debug(String.Format("   GetAlertsForToday(): SearchAlertsForUI() returned {0} items.", resultAlerts.Count));
                }

                // The new watermark is stored only when the service returned one; otherwise the
                // previous one stays in use.
                if (newLastModifiedDate != null)
                {
                    Logger.Instance.Debug("   GetAlertsForToday(): Setting new last modified date: " + ((DateTime)newLastModifiedDate).ToLocalTime().ToString());
                    lastModifiedDateForTodaysAlerts = newLastModifiedDate;
                }
            }
            catch (Exception ex)
            {
                throw GetFriendlyException(ex);
            }
            return resultAlerts;
        }
    }
}
