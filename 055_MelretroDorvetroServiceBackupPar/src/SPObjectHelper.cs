/*
 * Static helpers that the partial backup and restore service uses around its SharePoint objects.
 * Most methods read the current site collection or web from the shared
 * SPDisposableObjectWrapper.Instance, so that wrapper must point at the target before the lock,
 * URL-building and HTTP-context helpers are called. Lock and unlock bracket a backup, and the
 * quota flag set while locking decides whether unlock does anything. The list-setting and record
 * helpers come in pairs: one relaxes a setting on a list object before items are restored, and the
 * other finds the list again by ID afterward and puts the setting back. The remaining methods walk
 * the local farm's database services, timer jobs, registry and Windows services to report SQL
 * servers, offline databases, install state and timer job state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Web;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SQL;
using Microsoft.Office.RecordsManagement.RecordsRepository;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Melretro.Dorvetro.SharePoint.Jobs;
using Microsoft.Win32;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    /// <summary>
    /// Keeps no per-call state apart from the cached install check; everything else is read live
    /// from the farm or the shared wrapper on each call.
    /// </summary>
    internal static class SPObjectHelper
    {
        /// <summary>
        /// Cached result of IsMoss: null until the first call, then true or false for the rest of
        /// the process.
        /// </summary>
        private static bool? isMossInstalled;

        private static string BackupRunningError = "BackupRestoreRunning";
        private static string ItemNotFoundError = "BackupItemNotFound";
        private static string RestoreError = "RestoreFailed";

        /// <summary>
        /// Sets the current site collection write-locked with a localized lock reason. A
        /// quota-exceeded failure is not fatal: it sets the ref flag, records warning 1320112 with
        /// the site URL and returns normally, while any other exception propagates. The caller must
        /// pass the same flag to UnlockSiteCollectionForBackup so that unlock skips a site that
        /// never got locked.
        /// </summary>
        internal static void LockSiteCollectionForBackup(SiteCollectionLockType lockType, IList<OperationMessage> operationMessages, ref bool isSiteCollectionQuotaExceeded)
        {
            // LockNone means no lock was requested, so nothing is opened or logged.
            if (lockType == SiteCollectionLockType.LockNone)
            {
                return;
            }

            // The administration object is opened by the wrapper's site ID and is disposed by the
            // using block once the change is made.
            using (SPSiteAdministration spSiteAdministration = new SPSiteAdministration(SPDisposableObjectWrapper.Instance.SPSite.ID))
            {
                try
                {
                    spSiteAdministration.WriteLocked = true;
                    // The lock reason is set after WriteLocked, so a quota failure on the first
                    // assignment leaves the reason unchanged.
                    spSiteAdministration.LockIssue = LocalizedStrings.Info_SiteCollectionLocked;
                }
                catch (Exception ex)
                {
                    // Only an error whose message contains the quota-exceeded text is treated as
                    // expected; the match is by substring on the message, not by exception type.
                    if (ex.Message.Contains(ErrorMessages._QuotaSizeExceeded))
                    {
                        isSiteCollectionQuotaExceeded = true;
                        var errorMessage = string.Format(ErrorMessages._1320112, SPDisposableObjectWrapper.Instance.SPSite.Url);
                        operationMessages.Add(new OperationMessage(1320112, errorMessage, OperationMessageLevel.Warning));
                        Logger.Instance.Warn(errorMessage, ex);
                    }
                    else
                    {
                        // The finally block below still runs and logs before the exception leaves
                        // this method.
                        throw;
                    }
                }
                finally
                {
                    // Runs on success, on the quota path and on a rethrow alike; which message it
                    // writes depends only on the quota flag.
                    Logger.Instance.Verbose(string.Format(isSiteCollectionQuotaExceeded ? "Site collection {0} is not locked" : "Site collection {0} is locked", SPDisposableObjectWrapper.Instance.SPSite.Url));
                }
            }
        }

        /// <summary>
        /// Reverses LockSiteCollectionForBackup by clearing WriteLocked and the lock reason. It
        /// does nothing when no lock was requested or when locking hit the quota limit, because in
        /// that case the site was never locked.
        /// </summary>
        internal static void UnlockSiteCollectionForBackup(SiteCollectionLockType lockType, bool isSiteCollectionQuotaExceeded)
        {
            if (lockType == SiteCollectionLockType.LockNone || isSiteCollectionQuotaExceeded)
            {
                return;
            }

            //The HTTP handler may have sent us to another web (SPWeb.ID) and that is OK.
            //added temporary fix for SPAdministration exception while performing site collection snapshot backups
            if (SPDisposableObjectWrapper.Instance.SPSite != null)
            {
                // A new administration object is opened on the site ID again, independent of the
                // one used while locking.
                using (SPSiteAdministration spSiteAdministration = new SPSiteAdministration(SPDisposableObjectWrapper.Instance.SPSite.ID))
                {
                    spSiteAdministration.WriteLocked = false;
                    // Setting LockIssue to null removes the reason text that was set when locking.
                    spSiteAdministration.LockIssue = null;
                    Logger.Instance.Verbose(string.Format("Site collection {0} is unlocked", SPDisposableObjectWrapper.Instance.SPSite.Url));
                }
            }
        }

        /// <summary>
        /// Joins the current web's absolute URL with the list's web-relative root folder URL,
        /// adding a slash only when the web URL does not already end with one. A null web URL
        /// yields just the root folder URL, because concatenating null adds nothing.
        /// </summary>
        internal static string GenerateAbsoluteListUrl(InternalPBList internalPBList)
        {
            string absoluteListUrl;

            if (SPDisposableObjectWrapper.Instance.SPWeb.Url == null || SPDisposableObjectWrapper.Instance.SPWeb.Url.EndsWith("/"))
            {
                // For a web URL that ends in a slash, such as a root web, the folder URL is
                // appended directly, so no double slash appears.
                absoluteListUrl = SPDisposableObjectWrapper.Instance.SPWeb.Url + internalPBList.RootFolderWebRelativeUrl;
            }
            else
            {
                absoluteListUrl = SPDisposableObjectWrapper.Instance.SPWeb.Url + "/" + internalPBList.RootFolderWebRelativeUrl;
            }

            return absoluteListUrl;
        }

        /// <summary>
        /// Same join as GenerateAbsoluteListUrl, but on the server-relative URL: /sites/a plus
        /// Lists/Tasks gives /sites/a/Lists/Tasks, while the root web's / plus Lists/Tasks gives
        /// /Lists/Tasks.
        /// </summary>
        internal static string GenerateServerRelativeListUrl(InternalPBList internalPBList)
        {
            string serverRelativeListUrl;

            if (SPDisposableObjectWrapper.Instance.SPWeb.ServerRelativeUrl == null || SPDisposableObjectWrapper.Instance.SPWeb.ServerRelativeUrl.EndsWith("/"))
            {
                serverRelativeListUrl = SPDisposableObjectWrapper.Instance.SPWeb.ServerRelativeUrl + internalPBList.RootFolderWebRelativeUrl;
            }
            else
            {
                serverRelativeListUrl = SPDisposableObjectWrapper.Instance.SPWeb.ServerRelativeUrl + "/" + internalPBList.RootFolderWebRelativeUrl;
            }

            return serverRelativeListUrl;
        }

        /// <summary>
        /// Takes the web URL from the shared wrapper's current web and leaves the joining to the
        /// two-argument overload.
        /// </summary>
        internal static string GenerateServerRelativeListItemFolderUrl(InternalPBListItem internalPBListItem)
        {
            return SPObjectHelper.GenerateServerRelativeListItemFolderUrl(SPDisposableObjectWrapper.Instance.SPWeb.ServerRelativeUrl, internalPBListItem.WebRelativeFolderUrl);
        }

        /// <summary>
        /// Adds a slash unless the web URL is null or exactly "/". Examples: / plus Docs/Sub gives
        /// /Docs/Sub; /sites/a plus Docs/Sub gives /sites/a/Docs/Sub; null plus Docs/Sub gives
        /// Docs/Sub with no leading slash.
        /// </summary>
        internal static string GenerateServerRelativeListItemFolderUrl(string webServerRelativeUrl, string listItemWebRelativeFolderUrl)
        {
            string serverRelativeListItemFolderUrl;

            //Site root in non-default web applications don't always appear to be "/", if the path is not "/", then the path is null
            if (webServerRelativeUrl == null || webServerRelativeUrl.Equals("/"))
            {
                serverRelativeListItemFolderUrl = webServerRelativeUrl + listItemWebRelativeFolderUrl;
            }
            else
            {
                serverRelativeListItemFolderUrl = webServerRelativeUrl + "/" + listItemWebRelativeFolderUrl;
            }

            return serverRelativeListItemFolderUrl;
        }

        /// <summary>
        /// Takes the web URL from the shared wrapper's current web and the locator's web-relative
        /// URL, and leaves the joining to the two-argument overload.
        /// </summary>
        internal static string GenerateServerRelativeListItemUrl(InternalPBListItemLocator internalPBListItemLocator)
        {
            return SPObjectHelper.GenerateServerRelativeListItemUrl(SPDisposableObjectWrapper.Instance.SPWeb.ServerRelativeUrl, internalPBListItemLocator.WebRelativeUrl);
        }

        /// <summary>
        /// Same rule as the folder overload: /sites/a with Shared Documents/a.docx gives
        /// /sites/a/Shared Documents/a.docx, and / with the same path gives /Shared
        /// Documents/a.docx.
        /// </summary>
        internal static string GenerateServerRelativeListItemUrl(string webServerRelativeUrl, string listItemWebRelativeUrl)
        {
            string serverRelativeListItemUrl;

            //Site root in non-default web applications don't always appear to be "/", if the path is not "/", then the path is null
            if (webServerRelativeUrl == null || webServerRelativeUrl.Equals("/"))
            {
                serverRelativeListItemUrl = webServerRelativeUrl + listItemWebRelativeUrl;
            }
            else
            {
                serverRelativeListItemUrl = webServerRelativeUrl + "/" + listItemWebRelativeUrl;
            }

            return serverRelativeListItemUrl;
        }

        /// <summary>
        /// Builds the web-relative URL of a child folder named by internalPBFolder under
        /// spParentFolder.
        /// </summary>
        internal static string GenerateFolderUrl(SPFolder spParentFolder, InternalPBFolder internalPBFolder)
        {
            // SPFolder.Url for root folders is an empty string
            string folderUrl;

            // A null or empty parent Url yields just the name; otherwise, for example, Lists/Tasks
            // and Sub give Lists/Tasks/Sub.
            if (string.IsNullOrEmpty(spParentFolder.Url))
            {
                folderUrl = internalPBFolder.Name;
            }
            else
            {
                folderUrl = spParentFolder.Url + "/" + internalPBFolder.Name;
            }

            return folderUrl;
        }

        /// <summary>
        /// Passes the folder's Url and the file name to the string overload.
        /// </summary>
        internal static string GenerateFileUrl(SPFolder spFolder, InternalPBFile internalPBFile)
        {
            return SPObjectHelper.GenerateFileUrl(spFolder.Url, internalPBFile.Name);
        }

        /// <summary>
        /// Same as the overload above, taking the name from a file locator instead of a file.
        /// </summary>
        internal static string GenerateFileUrl(SPFolder spFolder, InternalPBFileLocator internalPBFileLocator)
        {
            return SPObjectHelper.GenerateFileUrl(spFolder.Url, internalPBFileLocator.Name);
        }

        /// <summary>
        /// A null or empty folderUrl stands for the root folder, so the result is just the file
        /// name; otherwise, for example, Docs and a.txt give Docs/a.txt.
        /// </summary>
        internal static string GenerateFileUrl(string folderUrl, string filename)
        {
            if (!string.IsNullOrEmpty(folderUrl))
            {
                return folderUrl + "/" + filename;
            }
            else
            {
                return filename;
            }
        }

        /// <summary>
        /// Treats a folder as a list item when it carries the vti_listname property and directly
        /// holds no files. Both tests must pass: a folder with that property and one or more files
        /// returns false.
        /// </summary>
        internal static bool IsFolderAListItem(SPFolder spFolder)
        {
            if (spFolder.GetProperty("vti_listname") != null && spFolder.Files.Count == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Groups the farm's content databases by the address of their database server and skips
        /// any database whose name matches a Central Administration content database. The
        /// dictionary gives one SQLServer per address and the list keeps the servers in first-seen
        /// order; each database is added with its normalized data source, display name and
        /// connection string. Example: databases A and B on one address and C on another give two
        /// SQLServer entries, the first holding A and B.
        /// </summary>
        internal static IList<SQLServer> GetSQLServers()
        {
            IDictionary<string, SQLServer> sqlServersByIPAddress = new Dictionary<string, SQLServer>();
            IList<SQLServer> sqlServers = new List<SQLServer>();
            // These names are compared below ignoring case in the current culture, so a name that
            // differs only in case is still skipped.
            List<string> databases = SPObjectHelper.GetCentralAdminDatabases();
            // Walks every database service, each of its instances and each instance's databases,
            // keeping only databases whose type name equals the content database type name.
            foreach (SPDatabase spDatabase in from databaseService in new SPDatabaseServiceCollection(SPFarm.Local)
                    from databaseServiceInstance in databaseService.Instances.Cast<SPDatabaseServiceInstance>()
                    from database in databaseServiceInstance.Databases
                    where database.TypeName.Equals("Content Database")
                    select database)
            {
                if (!databases.Contains(spDatabase.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                {
                    SQLServer sqlServer;

                    // Reuses the server already created for this address, so databases that share
                    // a server end up under one entry.
                    if (!sqlServersByIPAddress.TryGetValue(spDatabase.Server.Address, out sqlServer))
                    {
                        sqlServer = new SQLServer(spDatabase.Server.Address);
                        sqlServersByIPAddress[spDatabase.Server.Address] = sqlServer;
                        sqlServers.Add(sqlServer);
                    }

                    sqlServer.AddSQLInstanceDatabase(spDatabase.NormalizedDataSource, spDatabase.DisplayName, spDatabase.DatabaseConnectionString);
                }
            }

            return sqlServers;
        }

        /// <summary>
        /// Collects the display names of the Central Administration web application's content
        /// databases, which GetSQLServers then leaves out.
        /// </summary>
        private static List<string> GetCentralAdminDatabases()
        {
            SPContentDatabaseCollection databases = SPAdministrationWebApplication.Local.ContentDatabases;
            List<string> toBeReturned = new List<string>();
            foreach (SPDatabase database in databases)
            {
                toBeReturned.Add(database.DisplayName);
            }
            return toBeReturned;
        }

        /// <summary>
        /// Checks for the Office Server registry key that matches the farm's SharePoint version.
        /// The key must hold non-empty BuildVersion and TemplatePath values, and the build's major
        /// version must be 12, 14, 15 or 16. The answer is worked out once and cached in
        /// isMossInstalled.
        /// </summary>
        internal static bool IsMoss()
        {
            if (isMossInstalled == null)
            {
                RegistryKey regKey = null;
                // A version outside the four cases listed leaves regKey null, so the result is
                // false.
                switch (SPObjectHelper.GetSharePointVersion())
                {
                    case SharePointVersion.SharePoint2007:
                        regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office Server\12.0");
                        break;
                    case SharePointVersion.SharePoint2010:
                        regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office Server\14.0");
                        break;
                    case SharePointVersion.SharePoint2013:
                        regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office Server\15.0");
                        break;
                    case SharePointVersion.SharePoint2016:
                        regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office Server\16.0");
                        break;
                }
                
                // Set before the key is read, so a missing key caches false rather than leaving
                // the cache null.
                isMossInstalled = false;
                // A using statement on a null reference is allowed; Dispose is called only when a
                // key was opened.
                using (regKey)
                if (regKey != null)
                {
                    string buildVersion = regKey.GetValue("BuildVersion").ToString();
                    string templatePath = regKey.GetValue("TemplatePath").ToString();
                    if (!string.IsNullOrEmpty(buildVersion) && !string.IsNullOrEmpty(templatePath))
                    {
                        // If the string does not parse as a version, the exception leaves this
                        // method, but the false cached above stays, so later calls return false.
                        Version version = new Version(buildVersion);
                        if (version.Major == 12 || version.Major == 14 || version.Major == 15 || version.Major == 16)
                        {
                            isMossInstalled = true;
                        }
                    }
                }
            }
            return isMossInstalled.Value;
        }

        /// <summary>
        /// Reads the build version from the local farm object; GetSharePointVersion turns it into a
        /// release.
        /// </summary>
        internal static Version GetFarmBuildVersion()
        {
            return SPFarm.Local.BuildVersion;
        }

        internal static Guid GetFarmId()
        {
            return SPFarm.Local.Id;
        }

        internal static SharePointVersion GetSharePointVersion()
        {
            // The mapping from build number to release is done by SharedHelper; IsMoss relies on
            // it to pick the registry key.
            return SharedHelper.GetSharePointVersion(GetFarmBuildVersion());
        }

        /// <summary>
        /// Treats a site as valid when it is non-null and reading its ReadOnly property does not
        /// throw.
        /// </summary>
        internal static bool IsSiteCollectionValid(SPSite spSite)
        {
            try
            {
                if (spSite != null)
                {
                    // The value read is not used; the read only serves as a probe, and any
                    // exception it raises makes the method return false.
                    bool isSiteReadOnly = spSite.ReadOnly;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Valid means non-null and Exists returning true; an exception thrown by Exists is
        /// swallowed and reported as false.
        /// </summary>
        internal static bool IsWebSiteValid(SPWeb spWeb)
        {
            try
            {
                if (spWeb != null && spWeb.Exists)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Turns force checkout back on after a restore, finding the list again by ID. It does
        /// nothing when the list is not found or already requires checkout. If Update fails, it
        /// re-reads the list once by root folder URL, ID and title, falling back to the object
        /// already held, and retries; a second failure is only logged at debug level.
        /// </summary>
        internal static void ReEnableForceCheckoutOnList(Guid listId)
        {
            SPList spList = SPObjectFinder.GetSPList(listId);

            if (spList != null && !spList.ForceCheckout)
            {
                Logger.Instance.Verbose(string.Format("Re-enabling force checkout on list {0}", spList.Title));

                spList.ForceCheckout = true;

                //If the item is in checkedout state, the below statement will fail.
                try
                {
                    spList.Update();
                }
                catch (Exception)
                {
                    try
                    {
                        //This can happen if the underlying List object has been changed since
                        //it was last read from the database - so we re-read the list from Database.
                        spList = SPObjectFinder.GetSPList(spList.RootFolder.Url, spList.ID, spList.Title) ?? spList;
                        // The setting is applied again because the re-read object carries the
                        // stored value, not the change made above.
                        spList.ForceCheckout = true;
                        spList.Update();
                    }
                    catch (Exception innerException)
                    {
                        Logger.Instance.Debug(string.Format("Could not update list {0} because of {1}; this does not necessarily indicate a problem", spList.Title, innerException.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Turns off force checkout so items can be restored, and returns true when it changed the
        /// setting, which tells the caller to call ReEnableForceCheckoutOnList later with the list
        /// ID. The list reference is first passed to the wrapper's RecycleSPList, and whatever that
        /// leaves in spList is the object changed here and handed back through the ref parameter.
        /// </summary>
        internal static bool DisableForceCheckoutOnList(ref SPList spList)
        {
            if (spList != null && spList.ForceCheckout)
            {
                Logger.Instance.Verbose(string.Format("Disabling force checkout on list {0} so that items can be restored", spList.Title));
                SPDisposableObjectWrapper.Instance.RecycleSPList(ref spList);

                spList.ForceCheckout = false;

                //If the item is in checkedout state, the below statement will fail.
                try
                {
                    spList.Update();
                }
                catch (Exception ex)
                {

                    Logger.Instance.Debug(string.Format("Could not update list {0} because of {1}; this does not necessarily indicate a problem", spList.Title, ex.Message));
                }

                // Returns true even when Update failed above, so the caller will still attempt the
                // matching re-enable.
                return true;
            }

            // False means the list was null or force checkout was already off, so nothing was
            // changed.
            return false;
        }

        /// <summary>
        /// Works like ReEnableForceCheckoutOnList but for AllowMultiResponses: it turns multiple
        /// responses off again, with the same single re-read and retry when Update fails.
        /// </summary>
        internal static void ReDisableAllowMultiResponsesOnList(Guid listId)
        {
            // The list is looked up afresh by ID rather than reusing the instance that
            // EnableAllowMultiResponsesOnList changed.
            SPList spList = SPObjectFinder.GetSPList(listId);

            if (spList != null && spList.AllowMultiResponses)
            {
                Logger.Instance.Verbose(string.Format("Re-disabling allow multiple responses on list {0}", spList.Title));

                spList.AllowMultiResponses = false;

                //If the item is in checkedout state, the below statement will fail.
                try
                {
                    spList.Update();
                }
                catch (Exception)
                {
                    try
                    {
                        //This can happen if the underlying List object has been changed since
                        //it was last read from the database - so we re-read the list from Database.
                        spList = SPObjectFinder.GetSPList(spList.RootFolder.Url, spList.ID, spList.Title) ?? spList;
                        spList.AllowMultiResponses = false;
                        spList.Update();
                    }
                    catch (Exception innerException)
                    {
                        Logger.Instance.Debug(string.Format("Could not update list {0} because of {1}; this does not necessarily indicate a problem", spList.Title, innerException.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Enables AllowMultiResponses so items can be restored, returning true only when it
        /// changed the setting; a true result pairs with a later
        /// ReDisableAllowMultiResponsesOnList. As with DisableForceCheckoutOnList, the list goes
        /// through RecycleSPList first and a failed Update is only logged.
        /// </summary>
        internal static bool EnableAllowMultiResponsesOnList(ref SPList spList)
        {
            if (spList != null && !spList.AllowMultiResponses)
            {
                Logger.Instance.Verbose(string.Format("Enabling allow multiple responses on list {0} so that items can be restored", spList.Title));
                SPDisposableObjectWrapper.Instance.RecycleSPList(ref spList);

                spList.AllowMultiResponses = true;

                //If the item is in checkedout state, the below statement will fail.
                try
                {
                    spList.Update();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug(string.Format("Could not update list {0} because of {1}; this does not necessarily indicate a problem", spList.Title, ex.Message));
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns content types off again on a list found by ID, with the same single re-read and
        /// retry when Update fails; it does nothing when the list is missing or content types are
        /// already off.
        /// </summary>
        internal static void ReDisableContentTypesEnabledOnList(Guid listId)
        {
            SPList spList = SPObjectFinder.GetSPList(listId);

            if (spList != null && spList.ContentTypesEnabled)
            {
                Logger.Instance.Verbose(string.Format("Re-disabling content types enabled on list {0}", spList.Title));

                spList.ContentTypesEnabled = false;

                //If the item is in checkedout state, the below statement will fail.
                try
                {
                    spList.Update();
                }
                catch (Exception)
                {
                    try
                    {
                        //This can happen if the underlying List object has been changed since
                        //it was last read from the database - so we re-read the list from Database.
                        spList = SPObjectFinder.GetSPList(spList.RootFolder.Url, spList.ID, spList.Title) ?? spList;
                        spList.ContentTypesEnabled = false;
                        spList.Update();
                    }
                    catch (Exception innerException)
                    {
                        Logger.Instance.Debug(string.Format("Could not update list {0} because of {1}; this does not necessarily indicate a problem", spList.Title, innerException.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Declares a restored item as a record again. It looks only when the list exists and has
        /// at least one item, and finds the item in Items by its GUID; a failed declaration is
        /// logged at debug level and swallowed.
        /// </summary>
        internal static void ReDeclareListItemAsRecord(Guid listItemId, Guid parentListId)
        {
            SPList spList = SPObjectFinder.GetSPList(parentListId);

            if (spList != null && spList.ItemCount > 0)
            {
                SPListItem spListItem = spList.Items[listItemId];

                if (spListItem != null)
                {
                    try
                    {
                        Logger.Instance.Verbose(string.Format("Re-declaring list item {0} as record", spListItem.Name));

                        //Note: Record declarations can fail if the item is pending file conversion, but re-trying the operation will resolve it
                        Records.DeclareItemAsRecord(spListItem);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Debug(string.Format("Could not re-declare list item {0} as record because of {1}; this does not necessarily indicate a problem", spListItem.Name, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Undeclares an item as a record, but only when the list has in-place records enabled and
        /// the item currently is a record. It returns true only when the undeclare call completed,
        /// which tells the caller to re-declare the item afterward with ReDeclareListItemAsRecord.
        /// An exception from any of the three Records calls is logged and gives false.
        /// </summary>
        internal static bool UndeclareListItemAsRecord(ref SPListItem spListItem, ref SPList spList)
        {
            if (spListItem != null && spList != null)
            {
                try
                {
                    if (Records.IsInPlaceRecordsEnabled(spList) && Records.IsRecord(spListItem))
                    {
                        Logger.Instance.Verbose(string.Format("Undeclaring list item {0} as record", spListItem.Name));

                        //Note: Record undeclarations can fail if the item is pending file conversion, but re-trying the operation will resolve it
                        Records.UndeclareItemAsRecord(spListItem);

                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug(string.Format("Could not undeclare list item {0} as record because of {1}; this does not necessarily indicate a problem", spListItem.Name, ex.Message));
                }
            }

            return false;
        }

        /// <summary>
        /// True when the local farm object can be obtained; SPFarm.Local is null when this machine
        /// cannot connect to a farm.
        /// </summary>
        internal static bool IsFarmAvailable()
        {
            if (SPFarm.Local == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Overload for upgrade list records, where the caller says whether the list's web is the
        /// root web. Hidden lists are excluded only when checkHidden is set. On the root web, lists
        /// titled User Information List or Converted Forms are excluded by exact, case-sensitive
        /// title match. This overload checks two titles; the SPList overload checks four.
        /// </summary>
        internal static bool IsListValidForBackup(UpgradeObjects.Internal.UpgradeInternalPBList spList, bool isRootWeb, bool checkHidden)
        {
            if (checkHidden && spList.Hidden)
            {
                return false;
            }

            if (isRootWeb && !string.IsNullOrEmpty(spList.Title))
            {
                if (spList.Title.Equals("User Information List") ||
                    spList.Title.Equals("Converted Forms"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Same rule as the upgrade overload, but reads the root-web flag from spList.ParentWeb and
        /// on the root web also excludes two fixed self-service recovery user list titles.
        /// </summary>
        internal static bool IsListValidForBackup(SPList spList, bool checkHidden)
        {
            //Need to be sure to only filter out lists based on SPList.Hidden if specified to do so.
            //There is a unique case where we need to re-instantiate a list that might be hidden, such as the User Information List.
            if (checkHidden && spList.Hidden)
            {
                return false;
            }

            // Title checks apply only on the root web; a list with one of these titles in a subweb
            // is kept.
            if (spList.ParentWeb.IsRootWeb && !string.IsNullOrEmpty(spList.Title))
            {
                if (spList.Title.Equals("User Information List") || spList.Title.Equals("Converted Forms") || 
                    spList.Title.Equals("Brabefen SharePoint Backup Self-Service Recovery Users") || spList.Title.Equals("Brabefen SharePoint Backup Self-Service Recovery Users 2013"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps a change log entry type onto the three differential categories. Add becomes Added;
        /// updates, renames, navigation changes and member, role and assignment additions or
        /// updates become Modified; Delete, MemberDelete and RoleDelete become Deleted; every other
        /// type, such as a move or a restore, gives Undefined.
        /// </summary>
        internal static DifferentialChangeType ResolveChangeType(SPChangeType spChangeType)
        {
            // Adding
            if (spChangeType == SPChangeType.Add)
            {
                return DifferentialChangeType.Added;
            }

            // Modifying
            else if (spChangeType == SPChangeType.AssignmentAdd ||
                spChangeType == SPChangeType.AssignmentDelete ||
                spChangeType == SPChangeType.MemberAdd ||
                spChangeType == SPChangeType.Navigation ||
                spChangeType == SPChangeType.Rename ||
                spChangeType == SPChangeType.RoleAdd ||
                spChangeType == SPChangeType.RoleUpdate ||
                spChangeType == SPChangeType.SystemUpdate ||
                spChangeType == SPChangeType.Update)
            {
                return DifferentialChangeType.Modified;
            }

            // Deleting
            else if (spChangeType == SPChangeType.Delete ||
                spChangeType == SPChangeType.MemberDelete ||
                spChangeType == SPChangeType.RoleDelete)
            {
                return DifferentialChangeType.Deleted;
            }

            return DifferentialChangeType.Undefined;
        }

        /// <summary>
        /// Convenience overload that discards the ID and title and returns only the list, or null
        /// when it cannot be resolved.
        /// </summary>
        internal static Microsoft.SharePoint.SPList GetLookupList(SPFieldLookup spFieldLookup)
        {
            Microsoft.SharePoint.SPList lookupList;
            Guid lookupListId;
            string lookupListTitle;

            GetLookupList(spFieldLookup, out lookupListId, out lookupListTitle, out lookupList);
            return lookupList;
        }

        /// <summary>
        /// Finds the list that a lookup field points at. The outputs start as Guid.Empty, null and
        /// null and stay that way unless LookupList has the shape of a GUID, so an empty value or a
        /// non-GUID token returns with nothing set. Every exception is swallowed, so a failed parse
        /// or list lookup can leave the ID set while the list and title stay null.
        /// </summary>
        internal static void GetLookupList(SPFieldLookup spFieldLookup, out Guid lookupListId, out string lookupListTitle, out Microsoft.SharePoint.SPList lookupList)
        {
            lookupListId = Guid.Empty;
            lookupListTitle = null;
            lookupList = null;

            //some of these can be site centric;
            //site-centric ones wont be a guid, so test it before asking for an SPList
            try
            {
                //some lookup lists can be "0" on a multilookup
                if (string.IsNullOrEmpty(spFieldLookup.LookupList))
                {
                    return;
                }

                //SPFieldMultiLookup may have "Lookup List" of [me]
                char[] lookupChars = spFieldLookup.LookupList.ToCharArray();
                bool valueIsGuid = false;
                // Shape test only: 36 characters with a hyphen at index 8 matches the plain
                // 8-4-4-4-12 form, and 38 characters starting with { and with a hyphen at index 9
                // matches the braced form. The Guid constructor below does the real validation.
                if (lookupChars.Length == 36 && lookupChars[8] == '-')
                {
                    valueIsGuid = true;
                }
                else if (lookupChars.Length == 38 && lookupChars[0] == '{' && lookupChars[9] == '-')
                {
                    valueIsGuid = true;
                }

                if (valueIsGuid)
                {
                    try
                    {
                        lookupListId = new Guid(spFieldLookup.LookupList);
                        //only do something with this if the list exists.
                        //its alright to re-instantiate hidden lists here.    
                        lookupList = SPObjectFinder.GetSPList(lookupListId);
                        // If no list comes back, reading Title throws and the catch below returns
                        // with lookupList null while lookupListId keeps the parsed value.
                        lookupListTitle = lookupList.Title;
                    }
                    catch
                    {
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the administration site ID from the shared resource provider object stored in the
        /// web application's property bag. The property is found by name with reflection, so a
        /// provider type without AdministrationSiteId gives a null PropertyInfo whose use throws.
        /// Returns Guid.Empty when the bag lacks the entry, when the entry is null, and on any
        /// exception.
        /// </summary>
        internal static Guid GetSSPSiteCollectionId(SPWebApplication spWebApplication)
        {
            try
            {
                Guid guid = Guid.Empty;
                if (spWebApplication.Properties != null && spWebApplication.Properties.Count > 0 && spWebApplication.Properties.ContainsKey("Microsoft.Office.Server.SharedResourceProvider") == true)
                {
                    //resolve MOSS-centric dlls - we are dealing with
                    //MS.O.S.SharedResourceProvider but don't have the ability to creare references.
                    object sharedResourceProvider = spWebApplication.Properties["Microsoft.Office.Server.SharedResourceProvider"];
                    if (sharedResourceProvider != null)
                    {
                        PropertyInfo administrationSiteIdProperty = sharedResourceProvider.GetType().GetProperty("AdministrationSiteId");
                        // The unboxing cast also throws if the property holds anything other than
                        // a Guid, which the catch below turns into Guid.Empty.
                        guid = (Guid)administrationSiteIdProperty.GetValue(sharedResourceProvider, null);
                    }
                }
                return guid;
            }
            catch
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Gets the shared-scope web part manager for a page file. With contextAware set, a
        /// temporary HttpContext from SetupHttpContext is in place for the call, and afterward
        /// HttpContext.Current is cleared to null whatever it held before.
        /// </summary>
        internal static SPLimitedWebPartManager GetLimitedWebPartManager(SPFile spFile, bool contextAware)
        {
            if (contextAware)
            {
                SetupHttpContext();
            }
            SPLimitedWebPartManager spWebPartManager = spFile.GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
            if (contextAware)
            {
                TearDownHttpContext();
            }
            return spWebPartManager;
        }

        /// <summary>
        /// Installs an HttpContext whose request URL is the current web's URL and whose response
        /// writes to an in-memory StringWriter, so code that reads HttpContext.Current finds a
        /// request for that web. When the wrapper has no web, it clears any existing context
        /// instead.
        /// </summary>
        internal static void SetupHttpContext()
        {
            if (SPDisposableObjectWrapper.Instance.SPWeb != null)
            {
                HttpContext.Current = new HttpContext(
                    new HttpRequest("", SPDisposableObjectWrapper.Instance.SPWeb.Url, ""),
                    new HttpResponse(new StringWriter()));
                //this is signalling the HTTP Handler that we are doing restore operations.
                HttpContext.Current.Items["HttpHandlerSPWeb"] = SPDisposableObjectWrapper.Instance.SPWeb;
                // Gives the constructed request an empty browser capabilities object, so code that
                // reads Request.Browser gets an object.
                HttpContext.Current.Request.Browser = new HttpBrowserCapabilities();
            }
            else
            {
                TearDownHttpContext();
            }
        }

        /// <summary>
        /// Clears the ambient HttpContext; SetupHttpContext and GetLimitedWebPartManager both rely
        /// on it to undo a context they installed.
        /// </summary>
        internal static void TearDownHttpContext()
        {
            HttpContext.Current = null;
        }

        /// <summary>
        /// Lists databases that exist but whose status is Offline or Disabled, across every
        /// database service instance in the local farm.
        /// </summary>
        internal static IList<LivePBDatabase> GetOfflineDatabases()
        {
            SPDatabaseServiceCollection spDatabaseServices = new SPDatabaseServiceCollection(SPFarm.Local);
            IList<LivePBDatabase> livePBDatabases = new List<LivePBDatabase>();

            foreach (SPDatabase database in from databaseService in spDatabaseServices
                from databaseServiceInstance in databaseService.Instances.Cast<SPDatabaseServiceInstance>()
                from database in databaseServiceInstance.Databases
                where database.Exists
                select database)
            {
                if (database.Status == SPObjectStatus.Offline || database.Status == SPObjectStatus.Disabled)
                {
                    // Each result carries the database's ID and names plus a server record with
                    // the server's ID, names, address, mapped role and the farm ID.
                    livePBDatabases.Add(new LivePBDatabase(database.Id, database.Name, database.DisplayName, new LivePBServer(database.Server.Id, database.Server.Name, database.Server.DisplayName, database.Server.Address, LivePBObjectFactory.ToPBServerRole(database.Server.Role), database.Farm.Id), database.Farm.Id));
                }
            }

            return livePBDatabases;
        }

        /// <summary>
        /// Only the template name BLOG, matched exactly and case-sensitively, is rejected; null,
        /// empty and every other template name count as supported.
        /// </summary>
        internal static bool IsWebSiteSupportedFromSnapshot(string webTemplateName)
        {
            //blogs are converted into ListSiteTemplateDefinition items when creating a web from a snapshot
            if (!string.IsNullOrEmpty(webTemplateName) && webTemplateName.Equals("BLOG"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps each database display name to its server address across all database types, not
        /// only content databases.
        /// </summary>
        internal static IDictionary<string, string> GetDataBasesBySPServer()
        {
            var databasesbySPServer = new Dictionary<string, string>();
            foreach (var database in from databaseService in new SPDatabaseServiceCollection(SPFarm.Local)
                     from databaseServiceInstance in databaseService.Instances.Cast<SPDatabaseServiceInstance>()
                     from database in databaseServiceInstance.Databases
                     select database)
            {
                // The first database seen with a given display name wins; later ones with the same
                // name are skipped, since Add would throw on a duplicate key.
                if (!databasesbySPServer.ContainsKey(database.DisplayName))
                {
                    databasesbySPServer.Add(database.DisplayName, database.Server.Address);
                }
            }
            return databasesbySPServer;
        }

        /// <summary>
        /// Searches the farm timer service for a job definition with the exact confirm-permissions
        /// job name; null or empty names are skipped before the comparison.
        /// </summary>
        internal static bool IsConfirmPermissionsTimerJobInstalled()
        {
            if (SPFarm.Local.TimerService.JobDefinitions.Any(spJobDefinition => !string.IsNullOrEmpty(spJobDefinition.Name) && spJobDefinition.Name.Equals("Brabefen SharePoint Backup Confirm Backup Service Permissions")))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Installs the confirm-permissions timer job once per farm, returning early when it
        /// already exists. It uses the local server when that runs a timer service instance,
        /// otherwise the first farm server that does; with none, it logs an error and stops.
        /// Install failures are logged at debug level and not rethrown.
        /// </summary>
        internal static void AddConfirmPermissionsTimerJob(SPSchedule spSchedule, string userName)
        {
            try
            {
                SPTimerService spTimerService = SPFarm.Local.TimerService;
                if (IsConfirmPermissionsTimerJobInstalled())
                {
                    return;
                }
                string timerServiceTypeName = spTimerService.TypeName;
                SPServer spServer = SPServer.Local;
                // A server counts as running the timer service when one of its service instances
                // has the same type name as the farm timer service.
                if (!spServer.ServiceInstances.Any(serviceInstance => serviceInstance.TypeName.Equals(timerServiceTypeName)))
                {
                    spServer = SPFarm.Local.Servers.FirstOrDefault(server => server.ServiceInstances.Any(serviceInstance => serviceInstance.TypeName.Equals(timerServiceTypeName)));
                }
                if (spServer == null)
                {
                    Logger.Instance.Error("No servers in this SharePoint farm are running a timer service; could not install confirm permissions timer job!");
                    return;
                }

                // The job is created under the same fixed name that
                // IsConfirmPermissionsTimerJobInstalled searches for, so a later call returns
                // early.
                if (ConfirmPermissionsJobDefinition.InstallJob("Brabefen SharePoint Backup Confirm Backup Service Permissions", userName, spServer, spSchedule))
                {
                    Logger.Instance.Verbose("Successfully installed confirm permissions job definition");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(string.Format("Could not install confirm permissions job definition because of {0}", ex.Message));
            }
        }

        /// <summary>
        /// Asks the first job definition with the confirm-permissions name to run now; when none is
        /// found it does nothing, and errors are logged at debug level, not thrown.
        /// </summary>
        internal static void ExecuteConfirmPermissionsTimerJob()
        {
            try
            {
                SPJobDefinition spJobDefinitionConfirmPermissions = SPFarm.Local.TimerService.JobDefinitions.FirstOrDefault(jobDefinition => !string.IsNullOrEmpty(jobDefinition.Name) && jobDefinition.Name.Equals("Brabefen SharePoint Backup Confirm Backup Service Permissions"));
                if (spJobDefinitionConfirmPermissions != null)
                {
                    Logger.Instance.Verbose("Executing confirm permissions timer job");
                    spJobDefinitionConfirmPermissions.RunNow();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(string.Format("Could not execute confirm permissions job definition because of {0}", ex.Message));
            }
        }

        /// <summary>
        /// Deletes the first job definition that matches either of two accepted names, so a job
        /// installed under either name is removed. One job is removed per call; when jobs under
        /// both names exist, a second call removes the other.
        /// </summary>
        internal static void DeleteConfirmPermissionsTimerJob()
        {
            try
            {
                SPJobDefinition spJobDefinitionConfirmPermissions = SPFarm.Local.TimerService.JobDefinitions.FirstOrDefault(jobDefinition => !string.IsNullOrEmpty(jobDefinition.Name) && (jobDefinition.Name.Equals("Melretro SharePoint Backup Confirm Backup Service Permissions") || jobDefinition.Name.Equals("Brabefen SharePoint Backup Confirm Backup Service Permissions")));
                if (spJobDefinitionConfirmPermissions != null)
                {
                    spJobDefinitionConfirmPermissions.Delete();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(string.Format("Could not delete confirm permissions job definition because of {0}", ex.Message));
            }
        }

        /// <summary>
        /// Restarts the SharePoint Timer service (SPTimerV4) on this machine when it appears among
        /// the installed services. A stopped service is started unless WMI reports it disabled; a
        /// service in any other state is stopped, waited on for up to 60 seconds, then started and
        /// waited on again for up to 60 seconds. Every failure, including a wait that times out, is
        /// logged at debug level and not rethrown.
        /// </summary>
        internal static void RestartTimerService()
        {
            Logger.Instance.Debug("Attempting to restart the SharePoint Timer service...");

            try
            {
                if (BackupServer.Instance.InstalledServices.Contains("SPTimerV4"))
                {
                    using (ServiceController svcTimerService = new ServiceController("SPTimerV4", Environment.MachineName))
                    {
                        if (svcTimerService.Status == ServiceControllerStatus.Stopped)
                        {
                            if (WmiHelper.IsServiceDisabled("SPTimerV4") == true)
                            {
                                Logger.Instance.Debug("Could not restart SharePoint Timer service because the service is disabled.");
                            }
                            else
                            {
                                svcTimerService.Start();
                                Logger.Instance.Verbose("SharePoint Timer service has been started.");
                            }
                        }
                        else
                        {
                            svcTimerService.Stop();
                            // Stop only requests the stop; waiting here keeps Start from being
                            // called while the service is still stopping, since Start throws
                            // unless the service is stopped.
                            svcTimerService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));

                            svcTimerService.Start();
                            Logger.Instance.Verbose("SharePoint Timer service has been restarted.");
                            svcTimerService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                        }
                    }
                }
                else
                {
                    Logger.Instance.Debug("The SharePoint Timer service is not installed on this server.");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(string.Format("Could not restart SharePoint Timer service because: {0}", ex.Message), ex);
            }
        }
    }
}
