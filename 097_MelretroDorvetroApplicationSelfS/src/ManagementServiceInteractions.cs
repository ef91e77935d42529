/*
 * Lets a self-service recovery page browse, search and download backed-up SharePoint content from
 * a remote management service, as DataTables and tree-node lists. Partial backup sets and content
 * database backups (the Cdb methods) follow separate paths. Each path finds completed backups in a
 * date range and keeps what belongs to the current site collection; only the partial path checks
 * the acting user's permissions. Tree node ids map to backing objects kept in the page's view
 * state: top-level calls reset that map, and later calls resolve ids against it. Most public
 * methods catch failures, keep them in LastException and return null, false or partial results.
 */
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Encryption;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.SearchConditions;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.IO;
using Melretro.Dorvetro.Application.ManagementModels;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.UI;
using System.Xml.Serialization;
using Melretro.Dorvetro.Shared.SelfService;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    /// <summary>
    /// Each instance holds per-page state: the view state bag, the acting user, its own farm
    /// connection, a cached farm id and the last caught exception. It also captures its log context
    /// when it is constructed, so it must be created where SPContext.Current has a site and a
    /// signed-in user.
    /// </summary>
    public class ManagementServiceInteractions
    {
        #region Private Readonly Members

        /// <summary>
        /// Category passed to the ULS log calls in this class; the one log call in IsValidForSearch
        /// passes its own literal category instead.
        /// </summary>
        private readonly string LOG_CATEGORY = "ManagementServiceInteractions";

        /// <summary>
        /// Field initializers run for every constructor, including the private parameterless one,
        /// so constructing the class needs SPContext.Current with a site. The URL is fixed for the
        /// life of the instance and only feeds log text.
        /// </summary>
        private readonly string LOG_SITE_URL = SPContext.Current.Site.Url.ToString();

        /// <summary>
        /// Login of the user who is signed in when the instance is built, not of ActAsUser. With
        /// the second constructor or the ActAsUser setter, most log lines keep naming the signed-in
        /// user while permission checks, searches and file requests use the acting one.
        /// </summary>
        private readonly string LOG_SITE_USER = SPContext.Current.Site.RootWeb.CurrentUser.LoginName;

        #endregion Private Readonly Members

        #region Private Fields

        /// <summary>
        /// Private variable to store the actAsUser that is used by the SelfServiceUI loop to determine
        /// permissible object
        /// </summary>
        private SPUser _actAsUser;

        /// <summary>
        /// Lazy application model initialization required since we'll have to
        /// set the active management service connection values by impersonating
        /// the other requesting users.
        /// </summary>
        private ApplicationModel _appModel;

        /// <summary>
        /// This instance's farm connection, made out for its user. The application model is one for
        /// all requests, so its active farm connection is set from this one only under FarmConnectionLock.
        /// </summary>
        private FarmConnection _farmConnection;

        /// <summary>
        /// Static, so one lock is shared by every instance in the process. It serializes
        /// assignments to the shared application model's ActiveFarmConnection, together with the
        /// object read that depends on them, in EnsureAppModel and GetPartialBackupSetObject.
        /// </summary>
        private static readonly object FarmConnectionLock = new object();

        /// <summary>
        /// Private State View object handle of calling page to serializes
        /// substantial session "bag" data
        /// </summary>
        private StateBag _hostingPageViewState;

        /// <summary>
        /// Exception handler
        /// </summary>
        private Exception _lastException;

        /// <summary>
        /// Security check summary for behaviors exhibited on a single instance
        /// </summary>
        private SecurityCheckTrackingSummary _securityTrackingSummary;

        /// <summary>
        /// Cache behind FarmIdFromSSR. Guid.Empty means not resolved yet, so an id that resolves to
        /// Guid.Empty is looked up again on every read.
        /// </summary>
        private Guid _farmIdSSR = Guid.Empty;

        #endregion Private Fields

        #region Constructors

        /// <summary>
        /// Used when testing for mgmt service connection
        /// </summary>
        private ManagementServiceInteractions()
        {
        }

        /// <summary>
        /// The view state bag given here is where tree node backing objects are stored, so node ids
        /// handed to the page resolve only against objects persisted into this same bag.
        /// </summary>
        public ManagementServiceInteractions(StateBag hostingPageViewState)
        {
            _hostingPageViewState = hostingPageViewState;
            _actAsUser = SPContext.Current.Site.RootWeb.CurrentUser;
            // The security summary is tied to the acting user and the context site; the ActAsUser
            // setter rebuilds it so it never tracks a previous user. The application model is not
            // touched here, so the farm connection is built lazily on first use.
            _securityTrackingSummary = new SecurityCheckTrackingSummary(_actAsUser, SPContext.Current.Site);
        }

        /// <summary>
        /// Acts as the given user instead of the signed-in one. The farm connection built on first
        /// use takes actAsUser's login, because EnsureAppModel reads _actAsUser, which is set here
        /// before anything touches the application model.
        /// </summary>
        public ManagementServiceInteractions(StateBag hostingPageViewState, SPUser actAsUser)
        {
            _hostingPageViewState = hostingPageViewState;
            _actAsUser = actAsUser;
            _securityTrackingSummary = new SecurityCheckTrackingSummary(actAsUser, SPContext.Current.Site);
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Extends the eight-column results schema with two string columns, so Metadata lands at
        /// index 8 and SpNodeUrl at index 9. The content database methods write rows by these
        /// positions. If the base table cannot be built, adding the columns fails as well, and the
        /// method returns null.
        /// </summary>
        public DataTable BuildSpContentDataTable()
        {
            DataTable workingTable = BuildEmptyResultsDataTable();

            try
            {
                DataColumn itemMetadataColumn = new DataColumn(ResultsDataColumns.Metadata.ToString(), typeof(string));
                DataColumn itemNodeId = new DataColumn(ResultsDataColumns.SpNodeUrl.ToString(), typeof(string));

                workingTable.Columns.Add(itemMetadataColumn);
                workingTable.Columns.Add(itemNodeId);
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                     "Exception during BuildSpContentDataTable for user {0} on site collection {1}. Exception detail: {2}",
                                                     LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                     UlsLoggingSeverity.Exception);
                // On failure the caller gets null rather than a partly built table, and the cause
                // is kept in LastException.
                workingTable = null;
                _lastException = ex;
            }

            return workingTable;
        }

        /// <summary>
        /// Used to Build empty DataTable
        /// </summary>
        /// <returns></returns>
        public DataTable BuildEmptyResultsDataTable()
        {
            DataTable workingTable = new DataTable();

            try
            {
                // RowKey holds a counter set by the row writers. ExecuteBackupSetSearch numbers
                // its rows across the whole table. ExecuteBrowseLookup restarts the counter per
                // node, and the Cdb writers restart it per backup set or per node, so their keys
                // can repeat within one table.
                DataColumn nodeIdColumn = new DataColumn(ResultsDataColumns.RowKey.ToString(), typeof(int));
                DataColumn itemNameColumn = new DataColumn(ResultsDataColumns.ItemName.ToString(), typeof(string));
                DataColumn itemParentPathColumn = new DataColumn(ResultsDataColumns.ItemParentPath.ToString(), typeof(string));
                DataColumn backupSetDateColumn = new DataColumn(ResultsDataColumns.BackupSetDateTime.ToString(), typeof(DateTime));
                DataColumn backupSetGuidColumn = new DataColumn(ResultsDataColumns.BackupSetGuid.ToString(), typeof(Guid));
                DataColumn itemGuidColumn = new DataColumn(ResultsDataColumns.ItemGuid.ToString(), typeof(Guid));
                DataColumn topLevelObjectGuidColumn = new DataColumn(ResultsDataColumns.TopLevelObjectGuid.ToString(), typeof(Guid));
                DataColumn isOversizeColumn = new DataColumn(ResultsDataColumns.IsOversize.ToString(), typeof(bool));

                // Column order is a contract: the search and browse methods fill rows by index,
                // with 0 RowKey, 1 ItemName, 2 ItemParentPath, 3 BackupSetDateTime, 4
                // BackupSetGuid, 5 ItemGuid, 6 TopLevelObjectGuid and 7 IsOversize. Inserting or
                // reordering a column here shifts every writer, and also the two columns
                // BuildSpContentDataTable appends at 8 and 9.
                workingTable.Columns.Add(nodeIdColumn);
                workingTable.Columns.Add(itemNameColumn);
                workingTable.Columns.Add(itemParentPathColumn);
                workingTable.Columns.Add(backupSetDateColumn);
                workingTable.Columns.Add(backupSetGuidColumn);
                workingTable.Columns.Add(itemGuidColumn);
                workingTable.Columns.Add(topLevelObjectGuidColumn);
                workingTable.Columns.Add(isOversizeColumn);
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                     "Exception during BuildEmptyResultsDataTable for user {0} on site collection {1}. Exception detail: {2}",
                                                     LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                     UlsLoggingSeverity.Exception);
                workingTable = null;
                _lastException = ex;
            }

            return workingTable;
        }

        /// <summary>
        /// Used by client to clear the exception within this object
        /// before the next attempt after an exception handling
        /// </summary>
        public void ClearLastException()
        {
            // No method resets _lastException after a successful call, so an old exception stays
            // visible through LastException until this is called.
            _lastException = null;
        }

        /// <summary>
        /// Executes a search request against associated backup sets to the related service.
        /// Results are queried over (only) the date range specified.
        /// </summary>
        /// <param name="searchText"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="baseUrl"></param>
        /// <returns></returns>
        public DataTable ExecuteBackupSetSearch(string searchText, DateTime startDate, DateTime endDate, string baseUrl)
        {
            // The table comes back empty, not null, when nothing qualifies: no operations in the
            // range, no partial sets, or an invalid query. It is null only when an exception is
            // caught.
            DataTable workingDataTable = BuildEmptyResultsDataTable();

            try
            {
                // Start timing the overall operation for Diagnostic Logging purposes

                DateTime startTime = DateTime.Now, checkPointTime = startTime;
                // Each stage logs the current time and the span elapsed since startTime, so the
                // costs of the operation lookup, the partial set load, the search and the row
                // building can be read from ULS. The log calls do not affect the result.
                UlsOps.Log.WriteLog(LOG_CATEGORY,string.Format(
                                                    "ExecuteBackupSetSearch commencing. Retrieving operation configs for user {0} on site collection {1}. CheckPoint: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Retrieve only complete/butfailed operation configs

                List<OperationConfig> opsConfigs = GetOperationConfigsByDateRange(startDate, endDate, FarmIdFromSSR);

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "{0} operation config(s) retrieved for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    opsConfigs.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(),
                                                    checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Seed dictionary of full set guid to backup set time

                Dictionary<Guid, DateTime?> backupSetDateTimeMappings = new Dictionary<Guid, DateTime?>(opsConfigs.Count);
                // Maps each backup set GUID to its operation's start time in local time, or to
                // DateTime.MinValue when the start is unknown. Rows later read BackupSetDateTime
                // from here. Dictionary.Add throws on a repeated RequestBackupSetGuid, which ends
                // the whole search with a null table.
                opsConfigs.ForEach(cl =>
                                   backupSetDateTimeMappings.Add(cl.RequestBackupSetGuid,
                                                                 cl.StartDate.HasValue ? cl.StartDate.Value.ToLocalTime() : 
                                                                                         DateTime.MinValue));

                // Get the partial backup sets corresponding to the backup sets. Note that success is assumed; an
                // exception of some sort indicates otherwise.

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Loading partial backup set(s) for user {0} on site collection {1}. CheckPoint: {2} (Elapsed: {3})",
                                                    LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                List<Guid> desiredSetGuids = new List<Guid>(opsConfigs.Count);
                opsConfigs.ForEach(cl => desiredSetGuids.Add(cl.RequestBackupSetGuid));
                // Only sets behind operations inside the date range are loaded, so the search
                // never sees backups outside startDate to endDate.
                PartialBackupSetList synthesizedBackupSets = AppModel.GetManagementService().GetPartialBackupSets(desiredSetGuids);

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "{0} partial backup set(s) loaded for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    synthesizedBackupSets.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(),
                                                    checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Build the tokenized Xapian search string from the user search string if it is valid. Empty search string does returns empty string.
                // Failures subsequently result in no results being returned.

                string searchFilterSpec = null;
                // An invalid query leaves searchFilterSpec null, and the next check then skips
                // searching without recording an exception. LastException therefore cannot tell an
                // invalid query apart from a search with no hits.
                if (BackupSetSearcher.IsValidQueryString(searchText))
                    searchFilterSpec = BackupSetSearcher.PreProcessSearchQuery(searchText);

                // Both conditions must hold; with no partial backup sets, the searcher is never
                // constructed.
                if (synthesizedBackupSets.Count > 0 && !string.IsNullOrEmpty(searchFilterSpec))
                {
                    // Build the backup set collection containing all backing files within the desired OperationConfig range

                    using (BackupSetSearcher document = new BackupSetSearcher(synthesizedBackupSets))
                    {
                        // Restricts the searcher to document objects. The row loop below still
                        // keeps only results that resolve to a BackupSetPBFile.
                        document.ObjectFilter = SearchObjectFilter.Document;

                        // The searcher loads backup set objects through this callback. The
                        // callback routes each load through GetPartialBackupSetObject, so it takes
                        // the shared lock and uses this instance's farm connection.
                        document.GetBackupSetObjectHandler +=
                            ((Guid backupSetGuid, string backupSetRoot, Guid objectGuid) =>
                            {
                                return GetPartialBackupSetObject(backupSetGuid, backupSetRoot, objectGuid);
                            });

                        checkPointTime = DateTime.Now;
                        UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                            "Beginning search for '{0}' in backup sets for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                            searchFilterSpec, LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                            UlsLoggingSeverity.Informational);
                        // The acting user's login goes to the searcher together with the
                        // configured maximum result count. The check that follows treats reaching
                        // that count as a throttle hit.
                        List<SearchResult> results = document.Search(searchFilterSpec, ((SPPrincipal)ActAsUser).LoginName, SelfServiceSettings.SearchMaximumResultCountReturned);
                        checkPointTime = DateTime.Now;
                        UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                            "{0} search result(s) found for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                            results.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(),
                                                            checkPointTime.Subtract(startTime).ToString()),
                                                            UlsLoggingSeverity.Informational);
                        // Reaching the limit is only logged. The results already returned are
                        // still processed, and the caller is not told that they may be incomplete.
                        if (results.Count >= SelfServiceSettings.SearchMaximumResultCountReturned)
                        {
                            checkPointTime = DateTime.Now;
                            UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                                "Search throttle limit hit ({0} serialized object(s) returned; targeted limit = {1} objects) encountered for user {2} on site collection {3}. CheckPoint: {4} (Elapsed: {5})",
                                                                results.Count, SelfServiceSettings.SearchMaximumResultCountReturned, LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), 
                                                                checkPointTime.Subtract(startTime).ToString()), 
                                                                UlsLoggingSeverity.Informational);
                        }

                        // Process search results into display entries.

                        int rowIndex = 0;
                        // Built once per search and reused for every result. If building it fails
                        // it is null, and IsUrlMemberOfContextSiteCollection then returns false
                        // for every result, which gives an empty table.
                        List<SiteCollectionCoreInfo> currentSCComparisonList = BuildSiteCollectionListForWebApp();
                        // MaximumDownloadSize is in megabytes; for example, 50 gives 50 * 1024 *
                        // 1024 = 52,428,800 bytes. The arithmetic is uint, so a setting of 4096 or
                        // more does not fit in 32 bits.
                        uint maxEnabledClientSizeInBytes = (SelfServiceSettings.MaximumDownloadSize * 1024) * 1024;
                        checkPointTime = DateTime.Now;
                        UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                            "Processing search results for user {0} on site collection {1}. CheckPoint: {2} (Elapsed: {3})",
                                                            LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                            UlsLoggingSeverity.Informational);

                        foreach (SearchResult action in results)
                        {
                            // Apply our items that is in 'context' of being in the site collection browsing part of the tree.
                            // We could have documents from other site collections in backup set scope, but those entries are filtered out
                            // based on the 'context' site collection listing here.

                            string[] firstParentEntry = string.IsNullOrEmpty(action.AllParentIds) ? new string[0] : action.AllParentIds.Split(',')[0].Split(':');
                            // AllParentIds is read as comma-separated entries of the form type:id.
                            // Only the first entry is used, and its part after the colon is the
                            // container id: TypeA:id1,TypeB:id2 gives id1. An entry without a
                            // colon gives null.
                            string parentContainerId = firstParentEntry.Length > 1 ? firstParentEntry[1] : null;
                            // Results without ParentPath or ParentIds are dropped. The path is
                            // needed for the row, and ParentIds for the walk down to the file.
                            if (action.ParentPath != null && action.ParentIds != null)
                            {
                                // A result is kept when its parent path is inside the context site
                                // collection, or when the container id from AllParentIds matches
                                // that site collection as a GUID. Results from other site
                                // collections in the same backup set fail both tests.
                                if (IsUrlMemberOfContextSiteCollection(action.ParentPath, currentSCComparisonList) ||
                                    (parentContainerId != null && IsUrlMemberOfContextSiteCollection(parentContainerId, currentSCComparisonList)))
                                {
                                    // Build a work queue of child objects within the
                                    // indicated scope of the search result.

                                    PBSerializedObject currentSerializedObject = null;
                                    // The walk consumes the id chain by ref, so it works on a
                                    // local copy, and the search result keeps its full ParentIds.
                                    string remainingParentList = action.ParentIds;
                                    // The top-level object of a search result is cast to a list. A
                                    // result whose top-level object is another type throws
                                    // InvalidCastException, and the whole search returns null.
                                    BackupSetPBList currentList = (BackupSetPBList)action.TopLevelObject;
                                    // Follows the parent id chain from the list down to the
                                    // object; null means the chain did not resolve, and the result
                                    // is skipped.
                                    currentSerializedObject = GetSearchResultObjectRecurseList(currentList, ref remainingParentList);

                                    if (currentSerializedObject != null &&
                                        currentSerializedObject is BackupSetPBFile)
                                    {
                                        BackupSetPBFile currentBackupSetPBFile = (BackupSetPBFile)currentSerializedObject;

                                        // Test for whether item-level permissions are in effect; if so, check for whether the listed file is 'exposed'
                                        // to the current user on a permission basis (me:read). Permission includes permissions of the requestor, group membership,
                                        // group ownership, or Site Administrator.

                                        UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                                            "Evaluating search result from backup set ({2}) in document library '{3}' ({4}) for user {0} on site collection {1}.",
                                                                             ((SPPrincipal)_actAsUser).LoginName, LOG_SITE_URL, action.BackupSetGuid, currentList.Name, currentList.Id),
                                                                            UlsLoggingSeverity.Informational);

                                        // Library exposure is worked out first because files
                                        // without their own role assignments inherit it. It is
                                        // evaluated for each file result that reaches this point.
                                        bool isLibraryExposed = SecurityOps.AreLibraryContentsExposed(currentList, ActAsUser, action.BackupSetGuid, _securityTrackingSummary);
                                        bool isDownloadPermitted = false;

                                        // Files that inherit permissions take the library decision
                                        // directly. Only files with unique role assignments go
                                        // through the per-file check in
                                        // SecurityOps.AreFileContentsExposed.
                                        if (!currentBackupSetPBFile.HasUniqueRoleAssignments)
                                        {
                                            isDownloadPermitted = isLibraryExposed;
                                            UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                                                "(bypass SecurityOps) isDownloadPermitted = '{4}' for user {0} on site collection {1}. BackupSetPBFile: '{2}' (ListItem ID: {3}). Determination based on parent library permissions.",
                                                                                ((SPPrincipal)_actAsUser).LoginName, LOG_SITE_URL, currentBackupSetPBFile.Name, currentBackupSetPBFile.ListItemUniqueId, isDownloadPermitted),
                                                                                UlsLoggingSeverity.Informational);
                                        }
                                        else
                                        {
                                            isDownloadPermitted = SecurityOps.AreFileContentsExposed(currentBackupSetPBFile, currentList, action.BackupSetGuid, _actAsUser, _securityTrackingSummary);
                                        }

                                        if (isDownloadPermitted)
                                        {
                                            // Note that the ParentPath is going to be the authority reported
                                            // as the fully qualified URL, not the URL used in the
                                            // user's browser. Substitute into working then 
                                            // add to the table.

                                            string modifiedParentPath = action.ParentPath.Replace(new Uri(action.ParentPath).Authority, baseUrl);

                                            // Rows are filled by column position, in the order set
                                            // by BuildEmptyResultsDataTable. RowKey counts only
                                            // the rows actually added, so keys run 0, 1, 2 across
                                            // the whole table.
                                            DataRow workingRow = workingDataTable.NewRow();
                                            workingRow[0] = rowIndex;
                                            workingRow[1] = currentSerializedObject.Name;
                                            workingRow[2] = modifiedParentPath;
                                            // The searched sets were requested by the same GUIDs
                                            // that seeded the dictionary. A result from any other
                                            // set would throw KeyNotFoundException here and end
                                            // the search with null.
                                            workingRow[3] = backupSetDateTimeMappings[action.BackupSetGuid];
                                            workingRow[4] = action.BackupSetGuid;       // Full set GUID
                                            workingRow[5] = currentSerializedObject.Id; // The file GUID
                                            workingRow[6] = action.TopLevelObject.Id;   // Parent node or list GUID
                                            // IsOversize compares the file's Length with the byte
                                            // limit computed above. An oversize row is still
                                            // added; the flag only marks it.
                                            workingRow[7] = currentBackupSetPBFile.Length > maxEnabledClientSizeInBytes;
                                            workingDataTable.Rows.Add(workingRow);
                                            rowIndex++;
                                        }
                                    }
                                }
                            }
                        }

                        // Final operation entry

                        checkPointTime = DateTime.Now;
                        UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                            "DataTable with {0} row(s) constructed for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                            workingDataTable.Rows.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                            UlsLoggingSeverity.Informational);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the searcher or from a permission check,
                // discards the rows built so far; the method then returns null.
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during ExecuteBackupSetSearch for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
                workingDataTable = null;
            }

            return workingDataTable;
        }

        /// <summary>
        /// The repository connection string of a node that the search of this site's content database backups finds
        /// under the given name within the date range, as the server holds it; null when the search finds no such node.
        /// </summary>
        public string GetCdbNodeConnectionString(string itemName, string nodeUrl, DateTime startDate, DateTime endDate)
        {
            // The item name is escaped and anchored, so it matches only the whole name, literally:
            // a.b becomes ^a\.b$ and matches neither aXb nor a.bc. The Default zone response URL
            // is passed as baseUrl, so only databases with an equal alternate access mapping are
            // searched.
            DataTable found = ExecuteBackupSetSearchForCdb("^" + Regex.Escape(itemName) + "$", startDate, endDate,
                SPContext.Current.Web.Site.WebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri);
            // Rows are compared on SpNodeUrl, which ExecuteBackupSetSearchForCdb fills with the
            // found node's Id; the first equal row wins.
            DataRow node = (found == null) ? null : found.Rows.Cast<DataRow>()
                .FirstOrDefault(row => row[ResultsDataColumns.SpNodeUrl.ToString()].ToString() == nodeUrl);
            // The returned text is the Metadata column. ExecuteBackupSetSearchForCdb fills it with
            // EncryptionHelper.QuickEncrypt of the metadata's connection string, so callers
            // receive that encrypted form.
            return (node == null) ? null : node[ResultsDataColumns.Metadata.ToString()].ToString();
        }

        /// <summary>
        /// Returns one row per node whose name matches the regular expression. The flow runs from
        /// content database backup operations in the date range, to their content trees, to those
        /// with an alternate access mapping equal to baseUrl, to those listing the current site
        /// collection. A granular search then runs per matching site collection node. Unlike the
        /// other search methods, a caught exception leaves the table with the rows added so far
        /// rather than null.
        /// </summary>
        public DataTable ExecuteBackupSetSearchForCdb(string regex, DateTime startDate, DateTime endDate, string baseUrl)
        {
            DataTable workingDataTable = BuildSpContentDataTable();

            try
            {
                // Retrieve only complete/butfailed operation configs

                List<OperationConfig> opsConfigs = GetOperationConfigsByDateRange(startDate, endDate, FarmIdFromSSR, true);
                List<Guid> desiredSetGuids = new List<Guid>(opsConfigs.Count);
                // Content database backups are keyed by OperationGuid here, while the partial
                // backup set methods use RequestBackupSetGuid.
                opsConfigs.ForEach(cl => desiredSetGuids.Add(cl.OperationGuid));

                // Get content tree for the CDB Configuration
                IList<KeyValuePair<SpContentMetadata, SpContentTree>> contentTree = AppModel.GetManagementService().GetCdbPartialBackupSets(desiredSetGuids);
                // A content tree is kept when an alternate access mapping URL of its database
                // equals baseUrl, ignoring case and trailing slashes (see UrlsAreEqual). The tree
                // is added once for every mapping URL that matches.
                IList<KeyValuePair<SpContentMetadata, SpContentTree>> AllBackupSets = new List<KeyValuePair<SpContentMetadata, SpContentTree>>();
                foreach (KeyValuePair<SpContentMetadata, SpContentTree> metadataTree in contentTree)
                {
                    IList<string> Alt = AppModel.GetManagementService().GetContentDatabaseAamInfo(metadataTree.Key);
                    foreach (string aam in Alt)
                    {
                        if (UrlsAreEqual(baseUrl, aam))
                        {
                            AllBackupSets.Add(metadataTree);
                        }
                    }
                }

                // The current site collection is identified by its server-relative URL. Below, it
                // is compared by exact, case-sensitive string equality with the backup's site
                // collection URLs and with each node's resolved URL.
                string currentServerRelativeUrl = SPContext.Current.Site.ServerRelativeUrl.ToString();
                string site = SPContext.Current.Site.Url;
                // Host-named site collections are matched by host name instead (see
                // IsValidForSearch). This keeps path-based and host-named site collections that
                // share a content database apart.
                bool hostNamed = SPContext.Current.Site.HostHeaderIsSiteName;
                foreach (KeyValuePair<SpContentMetadata, SpContentTree> backupSet in AllBackupSets)
                {
                    List<string> backupSetUrls = AppModel.GetManagementService().GetSiteCollectionsUrls(backupSet.Key, GetFarmId());
                    if (IsUrlPartOfBackupSet(currentServerRelativeUrl, backupSetUrls))
                    {                        
                        // Sub-nodes of the tree root are the site collection candidates. The loop
                        // runs over a copied list rather than the tree's own collection.
                        List<SpContentNode> siteCollectionsList = new List<SpContentNode>(backupSet.Value.Root.SubNodes);
                        // RowKey restarts at 0 for each backup set, so keys repeat when several
                        // content database backups match.
                        int rowIndex = 0;
                        foreach (var siteCollection in siteCollectionsList)
                        {
                            if (IsValidForSearch(hostNamed, site, siteCollection))
                            {
                                // The node's server-relative URL is resolved by the management
                                // service once per candidate node, using the local farm id rather
                                // than the cached farm id.
                                string currentSiteUrl = AppModel.GetManagementService().GetSiteUrl(siteCollection, backupSet.Key, GetFarmId());
                                // Both conditions must hold: the node must be flagged as a site
                                // collection, and it must resolve exactly to the current
                                // server-relative URL.
                                if (siteCollection.IsSiteCollection && currentSiteUrl == currentServerRelativeUrl)
                                {
                                    //Search for the results
                                    SpContentTree resultTree = backupSet.Value;
                                    SpContentNode nodeToSearch = siteCollection;
                                    List<string> idsToSearch = new List<string>();
                                    idsToSearch.Add(siteCollection.Id);
                                    SpContentMetadata cmd = backupSet.Key;
                                    // Blocks while the granular search runs on the management
                                    // service, polling every five seconds. A failure there is
                                    // rethrown and lands in the catch below, with the rows
                                    // gathered so far kept.
                                    resultTree = GetSearchResults(nodeToSearch, cmd, regex, startDate, endDate);
                                    //Get Backup set date
                                    OperationConfig currentOperation = AppModel.GetManagementService().GetOperation(backupSet.Key.Id);
                                    // The operation is looked up by the metadata Id, and its start
                                    // time in local time becomes the row's BackupSetDateTime.
                                    // DateTime.MinValue is used when the start is unknown.
                                    DateTime currentDateTimeConfig = currentOperation.StartDate.HasValue ?
                                                                     currentOperation.StartDate.Value.ToLocalTime() :
                                                                     DateTime.MinValue;
                                    if (resultTree != null)
                                    {
                                        foreach (var siteNode in resultTree.Root.SubNodes)
                                        {
                                            // The node Id is treated as a path here: its first
                                            // segment and the display name are stripped by
                                            // PaserParentServerPath.
                                            string parentNodePath = PaserParentServerPath(siteNode.Id, siteNode.DisplayName);
                                            // The parent path is the site collection URL, then the
                                            // trimmed node path, then a trailing slash.
                                            string parentPath = string.Format("{0}/{1}/", site, parentNodePath);
                                            DataRow workingRow = workingDataTable.NewRow();
                                            workingRow[0] = rowIndex;
                                            workingRow[1] = siteNode.DisplayName;
                                            // Column 8 holds the backup's connection string,
                                            // encrypted with EncryptionHelper.QuickEncrypt, and
                                            // column 9 holds the node Id.
                                            // GetCdbNodeConnectionString reads these two columns
                                            // back.
                                            workingRow[8] = EncryptionHelper.QuickEncrypt(cmd.ToConnectionString());
                                            workingRow[9] = siteNode.Id;
                                            workingRow[2] = parentPath;
                                            workingRow[3] = currentDateTimeConfig;
                                            workingRow[4] = Guid.NewGuid();                                    // Full Set GUid Not present for cdb
                                            workingRow[5] = Guid.NewGuid();                                    // The file GUID that is not know until search is over
                                            workingRow[6] = Guid.NewGuid();                                    // Parent node or list GUID that is not know until search is over
                                            // Content database rows carry no size, so IsOversize
                                            // is false for each of them.
                                            workingRow[7] = false;
                                            workingDataTable.Rows.Add(workingRow);
                                            rowIndex++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // The log line carries only the regex; the exception detail is kept in
                // LastException.
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Error recoverting the search results for the regex '{0}'.",
                                                    regex), 
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
            }
            return workingDataTable;
        }

        /// <summary>
        /// Runs one granular search for regex below sourceNode and returns the result tree. It
        /// returns null when an argument is missing or empty, when the heartbeat gives up, or when
        /// the result cannot be fetched. Unlike the public methods, it logs any exception and
        /// rethrows it.
        /// </summary>
        private SpContentTree GetSearchResults(SpContentNode sourceNode, SpContentMetadata metadata, string regex, DateTime startDate, DateTime endDate)
        {
            SpContentTree result = null;
            try
            {
                if (!string.IsNullOrEmpty(regex)
                    && metadata != null
                    && sourceNode != null)
                {
                    Guid farmId = GetFarmId();
                    // The farm id comes from the local farm through GetFarmId. The time window
                    // limits the search to the same date range as the operation lookup.
                    GranularSearch gSearch = new GranularSearch(regex, metadata, sourceNode, farmId, false) 
                    { 
                        StartTimeParameter = startDate,
                        EndTimeParameter = endDate
                    };

                    // The search is submitted and then polled: the result is read only after the
                    // heartbeat reports the search finished.
                    AppModel.GetManagementService().SubmitSearchOperation(gSearch);
                    if (GranularSearchHeartBeat(gSearch.Id, farmId))
                    {
                        result = GetGranularSearchResults(gSearch.Id, farmId);
                    }
                }
            }
            catch (Exception)
            {
                string errorMessage = string.Format("The management service has not responded the last 20 attempts of the heartbeat. Stopping the Granular Search for the text '{0}'.",
                                regex);
                UlsOps.Log.WriteLog(LOG_CATEGORY, errorMessage, UlsLoggingSeverity.Exception);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Polls every five seconds until the service reports the search finished. The retry
        /// counter counts only consecutive failed polls, because a successful poll resets it to 0.
        /// The twentieth failure in a row ends the wait with false, after about 100 seconds of
        /// sleeping. Successful polls that report the search unfinished keep the loop running.
        /// </summary>
        private bool GranularSearchHeartBeat(Guid granularSearchId, Guid farmId)
        {
            bool result = false;
            int retry = 0;

            while (!result)
            {
                try
                {
                    // The sleep comes before the first poll, so even a search that has already
                    // finished costs five seconds.
                    Thread.Sleep(5000);
                    result = AppModel.IsGranularSearchFinished(granularSearchId, farmId);
                    retry = 0;
                }
                catch(Exception)
                {
                    retry++;
                    if (retry == 20)
                    {
                        string message = string.Format("The management service has not responded the last 20 attempts of the heartbeat. Stopping the granular search.");
                        UlsOps.Log.WriteLog(LOG_CATEGORY, message, UlsLoggingSeverity.Exception);
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Fetches the finished search's tree with up to 20 attempts, five seconds apart. No sleep
        /// follows the last attempt, so the total wait is at most 19 * 5 = 95 seconds. After 20
        /// failures it returns null, which ExecuteBackupSetSearchForCdb treats as no matches.
        /// </summary>
        private SpContentTree GetGranularSearchResults(Guid granularSearchId, Guid farmId)
        {
            SpContentTree result = null;
            int retries = 0;
            while (retries < 20)
            {
                try
                {
                    result = AppModel.GetGranularSearchResult(granularSearchId, farmId);
                    break;
                }
                catch (Exception)
                {
                    string message = string.Format("Not able to recover the granular search result. Waiting for 5 seconds until the next attempt.");
                    UlsOps.Log.WriteLog(LOG_CATEGORY, message, UlsLoggingSeverity.Exception);
                    retries++;
                    if (retries < 20)
                        Thread.Sleep(5000);
                }
            }
            return result;
        }

        /// <summary>
        /// Compares two URLs ignoring trailing slashes and case, under the current culture; a value
        /// ending in one or more slashes equals the same value without them. Two nulls compare
        /// equal, a null and a non-null do not. Each call writes a Warning-level log line with both
        /// values.
        /// </summary>
        private bool UrlsAreEqual(string urlA, string urlB)
        {
            urlA = urlA != null ? urlA.TrimEnd('/') : urlA;
            urlB = urlB != null ? urlB.TrimEnd('/') : urlB;
            UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                "SSR - Urls Are Equal {0} {1}", 
                urlA, urlB), 
                UlsLoggingSeverity.Warning);
            return string.Equals(urlA, urlB, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Turns a node path into its parent path without the first segment. For /a/b/c/file.txt
        /// with fileName file.txt, the lazy pattern /.*?/ matches /a/, and removing it leaves
        /// b/c/file.txt. Removing the file name leaves b/c/, and cutting at the last slash gives
        /// b/c. Null or empty input is returned unchanged.
        /// </summary>
        private static string PaserParentServerPath(string url, string fileName)
        {
            if (string.IsNullOrEmpty(url))
                return url;
            // Remove leading '/' till '/.*?/'
            string firstSlash = "/.*?/";
            // The match is taken on the HTML-encoded text but removed from the raw text, so a
            // first segment that encoding changes is not found and stays. A url without two
            // slashes gives an empty match, and Replace with an empty old value throws
            // ArgumentException.
            Match match = Regex.Match(
                                SPHttpUtility.HtmlEncode(url),
                                firstSlash);

            string parentUrl = url.Replace(match.Value, string.Empty)
                                  .Replace(fileName, string.Empty);
            // The cut happens only when the last slash is past index 0, so a remaining path such
            // as /x keeps its leading slash.
            if (parentUrl.LastIndexOf('/') > 0)
                parentUrl = parentUrl.Remove(parentUrl.LastIndexOf('/'));
            return parentUrl;
        }

        /// <summary>
        /// Decides whether a site collection node of a content database backup can be the context
        /// site collection. For a path-based context, only nodes without a host-named URL qualify.
        /// For a host-named context, only nodes whose host-named URL is the host of siteUrl
        /// qualify.
        /// </summary>
        private static bool IsValidForSearch(bool isHostNamedSC, string siteUrl, SpContentNode siteCollection)
        {            
            if (!isHostNamedSC)
            {
                return string.IsNullOrEmpty(siteCollection.HostNamedSiteUrl);
            }
            else
            {
                if (string.IsNullOrEmpty(siteCollection.HostNamedSiteUrl))
                    return false;

                // The pattern skips the scheme up to //, then requires the escaped host name
                // followed by a colon, a slash or the end. For host hostA, a site URL containing
                // hostA:8080 or hostA/ matches, while hostAB does not. Matching is case-sensitive.
                string hostNamedRegex = string.Format(
                                             "^.*?//{0}(?=[:/]|$)",
                                             Regex.Escape(siteCollection.HostNamedSiteUrl));
                UlsOps.Log.WriteLog(
                    "ManagementServiceInteractions:", 
                    string.Format(    "SSR - IsValidForSearch {0} {1}", 
                                      siteUrl, hostNamedRegex),
                                      UlsLoggingSeverity.Warning);
                return Regex.Match(siteUrl, hostNamedRegex).Success;
            }
        }

        /// <summary>
        /// Matches selected backup sets to operation configs and executes a browse lookup needed to refresh
        /// a CrawlerData row in the base access web part. Backup sets are reexpanded into Xapian collections
        /// required for traversal and lookup of children of a parent node. 
        /// 
        /// Note that the returned DataTable has bearing for operations update/refresh of an existing crawler 
        /// database (delete and refresh new contents if present), but does not honor the access web part row
        /// context.
        /// 
        /// Only complete or butfailed operation configs are candidates for reload.
        /// </summary>
        public DataTable ExecuteBrowseLookup(List<int> uiNodeIds, DateTime startDate, DateTime endDate)
        {
            // Lists the files directly inside each folder or library named by the given node ids,
            // one row per file the acting user may download. ItemParentPath is left empty on every
            // row.
            DataTable workingDataTable = BuildEmptyResultsDataTable();
            try
            {
                // Start timing the overall operation for Diagnostic Logging purposes

                DateTime startTime = DateTime.Now, checkPointTime = startTime;
                UlsOps.Log.WriteLog(LOG_CATEGORY,string.Format(
                                                    "ExecuteBrowseLookup commencing. Retrieving persisted backing objects for {0} uiNode(s) for user {1} on site collection {2}. CheckPoint: {3}",
                                                    uiNodeIds.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Retrieve all known backing objects with IDs matching those submitted

                var backingObjects = RetrievePersistedTreeNodeBackingObjects(uiNodeIds);

                // Qualified backing objects retrieved; proceed to breakout unique backup sets with like (parent) backing
                // objects. Note that all persisted backing objects and collated backup sets are needed at the partial backup
                // level to extract additional meta information for the tree node in question.
                //
                // The indices of the GUID array seeding the PartialBackupSetList is aligned to the index of the backingObjects
                // array that are aggregated into each backup set.

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "{0} backing object(s) loaded for user {1} on site collection {2}. Proceeding to retrieve partial backup sets. CheckPoint: {3} (Elapsed: {4})",
                                                    backingObjects.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Distinct GUIDs make each backup set load once, even when several nodes come from
                // it; partialBackupSets is then indexed by GUID for each node.
                List<Guid> desiredSetGuids = new List<Guid>(backingObjects.Select<TreeNodeBackingObject,Guid>(bo => bo.BackupSetGuid).Distinct<Guid>());
                PartialBackupSetList partialBackupSets = AppModel.GetManagementService().GetPartialBackupSets(desiredSetGuids);

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "{0} partial backup set(s) loaded for user {1} on site collection {2}. Now retrieving associated operation configs. CheckPoint: {3} (Elapsed: {4})",
                                                    partialBackupSets.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Retrieve only complete/butfailed operation configs matching the desired set GUIDs

                List<OperationConfig> opsConfigs = GetOperationConfigsByDateRange(startDate, endDate, FarmIdFromSSR);

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "{0} operation config(s) loaded for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    opsConfigs.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(),
                                                    checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Seed dictionary of full set guid to backup set time

                Dictionary<Guid, DateTime?> backupSetDateTimeMappings = new Dictionary<Guid, DateTime?>(opsConfigs.Count);
                // Operation configs are searched by date range, not by the nodes' backup sets. A
                // node whose backup set lies outside startDate to endDate makes the lookup at row
                // creation throw KeyNotFoundException, and the whole call returns null.
                opsConfigs.ForEach(cl => 
                                   backupSetDateTimeMappings.Add(cl.RequestBackupSetGuid, 
                                                                 cl.StartDate.HasValue ? cl.StartDate.Value.ToLocalTime() :
                                                                                         DateTime.MinValue));

                // Backup sets and backing objects are in place. Rebuild the newly
                // expanded backup sets into Xapian collections and collate the children
                // of each qualified backing object, appending into the return list.

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Beginning load of {0} serialized object(s) for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    backingObjects.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Browse lookup business logic.

                bool throttledLimitReached = false;
                // The throttle counts rows across all nodes: once cumulativeEntries reaches
                // BrowseMaximumResultCountReturned, the file loop stops and then the node loop.
                // With a limit of 3 and two nodes of 2 permitted files each, the second node
                // contributes one row.
                int maxEntriesPermitted = SelfServiceSettings.BrowseMaximumResultCountReturned;
                int cumulativeEntries = 0;
                uint maxEnabledClientSizeInBytes = (SelfServiceSettings.MaximumDownloadSize * 1024) * 1024;
                for(int i = 0; i < backingObjects.Count; i++)
                {
                    TreeNodeBackingObject obj = backingObjects[i];
                    // A backing object's container GUID names a list; a node whose object is
                    // missing or is not a BackupSetPBList adds no rows.
                    PartialBackupSet backupSet = partialBackupSets[obj.BackupSetGuid];
                    PBSerializedObject serializedObject = GetPartialBackupSetObject(backupSet.BackupSetGuid, backupSet.BackupSetRoot, obj.ContainerGuid);
                    if (serializedObject != null &&
                        serializedObject is BackupSetPBList)
                    {
                        BackupSetPBList containerList = (BackupSetPBList)serializedObject;
                        List<string> currentFolderPaths = obj.ItemPath;

                        // Test for whether item-level permissions are in effect; if so, check for whether the listed file is 'exposed'
                        // to the current user on a permission basis (me:read). Permission includes permissions of the requestor, group membership,
                        // group ownership, or Site Administrator.

                        UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                            "Evaluating item-level permissions for backup set '{2}' ({3}) on document library '{4}' ({5}) for user {0} on site collection {1}.",
                                                            ((SPPrincipal)_actAsUser).LoginName, LOG_SITE_URL, backupSet.BackupSetDirectoryName,
                                                            backupSet.BackupSetGuid, containerList.Name, containerList.Id),
                                                            UlsLoggingSeverity.Informational);

                        // Computed once per node and reused for every file in the folder that has
                        // no unique role assignments.
                        bool isLibraryExposed = SecurityOps.AreLibraryContentsExposed(containerList, ActAsUser, backupSet.BackupSetGuid, _securityTrackingSummary);

                        // Walk the folder path of the backing object down to the folder whose files are listed.

                        BackupSetPBFolder consumedLevelFolder = containerList.RootFolder;
                        // ItemPath holds folder names from the library root downwards, and each
                        // step takes the first subfolder with that exact name. A missing name
                        // makes the node add no rows, rather than falling back to a parent folder.
                        // A null ItemPath lists the root folder.
                        if (currentFolderPaths != null)
                        {
                            foreach(string folderPath in currentFolderPaths)
                            {
                                BackupSetPBFolder nextFolder = consumedLevelFolder.SubFolders.FirstOrDefault(wf => wf.Name == folderPath) as BackupSetPBFolder;
                                if (nextFolder == null)
                                {
                                    consumedLevelFolder = null;
                                    break;
                                }
                                else
                                    consumedLevelFolder = nextFolder;
                            }
                        }

                        // Only files directly in the reached folder are listed; subfolders become
                        // tree nodes in GetPBObjectChildren.
                        if (consumedLevelFolder != null &&
                            consumedLevelFolder.Files != null &&
                            consumedLevelFolder.Files.Count > 0)
                        {
                            int j = 0;
                            foreach (BackupSetPBFile currentBackupSetPBFile in consumedLevelFolder.Files)
                            {
                                // Test for whether item-level permissions are in effect; if so, check for whether the listed file is 'exposed'
                                // to the current user on a permission basis (me:read). Permission includes permissions of the requestor, group membership,
                                // group ownership, or Site Administrator.

                                bool isDownloadPermitted = false;

                                if (!currentBackupSetPBFile.HasUniqueRoleAssignments)
                                {
                                    isDownloadPermitted = isLibraryExposed;
                                    UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                                        "(bypass SecurityOps) isDownloadPermitted = '{4}' for user {0} on site collection {1}. BackupSetPBFile: '{2}' (ListItem ID: {3}). Determination based on parent library permissions.",
                                                                        ((SPPrincipal)_actAsUser).LoginName, LOG_SITE_URL, currentBackupSetPBFile.Name, currentBackupSetPBFile.ListItemUniqueId, isDownloadPermitted),
                                                                        UlsLoggingSeverity.Informational);
                                }
                                else
                                {
                                    isDownloadPermitted = SecurityOps.AreFileContentsExposed(currentBackupSetPBFile, containerList, backupSet.BackupSetGuid, _actAsUser, _securityTrackingSummary);
                                }

                                if (isDownloadPermitted)
                                {
                                    DataRow workingRow = workingDataTable.NewRow();
                                    // RowKey restarts at 0 for each node, so keys repeat when
                                    // several nodes are looked up together.
                                    workingRow[0] = j;
                                    workingRow[1] = currentBackupSetPBFile.Name;
                                    workingRow[2] = string.Empty; //TreePath,
                                    // TopLevelObjectGuid holds the library Id and ItemGuid holds
                                    // the file Id. GetFileFromBackupSet takes such a pair: it
                                    // loads the top-level object and selects the item inside it.
                                    workingRow[3] = backupSetDateTimeMappings[backupSet.BackupSetGuid];
                                    workingRow[4] = backupSet.BackupSetGuid;
                                    workingRow[5] = currentBackupSetPBFile.Id;
                                    workingRow[6] = containerList.Id;
                                    workingRow[7] = currentBackupSetPBFile.Length > maxEnabledClientSizeInBytes;

                                    workingDataTable.Rows.Add(workingRow);

                                    j++;
                                    cumulativeEntries++;
                                    throttledLimitReached = cumulativeEntries >= maxEntriesPermitted;

                                    if (throttledLimitReached)
                                        break;
                                }
                            }
                        }
                    }

                    // Checked after each node so that the outer loop stops as well; without it,
                    // the next node would add at least one more row past the limit.
                    if (throttledLimitReached)
                    {
                        checkPointTime = DateTime.Now;
                        UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                            "Browse throttle limit of {0} serialized object(s) encountered for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                            maxEntriesPermitted, LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                            UlsLoggingSeverity.Informational);
                        break;
                    }
                }

                // Final operation entry

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Serialized objects processed into {0} DataTable row(s) for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    workingDataTable.Rows.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);
            }
            catch (Exception ex)
            {
                // A failure anywhere, including a positive node id missing from the backing
                // dictionary, discards all rows, and the method returns null.
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during ExecuteBrowseLookup for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
                workingDataTable = null;
            }

            return workingDataTable;
        }

        /// <summary>
        /// Executes a browse lookup over the content database backup nodes behind the submitted UI nodes,
        /// returning the sites and lists found below each parent node.
        /// </summary>
        public DataTable ExecuteBrowseLookupForCdb(List<int> uiNodeIds, DateTime startDate, DateTime endDate)
        {
            // Rows come only from backing objects whose content node is a parent node; the others
            // are skipped without a log entry. Each such node is expanded through
            // AppModel.LoadNode.
            DataTable workingDataTable = BuildSpContentDataTable();
            try
            {
                // Retrieve all known backing objects with IDs matching those submitted
                var backingObjects = RetrievePersistedTreeNodeBackingObjects(uiNodeIds);
                foreach (TreeNodeBackingObject nodeInfo in backingObjects)
                {
                    SpContentNode folderNodeInfo = nodeInfo.spContentNode;
                    if (folderNodeInfo != null && folderNodeInfo.IsParentNode)
                    {
                        // The stored metadata tells LoadNode which content database backup to
                        // read; the local farm id is passed with it.
                        List<SpContentNode> backupSetContent = AppModel.LoadNode(new LoadSpNodeOptions(folderNodeInfo, nodeInfo.spContentMetadata), GetFarmId());
                        if (backupSetContent != null)
                        {
                            int nodeIndex = 0;
                            // One operation lookup per parent node gives every row from that node
                            // the same backup time.
                            OperationConfig currentOperation = AppModel.GetManagementService().GetOperation(nodeInfo.spContentMetadata.Id);
                            DateTime currentDateTimeConfig = currentOperation.StartDate.HasValue ?
                                                             currentOperation.StartDate.Value.ToLocalTime() :
                                                             DateTime.MinValue;
                            foreach (SpContentNode spnodeContent in backupSetContent)
                            {
                                // Only sites and lists become rows; a child of any other SpType is
                                // skipped.
                                if (spnodeContent.SpType == SpContentType.Site || spnodeContent.SpType == SpContentType.List)
                                {
                                    DataRow workingRow = workingDataTable.NewRow();
                                    workingRow[0] = nodeIndex;
                                    workingRow[1] = spnodeContent.DisplayName;
                                    workingRow[8] = EncryptionHelper.QuickEncrypt(nodeInfo.spContentMetadata.ToConnectionString());
                                    workingRow[9] = spnodeContent.Id;
                                    workingRow[2] = string.Empty; //TreePath
                                    workingRow[3] = currentDateTimeConfig;
                                    workingRow[4] = Guid.NewGuid();                 // Full Set GUid Not present for cdb
                                    workingRow[5] = Guid.NewGuid();                 // The file GUID that is not know until search is over
                                    workingRow[6] = Guid.NewGuid();                 // Parent node or list GUID that is not know until search is over
                                    workingRow[7] = false;
                                    workingDataTable.Rows.Add(workingRow);
                                    nodeIndex++;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during ExecuteBrowseLookup for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
                // On failure null is returned, even if some rows were already added.
                workingDataTable = null;
            }

            return workingDataTable;
        }

        /// <summary>
        /// This method gets the child site collection nodes so they can be represented
        /// above the site collections in the web application.
        /// </summary>
        /// <param name="uiNodeIds"></param>
        /// <returns></returns>
        public List<BackupTreeNodeInfo> GetChildSiteCollectionNodesFromCdb(List<int> uiNodeIds)
        {
            // Each child found is persisted as a new backing object, and its id becomes the
            // returned node's id. The list is therefore only usable together with the same view
            // state.
            List<BackupTreeNodeInfo> returnSites = new List<BackupTreeNodeInfo>();
            try
            {
                DateTime startTime = DateTime.Now, checkPointTime = startTime;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "GetChildSiteCollectionNodes commencing. Retrieving persisted backing objects for {0} uiNode(s) for user {1} on site collection {2}. CheckPoint: {3}",
                                                    uiNodeIds.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString()),
                                                    UlsLoggingSeverity.Informational);
                // Retrieve all known backing objects with IDs matching those submitted
                var backingObjects = RetrievePersistedTreeNodeBackingObjects(uiNodeIds);

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "{0} backing object(s) loaded for user {1} on site collection {2}. Proceeding to retrieve partial backup sets. CheckPoint: {3} (Elapsed: {4})",
                                                    backingObjects.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);
                // Collate the children of each backing object, appending into the return list.

                for (int i = 0; i < backingObjects.Count; i++)
                {
                    TreeNodeBackingObject currentBackupObject = backingObjects[i];
                    // A null backing object, which comes from an id of 0 or less, is skipped. An
                    // unknown positive id throws KeyNotFoundException, and the method returns
                    // null.
                    if (currentBackupObject != null)
                    {
                        // GetCdbObjectChildren catches its own failures and returns what it built,
                        // so one failing node does not stop the others; the failure is still kept
                        // in LastException.
                        List<BackupTreeNodeInfo> childNodes = GetCdbObjectChildren(
																	currentBackupObject.spContentNode,
																	currentBackupObject.ItemPath,
																	currentBackupObject.spContentMetadata);
                        if (childNodes.Count > 0)
                        {
                            returnSites.AddRange(childNodes);
                            UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                "{0} child nodes added for backingObject {1} associated with backup set folder \"{2}\" for processing of site collection {3}.",
                                childNodes.Count, backingObjects[i].ItemId, backingObjects[i].spContentNode.DisplayName, LOG_SITE_URL),
                                UlsLoggingSeverity.Informational);
                        }
                        else UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                "No child nodes added for backingObject {0} associated with backup set folder \"{1}\" for processing of site collection {2}.",
                                backingObjects[i].ItemId, backingObjects[i].spContentNode.DisplayName, LOG_SITE_URL),
                                UlsLoggingSeverity.Informational);
                    }
                }
                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Serialized objects processed into {0} childNodes item(s) for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    returnSites.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during GetChildSiteCollectionNodes for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
                returnSites = null;
            }

            return returnSites;
        }

        /// <summary>
        /// This method gets the child site collection nodes so they can be represented
        /// above the site collections in the web application.
        /// </summary>
        public List<BackupTreeNodeInfo> GetChildSiteCollectionNodes(List<int> uiNodeIds)
        {
            // Partial backup set counterpart of GetChildSiteCollectionNodesFromCdb. Each node's
            // container object is read from its backup set, and GetPBObjectChildren turns its
            // child webs, libraries or folders into newly persisted nodes.
            List<BackupTreeNodeInfo> returnSites = new List<BackupTreeNodeInfo>();
            try
            {
                DateTime startTime = DateTime.Now, checkPointTime = startTime;
                UlsOps.Log.WriteLog(LOG_CATEGORY,string.Format(
                                                    "GetChildSiteCollectionNodes commencing. Retrieving persisted backing objects for {0} uiNode(s) for user {1} on site collection {2}. CheckPoint: {3}",
                                                    uiNodeIds.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Retrieve all known backing objects with IDs matching those submitted

                var backingObjects = RetrievePersistedTreeNodeBackingObjects(uiNodeIds);

                // Qualified backing objects retrieved; proceed to breakout unique backup sets with like (parent) backing
                // objects. Note that all persisted backing objects and collated backup sets are needed at the partial backup
                // level to extract additional meta information for the tree node in question.
                //
                // The indices of the GUID array seeding the PartialBackupSetList is aligned to the index of the backingObjects
                // array that are aggregated into each backup set.

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "{0} backing object(s) loaded for user {1} on site collection {2}. Proceeding to retrieve partial backup sets. CheckPoint: {3} (Elapsed: {4})",
                                                    backingObjects.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Nodes that share a backup set cause a single load of it, because the GUID list
                // is made distinct first.
                List<Guid> desiredSetGuids = new List<Guid>(backingObjects.Select<TreeNodeBackingObject, Guid>(bo => bo.BackupSetGuid).Distinct<Guid>());
                PartialBackupSetList partialBackupSets = AppModel.GetManagementService().GetPartialBackupSets(desiredSetGuids);

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "{0} partial backup set(s) loaded for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    partialBackupSets.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Backup sets and backing objects are in place. Rebuild the newly
                // expanded backup sets into Xapian collections and collate the children
                // of each qualified backing object, appending into the return list.

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Beginning load of {0} serialized object(s) for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    backingObjects.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                for (int i = 0; i < backingObjects.Count; i++)
				{
                    TreeNodeBackingObject currentBackupObject = backingObjects[i];
                    PartialBackupSet sourceBackupSet = partialBackupSets[currentBackupObject.BackupSetGuid];
                    PBSerializedObject backupSetObject = GetPartialBackupSetObject(sourceBackupSet.BackupSetGuid, sourceBackupSet.BackupSetRoot, currentBackupObject.ContainerGuid);
                    // A container object that cannot be read adds no children, and its node is
                    // skipped without a log entry.
                    if (backupSetObject != null)
                    {
                        // ItemPath is passed so that a folder node continues at the folder it
                        // stands for, not at the library root.
                        List<BackupTreeNodeInfo> childNodes = GetPBObjectChildren(backupSetObject, currentBackupObject.ItemPath, sourceBackupSet);
                        if (childNodes.Count > 0)
                        {
                            returnSites.AddRange(childNodes);
                            UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                "{0} child nodes added for backingObject {1} associated with backup set folder \"{2}\" for processing of site collection {3}.",
                                childNodes.Count, backingObjects[i].ItemId, sourceBackupSet.BackupSetDirectoryName, LOG_SITE_URL),
                                UlsLoggingSeverity.Informational);
                        }
                        else UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                "No child nodes added for backingObject {0} associated with backup set folder \"{1}\" for processing of site collection {2}.",
                                backingObjects[i].ItemId, sourceBackupSet.BackupSetDirectoryName, LOG_SITE_URL),
                                UlsLoggingSeverity.Informational);
                    }
                }

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Serialized objects processed into {0} childNodes item(s) for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    returnSites.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during GetChildSiteCollectionNodes for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
                returnSites = null;
            }

            return returnSites;
        }

        /// <summary>
        /// This method is called to retrieve a backing file based on the itemGuid that represents
        /// its origin serialized object
        /// </summary>
        /// <param name="itemGuid"></param>
        /// <returns></returns>
        public byte[] GetFileFromBackupSet(string itemName, Guid itemGuid, Guid topLevelObjectGuid, Guid backupSetGuid, DateRangeFilter backupDateRange)
        {
            // Returns the bytes of one file from a partial backup set, or null on any failure,
            // with the cause in LastException. The backup set must belong to an operation inside
            // backupDateRange; otherwise First finds no match and throws
            // InvalidOperationException.
            byte[] returnValue = null;
            try
            {
                DateTime startTime = DateTime.Now, checkPointTime = startTime;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "GetFileFromBackupSet commencing. Retrieving operation configs for user {0} on site collection {1}. CheckPoint: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Retrieve only complete/butfailed operation configs that fit in the desired date range

                List<OperationConfig> opsConfigs = GetOperationConfigsByDateRange(backupDateRange.StartDate, backupDateRange.EndDate, FarmIdFromSSR);
                // The three lookups scan the same list for the same operation. They take its
                // backup set root, directory name and storage options, which the restore request
                // below needs.
                string backupSetRoot = opsConfigs.First(cl => cl.RequestBackupSetGuid == backupSetGuid).RequestBackupSetRoot;
                string backupSetDirectory = opsConfigs.First(cl => cl.RequestBackupSetGuid == backupSetGuid).BackupSetDirectoryName;
                Melretro.IO.StorageOptions storageOptions = opsConfigs.First(cl => cl.RequestBackupSetGuid == backupSetGuid).StorageOptions;

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "{0} operation configs retrieved for user {1} on site collection {2}. Retrieving and decompressing top-level serialized object. CheckPoint: {3} (Elapsed: {4})",
                                                    opsConfigs.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(),
                                                    checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Get top-level object (file); require CompressedObject isCompressed == true

                PBCompressedObject compressedTopLevel = AppModel.GetPartialBackupSetCompressedObject(backupSetGuid, backupSetRoot, topLevelObjectGuid);
                // The top-level object is loaded compressed and then uncompressed, with the acting
                // user's login passed to UncompressObject. This load does not go through
                // GetPartialBackupSetObject, so it does not take FarmConnectionLock.
                PBSerializedObject realizedObject = compressedTopLevel.UncompressObject(((SPPrincipal)ActAsUser).LoginName);

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Load and decompression complete for user {0} on site collection {1}. Proceeding with selection and pruning. CheckPoint: {2} (Elapsed: {3})",
                                                    LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Mark the item selected and prune the top-level object of selected items

                BackupSetPBObjectHelper.MarkObjectSelected(realizedObject, itemGuid);
                // Pruning works on the selection that MarkObjectSelected has just made, so the two
                // calls must stay in this order.
                BackupSetPBObjectHelper.PruneTopLevelObject(realizedObject);

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Selection and pruning complete for user {0} on site collection {1}. Proceeding to build PartialRestoreRequestConfig and GetFileData. CheckPoint: {2} (Elapsed: {3})",
                                                    LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Build the operations for the return

                PBSerializedObjectList<PBSerializedObject> objectList = new PBSerializedObjectList<PBSerializedObject>();
                objectList.Add(realizedObject);

                // An item-level, file-type request in the acting user's name from the self-service
                // portal, carrying the local farm id. The file's data comes back from GetFileData
                // as a byte array.
                PartialRestoreRequestConfig request = new PartialRestoreRequestConfig(PartialRestoreType.Item,
                                                                                      PartialBackupType.File,
                                                                                      true, objectList,
                                                                                      backupSetGuid,
                                                                                      storageOptions,
                                                                                      backupSetRoot,
                                                                                      backupSetDirectory,
                                                                                      ((SPPrincipal)ActAsUser).LoginName, RequestSourceType.SelfServicePortal, GetFarmId());
                // The array's Length is logged right after this call, so a null answer ends in the
                // catch and returns null.
                returnValue = AppModel.GetFileData(request);

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "File data retrieved (array length = {0}) for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    returnValue.Length.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during GetFileFromBackupSet for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
                returnValue = null;
            }

            return returnValue;
        }

        /// <summary>
        /// This method is called to retrieve the absolute URL path to a node specified by the
        /// call. In support of URL copy to clipboard blogic.
        /// </summary>
        /// <param name="uiNodeId"></param>
        /// <returns></returns>
        public string GetAbsoluteUrlPathToNode(int uiNodeId, string baseUrlRequest)
        {
            // Starts empty: a node whose object is neither a web nor a list yields an empty
            // string, while a failure yields null.
            string returnValue = string.Empty;
            try
            {
                // An id of 0 or less gives a null nodeInfo, and the member access on the next
                // lines then throws, so such ids return null.
                TreeNodeBackingObject nodeInfo = RetrievePersistedTreeNodeBackingObject(uiNodeId);

                List<Guid> desiredSetGuids = new List<Guid>();
                desiredSetGuids.Add(nodeInfo.BackupSetGuid);
                // Only one GUID is requested, so the first entry of the returned list is taken as
                // that backup set.
                PartialBackupSet correspondentBackupSet = ((BackupSetList<PartialBackupSet>)AppModel.GetManagementService().GetPartialBackupSets(desiredSetGuids))[0];

                PBSerializedObject serializedObject = GetPartialBackupSetObject(correspondentBackupSet.BackupSetGuid, correspondentBackupSet.BackupSetRoot, nodeInfo.ContainerGuid);
                if (serializedObject is BackupSetPBWeb)
                {
                    // A web node's URL is the AbsoluteUrl stored in the backup.
                    returnValue = ((BackupSetPBWeb)serializedObject).AbsoluteUrl;
                }
                else if (serializedObject is BackupSetPBList)
                {
                    BackupSetPBList containerList = (BackupSetPBList)serializedObject;
                    List<string> consumableFolderList = nodeInfo.ItemPath;
                    BackupSetPBFolder consumedLevelFolder = containerList.RootFolder;
                    // Same folder walk as in ExecuteBrowseLookup: ItemPath names subfolders from
                    // the root folder down, matched by exact name.
                    if (consumableFolderList != null)
                    {
                        foreach (string folderPath in consumableFolderList)
                        {
                            BackupSetPBFolder nextFolder = consumedLevelFolder.SubFolders.FirstOrDefault(wf => wf.Name == folderPath) as BackupSetPBFolder;
                            if (nextFolder == null)
                            {
                                consumedLevelFolder = null;
                                break;
                            }
                            else
                                consumedLevelFolder = nextFolder;
                        }
                    }

                    // The library's parent web supplies the base URL. The folder's web-relative
                    // URL is appended with exactly one slash between the two, whether or not it
                    // already starts with one.
                    string baseAbsoluteUrl = ((BackupSetPBWeb)GetPartialBackupSetObject(correspondentBackupSet.BackupSetGuid, correspondentBackupSet.BackupSetRoot, containerList.ParentWeb)).AbsoluteUrl;
                    if (consumedLevelFolder.WebRelativeUrl.StartsWith("/"))
                        returnValue = baseAbsoluteUrl + consumedLevelFolder.WebRelativeUrl;
                    else
                        returnValue = baseAbsoluteUrl + "/" + consumedLevelFolder.WebRelativeUrl;
                }
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during GetAbsoluteUrlPathToNode for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
                returnValue = null;
            }

            // Transpose the URL authority from the address that is returned from the PB website to the address that is requested into the app

            if (!string.IsNullOrEmpty(returnValue))
                returnValue = returnValue.Replace(new Uri(returnValue).Authority, baseUrlRequest);

            // The authority swap above runs outside the try block, so it applies only to a URL
            // that was built without error. Replace swaps every occurrence of the authority text,
            // which is the host plus any non-default port.
            return returnValue;
        }

        /// <summary>
        /// This method is called to retrieve the absolute URL path to a node specified by the
        /// call. In support of URL copy to clipboard blogic.
        /// </summary>
        /// <param name="uiNodeId"></param>
        /// <returns></returns>
        public string GetAbsoluteUrlPathToNodeForCdb(int uiNodeId, string baseUrlRequest)
        {
            // A web node returns its node Id as the URL, unchanged, with no authority swap. A
            // parent node whose Id starts with a slash gets baseUrlRequest followed by its
            // ItemPath names. Any other node returns an empty string.
            string returnValue = string.Empty;
            try
            {
                TreeNodeBackingObject nodeInfo = RetrievePersistedTreeNodeBackingObject(uiNodeId);
                SpContentNode spNodeInfo = nodeInfo.spContentNode;
                if (spNodeInfo.IsWeb)
                    returnValue = spNodeInfo.Id;
                else if (spNodeInfo.IsParentNode && spNodeInfo.Id.StartsWith("/"))
                {
                    string UrlPath = string.Empty;
                    // For an ItemPath of Docs and Archive the result is baseUrlRequest followed by
                    // /Docs/Archive. A null ItemPath throws inside the try, and the method returns
                    // null.
                    foreach (string path in nodeInfo.ItemPath)
                    {
                        UrlPath = UrlPath + "/" + path.ToString();
                    }
                    returnValue = baseUrlRequest + UrlPath;
                }
            }
            catch (Exception ex)
            {
                // The exception is not logged here, only kept in LastException.
                _lastException = ex;
                returnValue = null;
            }
            return returnValue;
        }

        /// <summary>
        /// This method retrieves the top level backups sets that are present in the current site. It deserializes
        /// all known backup sets from the management service to gather the info of interest. Site collection selection
        /// is performed against the top-level site collection list for the web application.
        /// 
        /// The return values represent the collections to which the trees are rendered upon.
        /// </summary>
        /// <returns></returns>
        public List<BackupTreeNodeInfo> GetTopLevelSiteCollectionNodes(DateTime startDate, DateTime endDate)
        {
            // Builds the first tree level for the context site collection from partial backup
            // sets. For every selected site collection in a set's operation data that belongs to
            // this site collection, the children of its root web become nodes. The list is sorted,
            // or null on failure.
            List<BackupTreeNodeInfo> returnSites = new List<BackupTreeNodeInfo>();

            try
            {
                // Start timing the overall operation for Diagnostic Logging purposes

                DateTime startTime = DateTime.Now, checkPointTime = startTime;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "GetTopLevelSiteCollectionNodes commencing. Retrieving operation configs for user {0} on site collection {1}. CheckPoint: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Retrieve only complete/butfailed operation configs

                List<OperationConfig> opsConfigs = GetOperationConfigsByDateRange(startDate, endDate, FarmIdFromSSR);

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "{0} operation config(s) retrieved for user {1} on site collection {2}. Proceeding to retrieve partial backup sets. CheckPoint: {3} (Elapsed: {4})",
                                                    opsConfigs.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(),
                                                    checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Get the partial backup sets corresponding to the backup sets. Note that success is assumed; an
                // exception of some sort indicates otherwise. There is also a race condition with the delete operations
                // that might catch the internals of the partialy backup set.

                List<Guid> desiredSetGuids = new List<Guid>(opsConfigs.Count);
                opsConfigs.ForEach(cl => desiredSetGuids.Add(cl.RequestBackupSetGuid));
                PartialBackupSetList synthesizedBackupSets = AppModel.GetManagementService().GetPartialBackupSets(desiredSetGuids);

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "{0} partial backup set(s) loaded for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    synthesizedBackupSets.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(),
                                                    checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Build the current site collection info list (necessary for selection and return) and the comparison list (includes
                // all state info, and excludes the heresay database Uri instances that are returned by the SPContext.Site.PrefixCollection).
                // This work must be done before we can instantiate the SPSite object, and run the guaranteed returned 'ServerRelativeUrl' style
                // comparison. (See BuildSiteCollectionListForWebApp and associated comparison function for details.)

                List<SiteCollectionCoreInfo> currentSCComparisonList = BuildSiteCollectionListForWebApp();

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "{0} total site collection URL comparisons generated for site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    currentSCComparisonList.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(),
                                                    checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Ensure that the backing dictionary is clean of prior session traffic

                ResetPersistedTreeNodeBackingDictionary();

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                        "Extracting top level nodes for {0} backup set(s) for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                        synthesizedBackupSets.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), 
                                                        checkPointTime.Subtract(startTime).ToString()),
                                                        UlsLoggingSeverity.Informational);

                // Node ids from earlier top-level or child calls stopped resolving when the
                // backing dictionary was replaced above, and the ids handed out below restart at
                // 1. Sets without operation data are logged and skipped.
                foreach (PartialBackupSet currentBackupSet in synthesizedBackupSets)
                {
                    if (currentBackupSet != null && 
                        currentBackupSet.OperationData != null && 
                        currentBackupSet.OperationData.Count > 0)
                    {
                        UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                            "Processing backup set in backup set folder \"{0}\" for processing of site collection {1}.",
                                                            currentBackupSet.BackupSetDirectoryName, LOG_SITE_URL),
                                                            UlsLoggingSeverity.Informational);

                        // For a given current backup set, the only objects that are present (by design in the synthesized backup set)
                        // are web applications. The *only* selected objects in the backup set were topLevelSiteCollections, by design,
                        // and; therefore, selected web apps *only* have selected site collections. For the assumed web app (presumed
                        // one backup set, one web app), we have to consider the selected site collection objects for each web app that
                        // are represented.

                        foreach (PBSerializedObject pBObject in currentBackupSet.OperationData) 
                        {
                            // Process each selected site collection into a backingObject entry, if the site collection is part of the current
                            // web app.

                            foreach (LivePBSite siteCollection in ((LivePBWebApplication)pBObject).Sites)
                            {
                                // Each OperationData entry is cast to LivePBWebApplication before
                                // its sites are enumerated. An entry of another type throws
                                // InvalidCastException, and the whole call returns null.
                                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                                    "Processing liveSite \"{0}\" for processing of site collection {1}.",
                                                                    siteCollection.Name, LOG_SITE_URL),
                                                                    UlsLoggingSeverity.Informational);

                                // Only site collections whose Selected value is true are used;
                                // null and false are skipped alike.
                                if (siteCollection.Selected != null && 
                                    siteCollection.Selected.HasValue)
                                {
                                    if (siteCollection.Selected.Value)
                                    {
                                        // Test Title vs. URL forms of matching, as necessary, using the
                                        // IsUrlMemberOfContextSiteCollection call for creation of backing
                                        // elements.

                                        if (!IsUrlMemberOfContextSiteCollection(siteCollection.Url, currentSCComparisonList))
                                        {
                                            // Fall back to matching the site collection by its GUID.

                                            Guid scArgh = siteCollection.Id;
                                            // When the URL test fails, the site collection's GUID
                                            // string is tried. IsUrlMemberOfContextSiteCollection
                                            // treats it as a GUID because it is not an absolute
                                            // URL. A site collection failing both tests is
                                            // skipped.
                                            if (!IsUrlMemberOfContextSiteCollection(scArgh.ToString(), currentSCComparisonList))
                                            {
                                                continue;
                                            }
                                        }

                                        // Walk the serialized site collection, if non-null and included
                                        // in the current context site collection

                                        BackupSetPBSite lCurrentWorkingSite = GetPartialBackupSetObject(currentBackupSet.BackupSetGuid, currentBackupSet.BackupSetRoot, siteCollection.Id) as BackupSetPBSite;
                                        // The site collection object and then its root web are
                                        // read from the backup set; if either is missing, a
                                        // warning is logged and the site collection is skipped.
                                        if (lCurrentWorkingSite != null)
                                        {
                                            BackupSetPBWeb rootWeb = GetPartialBackupSetObject(currentBackupSet.BackupSetGuid, currentBackupSet.BackupSetRoot, lCurrentWorkingSite.RootWeb) as BackupSetPBWeb;
                                            if (rootWeb != null)
                                            {
                                                // The root web's child webs and document libraries
                                                // become the top tree level; parentPaths plays no
                                                // part for a web parent.
                                                List<BackupTreeNodeInfo> childNodes = GetPBObjectChildren(rootWeb, null, currentBackupSet);
                                                if (childNodes.Count > 0)
                                                {
                                                    returnSites.AddRange(childNodes);
                                                    UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                        "{0} top-level nodes added for liveSite \"{1}\" in backup set folder \"{2}\" for processing of site collection {3}.",
                                                        childNodes.Count, siteCollection.Name, currentBackupSet.BackupSetDirectoryName, LOG_SITE_URL),
                                                        UlsLoggingSeverity.Informational);
                                                }
                                                else UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                        "No top-level nodes added for liveSite \"{0}\" in backup set folder \"{1}\" for processing of site collection {2}.",
                                                        siteCollection.Name, currentBackupSet.BackupSetDirectoryName, LOG_SITE_URL),
                                                        UlsLoggingSeverity.Informational);
                                            }
                                            else UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                        "rootWeb is null for liveSite \"{0}\" for processing of site collection {1}. rootWeb not processed to build nodes for return.",
                                                        siteCollection.Name, LOG_SITE_URL),
                                                        UlsLoggingSeverity.Warning);
                                        }
                                        else UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                        "workingSite is null for liveSite \"{0}\" for processing of site collection {1}. workingSite not processed to build nodes for return.",
                                                        siteCollection.Name, LOG_SITE_URL),
                                                        UlsLoggingSeverity.Warning);
                                    }
                                }
                            }
                        }
                    }
                    else UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                            "currentBackupSet with directory of \"{0}\" is null or has OperationData issues for site collection {1}. Excluding backup set from processing.",
                                                            (currentBackupSet == null) ? "<null reference>" : currentBackupSet.BackupSetDirectoryName, LOG_SITE_URL),
                                                            UlsLoggingSeverity.Warning);
                }

                checkPointTime = DateTime.Now;
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Backup set(s) processed into {0} siteNodes item(s) for user {1} on site collection {2}. CheckPoint: {3} (Elapsed: {4})",
                                                    returnSites.Count.ToString(), LOG_SITE_USER, LOG_SITE_URL, checkPointTime.ToString(), checkPointTime.Subtract(startTime).ToString()),
                                                    UlsLoggingSeverity.Informational);

                // Sorting uses BackupTreeNodeInfo's own comparison. The ids persisted above are
                // unaffected by the new order.
                returnSites.Sort();
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during GetTopLevelSiteCollectionNodes for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
                returnSites = null;
            }

            return returnSites;
        }


        /// <summary>
        /// Prefers the farm id reached through the context web application. Only an empty id falls
        /// back to GetFarmId, which itself returns Guid.Empty when it fails.
        /// </summary>
        private Guid GetFarmIdFromSSR()
        {
            Guid result = SPContext.Current.Web.Site.WebApplication.Farm.Id;
            if (result == Guid.Empty)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "The farm Id from the SSR is emplty",
                                                    LOG_SITE_USER, LOG_SITE_URL), UlsLoggingSeverity.Critical);
                result = GetFarmId();
            }
            return result;
        }

        /// <summary>
        /// Resolved once and cached in _farmIdSSR. Because Guid.Empty marks the cache as empty, a
        /// lookup that keeps returning Guid.Empty is repeated on each read. The setter lets a
        /// caller supply the id.
        /// </summary>
        public Guid FarmIdFromSSR 
        {
            get
            {
                if (_farmIdSSR != Guid.Empty)
                {
                    return _farmIdSSR;
                }
                _farmIdSSR = GetFarmIdFromSSR();
                return _farmIdSSR;
            }
            set
            {
                _farmIdSSR = value;
            }
        }

        /// <summary>
        /// Uses the cached or resolved farm id. baseUrl defaults to the empty string, and
        /// UrlsAreEqual matches that only against a mapping URL that is empty or made of slashes.
        /// </summary>
        public List<BackupTreeNodeInfo> GetTopLelvelSiteCollectionsFromCdb(DateTime startDate, DateTime endDate, string baseUrl = "")
        {
            return GetTopLelvelSiteCollectionsFromCdb(startDate, endDate, FarmIdFromSSR, baseUrl);
        }

        /// <summary>
        /// Builds the first tree level from content database backups. It takes operations in the
        /// date range, their content trees, those with a mapping URL equal to baseUrl and those
        /// listing the context site collection, then the children of the matching node. farmId
        /// scopes the status filter of the operation search, while the request farm condition
        /// always uses the local farm id.
        /// </summary>
        public List<BackupTreeNodeInfo> GetTopLelvelSiteCollectionsFromCdb(DateTime startDate, DateTime endDate, Guid farmId, string baseUrl = "")
        {
            List<BackupTreeNodeInfo> returnSites = new List<BackupTreeNodeInfo>();
            // Overwrites the cache even when farmId is Guid.Empty; in that case the next
            // FarmIdFromSSR read resolves it again.
            _farmIdSSR = farmId; // it will be store it to don't call farm object model as often
            try
            {
                // Retrieve only complete/butfailed operation configs
                List<OperationConfig> opsConfigs = GetOperationConfigsByDateRange(startDate, endDate, farmId, true);
                // Ensure that the backing dictionary is clean of prior session traffic
                ResetPersistedTreeNodeBackingDictionary();
                
                // Ensure that all documents that we can owned are returned        
                List<Guid> desiredSetGuids = new List<Guid>(opsConfigs.Count);
                // Content database operations are keyed by OperationGuid, as in
                // ExecuteBackupSetSearchForCdb.
                opsConfigs.ForEach(cl => desiredSetGuids.Add(cl.OperationGuid));

                string log = string.Format(
                        "SSR - GetCdbPartialBackupSets - StartDate:{0} EndDate:{1} FarmId:{2} Url:{3}",
                        startDate, endDate, farmId, baseUrl);
                UlsOps.Log.WriteLog(LOG_CATEGORY, log, UlsLoggingSeverity.Critical);
                IList<KeyValuePair<SpContentMetadata, SpContentTree>> AllBackupSetsWithoutFiltering = AppModel.GetManagementService().GetCdbPartialBackupSets(desiredSetGuids);
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                        "SSR - GetCdbPartialBackupSets - AllBackupSetsWithoutFiltering Count: {0}",
                        AllBackupSetsWithoutFiltering.Count), UlsLoggingSeverity.Critical);
                
                // Get the content from the content dbs involved
                IList<KeyValuePair<SpContentMetadata, SpContentTree>> AllBackupSets = new List<KeyValuePair<SpContentMetadata, SpContentTree>>();
                // Same mapping filter as in ExecuteBackupSetSearchForCdb: a tree is kept once for
                // every mapping URL that matches baseUrl.
                foreach (KeyValuePair<SpContentMetadata, SpContentTree> metadataTree in AllBackupSetsWithoutFiltering)
                {
                    IList<string> Alt = AppModel.GetManagementService().GetContentDatabaseAamInfo(metadataTree.Key);
                    foreach (string aam in Alt)
                    {
                        if (UrlsAreEqual(baseUrl, aam))
                        {
                            AllBackupSets.Add(metadataTree);
                        }
                    }
                }
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                        "SSR - GetCdbPartialBackupSets - AllBackupSets Count: {0}",
                        AllBackupSets.Count), UlsLoggingSeverity.Warning);

                // Clear all the backing objects previously added
                ResetPersistedTreeNodeBackingDictionary();

                string currentServerRelativeUrl = SPContext.Current.Site.ServerRelativeUrl.ToString();
                string site = SPContext.Current.Site.Url;
                bool hostNamed = SPContext.Current.Site.HostHeaderIsSiteName;
                foreach (KeyValuePair<SpContentMetadata, SpContentTree> backupSet in AllBackupSets)
                {
                    // The site collection URLs of the backup are fetched with the local farm id,
                    // not with the farmId argument.
                    List<string> backupSetUrls = AppModel.GetManagementService().GetSiteCollectionsUrls(backupSet.Key, GetFarmId());
                    // Only backups whose URL list contains the exact current server-relative URL
                    // are examined further.
                    if (IsUrlPartOfBackupSet(currentServerRelativeUrl, backupSetUrls))
                    {
                        // Evaluate each internal information
                        List<SpContentNode> internalSiteCollectionsList = new List<SpContentNode>(backupSet.Value.Root.SubNodes);
                        UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                "InternalSiteCollectionsList count:{0}",
                                internalSiteCollectionsList.Count), UlsLoggingSeverity.Warning);
                        foreach (var siteCollection in internalSiteCollectionsList)
                        {
                            // Host-named and path-based site collections are separated first. Then
                            // the node must be a site collection whose resolved URL equals the
                            // current server-relative URL.
                            if(IsValidForSearch(hostNamed, site, siteCollection))
                            {
                                string currentSiteUrl = AppModel.GetManagementService().GetSiteUrl(siteCollection, backupSet.Key, GetFarmId());
                                if (siteCollection.IsSiteCollection && currentSiteUrl == currentServerRelativeUrl)
                                {
                                    // Get the children nodes of a site collection.
                                    List<BackupTreeNodeInfo> childNodes = GetCdbObjectChildren(
                                        siteCollection,
                                        null,
                                        backupSet.Key);

                                    // Add the children nodes found.
                                    if (childNodes.Count > 0)
                                    {
                                        returnSites.AddRange(childNodes);
                                        UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                            "{0} top-level nodes added for liveSite \"{1}\" in backup set folder \"{2}\" for processing of site collection {3}.",
                                            childNodes.Count, siteCollection.DisplayName, backupSet.Key.Database, LOG_SITE_URL),
                                            UlsLoggingSeverity.Informational);
                                    }
                                    else UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                            "No top-level nodes added for liveSite \"{0}\" in backup set folder \"{1}\" for processing of site collection {2}.",
                                            siteCollection.DisplayName, backupSet.Key.Database, LOG_SITE_URL),
                                            UlsLoggingSeverity.Informational);
                                }
                                else UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                        "rootWeb is null for liveSite \"{0}\" for processing of site collection {1}. rootWeb not processed to build nodes for return.",
                                        siteCollection.DisplayName, LOG_SITE_URL),
                                        UlsLoggingSeverity.Warning);
                            }
                        }
                    }
                }
                // Sorted before return, as in GetTopLevelSiteCollectionNodes.
                returnSites.Sort();
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during GetTopLevelSiteCollectionNodes for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
                returnSites = null;
            }

            return returnSites;
        }

        /// <summary>
        /// Used internally to compare if a Url is part of a backup set
        /// </summary>
        /// <param name="testUrl"></param>
        /// <param name="BackupSetSiteCollectionsUrls"></param>
        /// <returns></returns>
        private bool IsUrlPartOfBackupSet(string testUrl, List<string> BackupSetSiteCollectionsUrls)
        {
            // Compares each listed URL with testUrl by exact, case-sensitive equality and stops at
            // the first equal one, so /sites/team matches neither /sites/Team nor /sites/team/. A
            // Warning log line is written per compared entry. A null list throws inside the try,
            // and the result is false.
            bool result = false;

            try
            {
                foreach (var currentInfoObject in BackupSetSiteCollectionsUrls)
                {
                    UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                        "IsUrlPartOfBackupSet {0} -Cointent- {1}.",
                                                        testUrl, currentInfoObject),
                                                        UlsLoggingSeverity.Warning);

                    if (currentInfoObject == testUrl)
                    {
                        result = true;
                        UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                            "IsUrlMemberOfContextSiteCollection = TRUE for {0} in site collection {1}.",
                                                            testUrl, LOG_SITE_URL), UlsLoggingSeverity.Informational);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during IsUrlMemberOfContextSiteCollection for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
            }

            return result;
        }

        /// <summary>
        /// Used internally to compare contents of a serialized URL for inclusion in the
        /// current site collection ordered tree comparisons.
        /// 
        /// Absolute URLs are matched against the base URL of the selected entry; anything
        /// else is treated as a site collection GUID and matched against its ID.
        /// </summary>
        /// <param name="testUrl"></param>
        /// <param name="checkList"></param>
        /// <returns></returns>
        public bool IsUrlMemberOfContextSiteCollection(string testUrl, List<SiteCollectionCoreInfo> checkList)
        {
            // The outcome depends on list order. Entries are visited from the front, and the first
            // selected entry decides. An unselected entry whose base matches first ends the walk
            // with false. With the list from BuildSiteCollectionListForWebApp, only the context
            // site collection is selected. Any exception gives false.
            bool result = false;
            
            try
            {
                if (checkList != null && checkList.Count > 0)
                {
                    for(int i = 0; i < checkList.Count; i++)
                    {
                        SiteCollectionCoreInfo currentInfoObject = checkList[i];

                        // To avoid site collections without selection considered into matching scope, we only do the matching
                        // with selected objects.

                        if (currentInfoObject.IsSelected)
                        {
                            // Test for whether this is a proper Uri or a GUID in the read object for the testUrl

                            if (System.Uri.IsWellFormedUriString(testUrl.Replace(" ", "%20"), UriKind.Absolute))
                            {
                                // Spaces are encoded only for the well-formedness test;
                                // IsBaseMatch still receives the original text.
                                if (currentInfoObject.IsBaseMatch(testUrl))
                                {
                                    result = true;
                                    UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                                        "IsUrlMemberOfContextSiteCollection = TRUE for {0} in site collection {1}.",
                                                                        testUrl, LOG_SITE_URL), UlsLoggingSeverity.Informational);
                                    break;
                                }
                            }
                            else
                            {
                                // Text that is not an absolute URL must parse as a GUID. new Guid
                                // throws FormatException otherwise, and the catch turns that into
                                // false.
                                if (currentInfoObject.ID.Equals(new Guid(testUrl)))
                                {
                                    result = true;
                                    UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                                        "IsUrlMemberOfContextSiteCollection = TRUE for {0} in site collection {1}.",
                                                                        testUrl, LOG_SITE_URL), UlsLoggingSeverity.Informational);
                                    break;
                                }
                            }

                            UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                                "IsUrlMemberOfContextSiteCollection = FALSE for {0} in site collection {1}. No base URL match for selected currentInfoObject = {2}.",
                                                                testUrl, LOG_SITE_URL, currentInfoObject.BaseUri.ToString()), UlsLoggingSeverity.Informational);
                            // The walk ends at the first selected entry whether or not it matched,
                            // so later entries are never consulted.
                            break;
                        }

                        // Reached only for unselected entries: a base match on one that comes
                        // before the selected entry stops the walk with false.
                        if (currentInfoObject.IsBaseMatch(testUrl))
                        {
                            UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                                "IsUrlMemberOfContextSiteCollection = FALSE for {0} in site collection {1}. Base match in unrelated/preceding currentInfoObject = {2}.",
                                                                testUrl, LOG_SITE_URL, currentInfoObject.BaseUri.ToString()), UlsLoggingSeverity.Informational);
                            break;
                        }
                    }
                }
                else UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                        "IsUrlMemberOfContextSiteCollection = FALSE for {0} in site collection {1}. checkList is null or empty.",
                                                        testUrl, LOG_SITE_URL), UlsLoggingSeverity.Warning);
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during IsUrlMemberOfContextSiteCollection for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
            }

            return result;
        }

        /// <summary>
        /// Reports whether the management service considers the license of the active farm
        /// connection valid. Any failure, including one while connecting, gives false, with the
        /// cause in LastException.
        /// </summary>
        public bool TestForValidLicense(out LicenseWarningType licenseState)
        {
            bool result = false;
            LicenseWarningType LicenseState = LicenseWarningType.NotAssigned;

            try
            {
                // Attempt to retrieve the license status from the management service.
                // We can't check expiration here since the checked license headers
                // may be expired but still have a valid header and accompanying
                // license string.

                result = AppModel.GetLicenseStatus(AppModel.ActiveFarmConnection).LicenseIsValid;
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during TestForValidLicense for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
            }

            licenseState = LicenseState;
            return result;
        }

        /// <summary>
        /// Obtaining the management service is the whole test, so on first use it also runs
        /// EnsureAppModel. A failure is logged and returned through failureResult, but it is not
        /// stored in LastException.
        /// </summary>
        public bool TestManagementServiceConnection(out Exception failureResult)
        {
            bool returnValue = true;
            failureResult = null;
            try
            {
                AppModel.GetManagementService();
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during TestManagementServiceConnection for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                returnValue = false;
                failureResult = ex;
            }

            return returnValue;
        }

        /// <summary>
        /// Reads the management service configuration and asks the application model to test the
        /// repository it names. Failures come back through failureResult, not through
        /// LastException.
        /// </summary>
        public bool TestRepositoryConnection(out Exception failureResult)
        {
            bool returnValue = true;
            failureResult = null;
            try
            {
                ManagementServiceConfig config = AppModel.GetManagementServiceConfig();
                AppModel.TestRepositoryConnection(config);
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during TestRepositoryConnection for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                returnValue = false;
                failureResult = ex;
            }

            return returnValue;
        }

        /// <summary>
        /// Sends nothing unless TelemetryOptIn is set in the management service configuration. Only
        /// the two listed features are sent, and any other value is ignored. Failures are logged at
        /// Informational level and swallowed, with no effect on LastException.
        /// </summary>
        public void SendSSRTelemetry(SsrTelemetryFeature feature)
        {
            try
            {
                if (ManagementServiceConfig.Instance.TelemetryOptIn)
                {
                    switch (feature)
                    {
                    case SsrTelemetryFeature.NameBasedSearch:
                            AppModel.GetManagementService().SendTelemetryFeature(Shared.Helpers.TelemetryHelper.FeatureName.NameBasedSearch);
                            break;
                    case SsrTelemetryFeature.HierarchySearch:
                            AppModel.GetManagementService().SendTelemetryFeature(Shared.Helpers.TelemetryHelper.FeatureName.HierarchySearch);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format("A problem occurred trying to send Telemetry information. \n{0}", e.Message), UlsLoggingSeverity.Informational);
            }
        }

        #endregion Public Methods

        #region Public Properties

        /// <summary>
        /// The setter rebuilds the security tracking summary and writes the new login into this
        /// instance's farm connection. The order matters: on first use, EnsureAppModel builds that
        /// connection from _actAsUser, which must already hold the new value.
        /// </summary>
        public SPUser ActAsUser
        {
            get { return _actAsUser; }
            set
            {
                _actAsUser = value;
                _securityTrackingSummary = new SecurityCheckTrackingSummary(value, SPContext.Current.Site);

                // Set the Farm connection to act as in order to submit operations on behalf of said user

                EnsureAppModel();
                // The shared model is not touched here. GetPartialBackupSetObject assigns this
                // instance's connection to the model under the lock before each object read.
                _farmConnection.Username = ((SPPrincipal)_actAsUser).LoginName;
            }
        }

        private ApplicationModel AppModel
        {
            // Simple structure to ensure that we can service all users and that application
            // model is lazy and ready.

            get
            {
                // Every access goes through EnsureAppModel, so the first use in any method creates
                // the farm connection and initializes the shared logger.
                EnsureAppModel();
                return _appModel;
            }
        }


        public Exception LastException
        {
            get { return _lastException; }
        }

        /// <summary>
        /// The dictionary lives in the hosting page's view state under one fixed key. Node ids
        /// given to the page therefore stay resolvable on postback only while that view state makes
        /// the round trip.
        /// </summary>
        private Dictionary<int, TreeNodeBackingObject> BackingTreeNodeObjects
        {
            get
            {
                // A missing entry is created empty on first read. The value is read back with as,
                // so any other object stored under the key reads as null.
                if (_hostingPageViewState["BackingTreeNodeObjects"] == null)
                    _hostingPageViewState["BackingTreeNodeObjects"] = 
                        new Dictionary<int, TreeNodeBackingObject>();

                return _hostingPageViewState["BackingTreeNodeObjects"] as Dictionary<int, TreeNodeBackingObject>;
            }
            set
            {
                _hostingPageViewState["BackingTreeNodeObjects"] = value;
            }
        }

        #endregion Public Properties

        #region Public Methods CDB

        /// <summary>
        /// Passes the node id and connection string through to the management service, together
        /// with the local farm id. Null means failure, with the cause in LastException.
        /// </summary>
        public byte[] GetNodeBinaryContent(string nodeId, string connectionString)
        {
            try
            {
                return AppModel.GetManagementService().GetNodeBinaryContent(nodeId, connectionString, GetFarmId());
            }
            catch (Exception e)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format("Exception during get the binary content from node: {0} with details: {1}", nodeId, e.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = e;
            }

            return null;
        }

        public Guid GetFarmId()
        {
            // Retrieves the farm id through the local farm, used in the Ssr when the site object model
            // doesn't provide it (for example, a site collection backup where the main site is not backed up)
            try
            {
                return SPFarm.Local.Farm.Id;
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Warn("A problem occurred retrieving the farm id using SharePoint object model.", e);
            }
            // Guid.Empty signals failure. The warning goes to Shared.Logger, the logger that
            // EnsureAppModel initializes, not to ULS.
            return Guid.Empty;
        }

        /// <summary>
        /// Loads the next level under parentNode from a content database backup. It persists a
        /// backing object for each web or library-like child and returns tree nodes keyed by the
        /// new ids. A failure is logged, kept in LastException and ends the loop; the children
        /// gathered so far are still returned.
        /// </summary>
        private List<BackupTreeNodeInfo> GetCdbObjectChildren(SpContentNode parentNode, List<string> parentPaths, Melretro.Dorvetro.Shared.ContentDB.SpContentMetadata metadata)
        {

            List<string> parentNodes = new List<string>();
            parentNodes.Add(parentNode.Id);
            // A node with no loaded children and loading enabled gets its own Id as its node path,
            // when it has none, before the load options are built from it. This changes the
            // caller's node object; a node that already has a path keeps it.
            if (!parentNode.HasChildren && parentNode.LoadEnabled)
            {
                if (parentNode.NodesPath == null || parentNode.NodesPath.Count == 0)
                {
                    parentNode.NodesPath = parentNodes;
                }
            }

            List<BackupTreeNodeInfo> returnChildren = new List<BackupTreeNodeInfo>();
            try
            {
                LoadSpNodeOptions loadOptions = new LoadSpNodeOptions(parentNode, metadata);
                List<SpContentNode> nextLevelNodes = AppModel.LoadNode(loadOptions, GetFarmId());
                if (nextLevelNodes != null && nextLevelNodes.Count > 0)
                {
                    foreach (SpContentNode currentNode in nextLevelNodes)
                    {
                        // Web children are persisted with a null path.
                        if (currentNode.IsWeb)
                        {
                            // Web creates the child nodes above
                            TreeNodeBackingObject backingObject = new TreeNodeBackingObject(int.MinValue,
                                                                                            currentNode,
                                                                                            metadata,
                                                                                            null);

                            // PersistTreeNodeBackingObject assigns the real id, because the
                            // backing object was created with the int.MinValue marker.
                            BackupTreeNodeInfo childNode = new BackupTreeNodeInfo(PersistTreeNodeBackingObject(backingObject),
                                                                                  currentNode.DisplayName,
                                                                                  currentNode.SpType);

                            returnChildren.Add(childNode);
                        }
                        else if (currentNode.IsList && currentNode.Icon == ImageType.List || currentNode.Icon == ImageType.PictureLibrary || currentNode.Icon == ImageType.DocumentLibrary)
                        {
                            // Lists also *create* their path chain down to the node that
                            // is consumed and context qualified in the backup set.
                            // 
                            // Context lineage is the *entirety* of the contract list and the
                            // nested folders within the original user offer. For breakout
                            // and pruning, we will mark whether selected to the originally
                            // marked folder/container object.

                            List<string> nodePaths = new List<string>();

                            // Because && binds tighter than ||, the branch condition reads as a
                            // list with the List icon, or any node with the PictureLibrary or
                            // DocumentLibrary icon. The child's path is parentPaths plus its
                            // display name, so Docs and Sub give Docs, Sub, Child.
                            if (parentPaths != null)
                                nodePaths.AddRange(parentPaths);

                            nodePaths.Add(currentNode.DisplayName);

                            TreeNodeBackingObject backingObject = new TreeNodeBackingObject(int.MinValue,
                                                                                            currentNode,
                                                                                            metadata,
                                                                                            nodePaths);

                            BackupTreeNodeInfo childNode = new BackupTreeNodeInfo(PersistTreeNodeBackingObject(backingObject),
                                                                                  currentNode.DisplayName,
                                                                                  currentNode.SpType);

                            returnChildren.Add(childNode);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during GetPBObjectChildren for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
            }

            return returnChildren;
        }

        #endregion Public Methods CDB
        #region Private Methods

        /// <summary>
        /// Builds the ordered list of site collections and managed path prefixes of the current
        /// web application used for the context site collection comparisons. The context site
        /// collection is the selected entry.
        /// </summary>
        /// <returns></returns>
        private List<SiteCollectionCoreInfo> BuildSiteCollectionListForWebApp()
        {
            // Returns null on failure, which makes every IsUrlMemberOfContextSiteCollection check
            // false.
            List<SiteCollectionCoreInfo> siteCollectionList = new List<SiteCollectionCoreInfo>();

            try
            {
                SPWebApplication webApplication = SPContext.Current.Site.WebApplication;
                SPPrefixCollection prefixes = webApplication.Prefixes;

                // Add every site collection of the web application, selecting the context site collection

                foreach (SPSite site in webApplication.Sites)
                {
                    // Only one entry, the context site collection, is marked selected; prefix
                    // entries added below are never selected.
                    bool isContextSite = site.ID == SPContext.Current.Site.ID;
                    SiteCollectionCoreInfo siteInfo = new SiteCollectionCoreInfo(site.ID, site.Url, site.HostHeaderIsSiteName, false, isContextSite);
                    siteCollectionList.Add(siteInfo);
                }

                // Add the managed path prefixes that are not already represented

                foreach (SPPrefix prefix in prefixes)
                {
                    // Each managed path prefix is resolved against the web application's Default
                    // zone response URL. A prefix whose full URL already equals an entry, as
                    // decided by SiteCollectionCoreInfo.Equals, is not added again.
                    Uri responseUri = webApplication.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri;
                    string buildSitePath = new Uri(responseUri, prefix.Name).ToString();
                    if (siteCollectionList.FirstOrDefault(scci => scci.Equals(buildSitePath)) == null)
                    {
                        // Prefix entries use Guid.Empty as their ID and pass true as the fourth
                        // constructor argument, where site collection entries pass false.
                        siteCollectionList.Add(new SiteCollectionCoreInfo(Guid.Empty, buildSitePath, false, true, false));
                    }
                }

                // Sort followed by Reverse gives the descending order of SiteCollectionCoreInfo's
                // comparison. IsUrlMemberOfContextSiteCollection depends on this order, because
                // the first matching or selected entry ends its walk.
                siteCollectionList.Sort();
                siteCollectionList.Reverse();

                // The ordered base URIs are logged at Warning level on every build, so the
                // comparison order can be checked in ULS.
                string orderedContents = string.Join(" | ", siteCollectionList.Select(scci => scci.BaseUri.ToString()).ToArray());
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "BuildSiteCollectionListForWebApp prepared for user {0} on site collection {1}. Ordered contents = {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, orderedContents),
                                                    UlsLoggingSeverity.Warning);
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during BuildSiteCollectionListForWebApp for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
                siteCollectionList = null;
            }

            return siteCollectionList;
        }

        /// <summary>
        /// Initializes the application model and its farm connection on first use.
        /// </summary>
        private void EnsureAppModel()
        {
            // Runs its body once per instance. ApplicationModel.Instance is shared, but each
            // instance builds its own farm connection from the self-service settings, with the
            // acting user's login. _actAsUser must be set first, so an instance made by the
            // parameterless constructor fails here.
            if (_appModel == null)
            {
                _appModel = ApplicationModel.Instance;

                FarmConnection farmConnection = new FarmConnection(SelfServiceSettings.ManagementServiceFarm,
                                                                   SelfServiceSettings.ManagementServiceHost,
                                                                   SelfServiceSettings.ManagementServicePort);
                farmConnection.Username = ((SPPrincipal)_actAsUser).LoginName;
                _farmConnection = farmConnection;
                // Other instances set and read the shared connection under the same static lock,
                // so this assignment cannot interleave with a read in GetPartialBackupSetObject.
                lock (FarmConnectionLock)
                {
                    _appModel.ActiveFarmConnection = farmConnection;
                }

                // Also initializes the shared logger with a folder under the process account's
                // local application data; each new instance repeats this.
                string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melretro\\ShareDorvetro");
                Shared.Logger.Instance.InitializeWithoutAppConfig("MelretroSelfServiceRecovery", logFolder, false);
            }
        }

        /// <summary>
        /// Retrieves the complete or butfailed backup operation configs of the farm within the date range.
        /// </summary>
        private List<OperationConfig> GetOperationConfigsByDateRange(DateTime startDate, DateTime endDate, Guid farmId, bool fromCdb = false)
        {
            // Starts from a custom time frame for farmId. It then narrows to one request type
            // (content database backups when fromCdb, plain backups otherwise), to Complete or
            // CompleteButFailed status, and to no related full backups. Finally it restricts to
            // requests of the local farm.
            IList<SearchCondition> searchConditions = new ServerStatusFilter()
                                                      {
                                                          TimeFrame = StatusTimeFrame.Custom,
                                                          FromDate = startDate,
                                                          ToDate = endDate
                                                      }.ToSearchConditions(farmId);

            if (fromCdb)
                searchConditions.Add(new RequestTypeSearchCondition(ConditionOperator.In, new List<RequestType>() { RequestType.ContentDatabaseBackup }));
            else
                searchConditions.Add(new RequestTypeSearchCondition(ConditionOperator.In, new List<RequestType>() { RequestType.Backup }));

            List<OperationStatusCode> statusCodes = new List<OperationStatusCode>() { OperationStatusCode.Complete, OperationStatusCode.CompleteButFailed };
            searchConditions.Add(new OperationStatusCodeSearchCondition(statusCodes));
            searchConditions.Add(new IncludeRelatedFullBackupsSearchCondition(false));
            // The request farm condition uses GetFarmId, not the farmId argument, which only
            // reaches the time frame conditions.
            searchConditions.Add(new RequestFarmIdSearchCondition(GetFarmId()));

            return AppModel.GetManagementService().SearchOperations(searchConditions);
        }

        /// <summary>
        /// Turns a partial backup set object into child tree nodes. A web yields its accessible
        /// child webs and visible, accessible document libraries. A list yields the subfolders of
        /// the folder that parentPaths leads to. Any other object type yields nothing. Each child
        /// is persisted as a backing object first, and that id becomes the node id.
        /// </summary>
        private List<BackupTreeNodeInfo> GetPBObjectChildren(            PBSerializedObject parentObject,
                                                                 List<string> parentPaths,
                                                                 PartialBackupSet associatedBackupSet)
        {
            List<BackupTreeNodeInfo> returnChildren = new List<BackupTreeNodeInfo>();

            try
            {
                if (parentObject is BackupSetPBWeb)
                {
                    BackupSetPBWeb currentFact = (BackupSetPBWeb)parentObject;
                    if (currentFact.Webs != null && currentFact.Webs.Count > 0)
                    {
                        foreach (Guid item in currentFact.Webs)
                        {
                            BackupSetPBWeb fact = GetPartialBackupSetObject(associatedBackupSet.BackupSetGuid, associatedBackupSet.BackupSetRoot, item) as BackupSetPBWeb;
                            // A child web is listed only if it can be read from the backup set and
                            // SecurityOps lets the acting user into it.
                            if (fact != null && SecurityOps.IsAccessAllowedToWeb(fact, ActAsUser, associatedBackupSet.BackupSetGuid, _securityTrackingSummary))
                            {
                                // Web creates the child nodes above

                                TreeNodeBackingObject backingObject = new TreeNodeBackingObject(int.MinValue,
                                                                                                fact.Id,
                                                                                                associatedBackupSet.BackupSetGuid,
                                                                                                null);

                                BackupTreeNodeInfo childNode = new BackupTreeNodeInfo(PersistTreeNodeBackingObject(backingObject),
                                                                                      fact.Name,
                                                                                      BackupNodeContainerTypes.Web);
                                returnChildren.Add(childNode);
                            }
                        }
                    }

                    // Lists are handled after webs, so child web nodes come before library nodes
                    // in the returned list.
                    if (currentFact.Lists != null && currentFact.Lists.Count > 0)
                    {
                        foreach (Guid item in currentFact.Lists)
                        {
                            BackupSetPBList fact = GetPartialBackupSetObject(associatedBackupSet.BackupSetGuid, associatedBackupSet.BackupSetRoot, item) as BackupSetPBList;
                            // Hidden lists, lists the application model does not count as document
                            // libraries, and libraries the user may not access are left out.
                            if (fact != null && !fact.Hidden)
                            {
                                if (AppModel.IsDocumentLibrary(fact) && SecurityOps.IsAccessAllowedToLibrary(fact, ActAsUser, associatedBackupSet.BackupSetGuid, _securityTrackingSummary))
                                {
                                    // Safe to add document items that we assume are pruned at this point in the
                                    // processing; PB list retrieved from the management service and determined via
                                    // SecurityOp approval as valid.

                                    TreeNodeBackingObject backingObject = new TreeNodeBackingObject(int.MinValue,
                                                                                                    fact.Id,
                                                                                                    associatedBackupSet.BackupSetGuid,
                                                                                                    null);

                                    int currentNodeID = PersistTreeNodeBackingObject(backingObject);
                                    BackupTreeNodeInfo childNode;

                                    // Test for whether or not this library had to mimic an oversize item or 'collapsed' item
                                    // for the representation in the more primary UI.
                                    if (fact.MaxNumListItemsReached)
                                    {
                                        // A library flagged MaxNumListItemsReached gets the
                                        // OversizeLibrary node type; both node types share the
                                        // same kind of backing object.
                                        childNode = new BackupTreeNodeInfo(currentNodeID,
                                                                           fact.Name,
                                                                           BackupNodeContainerTypes.OversizeLibrary);
                                    }
                                    else
                                    {
                                        childNode = new BackupTreeNodeInfo(currentNodeID,
                                                                           fact.Name,
                                                                           BackupNodeContainerTypes.DocumentLibrary);
                                    }

                                    returnChildren.Add(childNode);
                                }
                            }
                        }
                    }
                }
                else if (parentObject is BackupSetPBList)
                {
                    // Note the dependency on the properties returned
                    // from the backup set serializer and consumer
                    // of folders and the root folder.

                    BackupSetPBList currentFact = (BackupSetPBList)parentObject;
                    BackupSetPBFolder consumedLevelFolder = currentFact.RootFolder;
                    // The folder walk matches names from the root folder downwards. If a name is
                    // missing, consumedLevelFolder becomes null, and no folder children are
                    // returned.
                    if (parentPaths != null)
                    {
						foreach (string folderPath in parentPaths)
						{
							BackupSetPBFolder nextFolder = consumedLevelFolder.SubFolders.FirstOrDefault(wf => wf.Name == folderPath) as BackupSetPBFolder;
							if (nextFolder == null)
							{
								consumedLevelFolder = null;
								break;
							}
							else
								consumedLevelFolder = nextFolder;
						}
                    }

                    // Only subfolders are returned for a list parent; its files are listed by
                    // ExecuteBrowseLookup.
                    if (consumedLevelFolder != null && consumedLevelFolder.SubFolders != null)
                    {
                        foreach (BackupSetPBFolder item in consumedLevelFolder.SubFolders)
                        {
                            if (item != null)
                            {
                                List<string> nodePaths = new List<string>();

                                if (parentPaths != null)
                                    nodePaths.AddRange(parentPaths);

                                nodePaths.Add(item.Name);

                                // Folder nodes store the list's Id together with the full folder
                                // path, so a later browse or child lookup reloads the list and
                                // walks the same names.
                                TreeNodeBackingObject backingObject = new TreeNodeBackingObject(int.MinValue,
                                                                                                currentFact.Id,
                                                                                                associatedBackupSet.BackupSetGuid,
                                                                                                nodePaths);

                                BackupTreeNodeInfo childNode = new BackupTreeNodeInfo(PersistTreeNodeBackingObject(backingObject),
                                                                                      item.Name,
                                                                                      BackupNodeContainerTypes.Folder);

                                returnChildren.Add(childNode);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY, string.Format(
                                                    "Exception during GetPBObjectChildren for user {0} on site collection {1}. Exception detail: {2}",
                                                    LOG_SITE_USER, LOG_SITE_URL, ex.ToString()),
                                                    UlsLoggingSeverity.Exception);
                _lastException = ex;
            }

            return returnChildren;
        }

        /// <summary>
        /// Resolves a search result's parent id chain starting at a list. A folder entry moves to
        /// the list's root folder without looking up its popped GUID. A list item entry returns the
        /// matching item folder or item directly. Any other type, or an empty chain, gives null.
        /// </summary>
        private PBSerializedObject GetSearchResultObjectRecurseList(BackupSetPBList list, ref string parentIds)
        {
            PBSerializedObject returnItem = null;

            if (list != null &&
                !string.IsNullOrEmpty(parentIds))
            {
                // New style parent object guids are of the form Folder:guid, File:guid,
                // ListItem:guid. When we pop, some objects take the short cut to the corresponding
                // nested collection (Folders, ListItemFolders, Files, Items).

                string nextParentType = BackupSetSearcher.PopParentObjectType(ref parentIds);
                Guid nextParentGuid = BackupSetSearcher.PopParentObjectId(ref parentIds);
                if (nextParentType == "BackupSetPBFolder")
                {
                    returnItem = GetSearchResultObjectRecurseFolder(list.RootFolder, ref parentIds);
                }
                else if (nextParentType == "BackupSetPBListItem")
                {
                    // List item folders are checked before plain items for the same GUID.
                    if (list.ListItemFolders.ContainsKey(nextParentGuid))
                        returnItem = list.ListItemFolders[nextParentGuid];
                    else if (list.Items.ContainsKey(nextParentGuid))
                        returnItem = list.Items[nextParentGuid];
                }
            }

            return returnItem;
        }

        /// <summary>
        /// Consumes one chain entry per level. A folder entry for a known subfolder returns that
        /// subfolder when the chain is used up, and descends into it otherwise. A file entry
        /// returns the file from the current folder. For a chain of root folder, folder F and file
        /// X, this method descends into F and then returns X.
        /// </summary>
        private PBSerializedObject GetSearchResultObjectRecurseFolder(BackupSetPBFolder folder, ref string parentIds)
        {
            PBSerializedObject returnItem = null;

            if (folder != null &&
                !string.IsNullOrEmpty(parentIds))
            {
                // New style parent object guids are of the form Folder:guid, File:guid,
                // ListItem:guid. When we pop, some objects take the short cut to the corresponding
                // nested collection (Folders, ListItemFolders, Files, Items).

                string nextParentType = BackupSetSearcher.PopParentObjectType(ref parentIds);
                Guid nextParentGuid = BackupSetSearcher.PopParentObjectId(ref parentIds);
                if (nextParentType == "BackupSetPBFolder")
                {
                    if (folder.SubFolders.ContainsKey(nextParentGuid))
                    {
                        if (string.IsNullOrEmpty(parentIds))
                            returnItem = folder.SubFolders[nextParentGuid];
                        else
                            returnItem = GetSearchResultObjectRecurseFolder(folder.SubFolders[nextParentGuid], ref parentIds);
                    }
                }
                else if (nextParentType == "BackupSetPBFile")
                {
                    // A file entry ends the walk, even if more entries remain in the chain.
                    if (folder.Files.ContainsKey(nextParentGuid))
                        returnItem = folder.Files[nextParentGuid];
                }
            }

            return returnItem;
        }

        /// <summary>
        /// Gets an object of a partial backup set as this instance's user sees it: the application model
        /// uncompresses it for the user of its active farm connection, so that is set to this instance's
        /// connection and read under one lock.
        /// </summary>
        private PBSerializedObject GetPartialBackupSetObject(Guid backupSetGuid, string backupSetRoot, Guid objectGuid)
        {
            // The assignment and the read stay inside one lock, so no other instance can swap the
            // shared connection between them. The model keeps this instance's connection as active
            // after the lock is released.
            lock (FarmConnectionLock)
            {
                AppModel.ActiveFarmConnection = _farmConnection;
                return AppModel.GetPartialBackupSetObject(backupSetGuid, backupSetRoot, objectGuid);
            }
        }

        private void ResetPersistedTreeNodeBackingDictionary()
        {
            // Replaces the dictionary in the view state rather than clearing it, so ids start
            // again at 1 and every earlier id becomes unknown.
            BackingTreeNodeObjects = new Dictionary<int, TreeNodeBackingObject>();
        }

        private TreeNodeBackingObject RetrievePersistedTreeNodeBackingObject(int nodeId)
        {
            // Retrieve the backing object matching the supplied ID value

            TreeNodeBackingObject returnValue = null;

            // Ids of 0 or less return null without a lookup, which covers the int.MinValue marker.
            // A positive id that is not in the dictionary makes the indexer throw
            // KeyNotFoundException.
            if (nodeId > 0)
            {
                // Guard against garbage and short-card the list item lookup

                returnValue = BackingTreeNodeObjects[nodeId];
            }

            return returnValue;
        }

        /// <summary>
        /// Keeps the input order and puts a null slot for each id of 0 or less. A null list gives
        /// null, and the callers' Count access on it then ends in their catch.
        /// </summary>
        private List<TreeNodeBackingObject> RetrievePersistedTreeNodeBackingObjects(List<int> uiObjectIds)
        {
            List<TreeNodeBackingObject> consumableObjectList = null;

            if (uiObjectIds != null)
            {
                consumableObjectList = new List<TreeNodeBackingObject>(uiObjectIds.Count);

                foreach (int currentObjectId in uiObjectIds)
                {
                    consumableObjectList.Add(RetrievePersistedTreeNodeBackingObject(currentObjectId));
                }
            }

            return consumableObjectList;
        }

        /// <summary>
        /// An object whose ItemId is below 1 gets Count + 1 as its id: with three stored nodes, a
        /// new one gets 4. Only dictionary replacement occurs, never removal, so such ids are new.
        /// An object with a positive ItemId is stored under it, overwriting any entry. A null node
        /// returns int.MinValue and is not stored.
        /// </summary>
        private int PersistTreeNodeBackingObject(TreeNodeBackingObject node)
        {
            int newObjectId = int.MinValue;

            if (node != null)
            {
                // Retrieve the backing dictionary and set the key and value pair for storage of this node.
                // Also returns the arbitrary id that indexes this node (as it will also be stored in the
                // BackupTreeNodeInfo object that is instantiated substantially after each persistence operation).

                Dictionary<int, TreeNodeBackingObject> backingList = BackingTreeNodeObjects;
                
                if (node.ItemId < 1)
                    node.ItemId = backingList.Count + 1;

                newObjectId = node.ItemId;
                backingList[newObjectId] = node;
            }

            return newObjectId;
        }

        #endregion Private Methods
    }
}
