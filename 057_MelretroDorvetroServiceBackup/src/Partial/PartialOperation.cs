/*
 * Provides the shared plumbing for operations configured by an InternalPartialOperationConfig,
 * plus two static helper classes for working with SharePoint objects. PartialOperation checks the
 * backup set directory and records its volume details on the config. It reports start and end
 * status to BackupServer's status queue when status sending is enabled, and on failure it marks
 * the operation as failed or aborted and removes a Copy operation's backup set directory.
 * SPObjectFinder looks up web applications, sites, webs, folders, lists, files, content types,
 * fields and role definitions, trying one identifier and then falling back to others. Several of
 * these lookups return null instead of throwing when nothing matches. SPObjectHelper checks
 * whether a user is an administrator, locks and unlocks site collections, toggles force checkout
 * on lists, builds server-relative URLs and decides which lists to back up.
 */
using System;
using System.IO;
using Melretro.Dorvetro.Service.Backup.Helpers;
using Melretro.Dorvetro.Service.Status;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Shared.SPWrappers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Melretro.Dorvetro.Service.Backup.Partial.Restore;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UpgradeObjects.Internal;


namespace Melretro.Dorvetro.Service.Backup.Partial
{
    /// <summary>
    /// Base for operations whose status is built from an InternalPartialOperationConfig. The
    /// helpers expect a set order: HandleOperationException sends a start status if none was sent,
    /// so an end status does not go out alone. SendSuccessfulEndStatus refuses to run unless
    /// OperationSuccess is already true.
    /// </summary>
    public abstract class PartialOperation : Operation
    {
        #region Fields

        /// <summary>
        /// Keeps the derived config type, which is the same object passed to the base constructor.
        /// This gives access to ManagementServiceName, BackupSetDirectory and OperationType, and
        /// lets the status factory be handed the partial config.
        /// </summary>
        private readonly InternalPartialOperationConfig operationConfig;

        /// <summary>
        /// Set once in Dispose; base.Dispose still runs on every call.
        /// </summary>
        private bool disposed;

        #endregion

        #region Abstract Methods

        /// <summary>
        /// Subclasses supply the operation-specific log messages for start, success and failure.
        /// </summary>
        protected abstract void LogOperationStart();
        protected abstract void LogOperationSuccess();
        protected abstract void LogOperationError(string errorText);

        #endregion

        #region Ctors

        protected PartialOperation(InternalPartialOperationConfig operationConfig)
            : base(operationConfig)
        {
            this.operationConfig = operationConfig;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Throws PBException when RequestBackupSetRoot does not exist. Otherwise it writes
        /// BytesPerSector and BackupSetDirectoryIsNetwork back onto the config, so it changes the
        /// config and must run before anything reads those two values.
        /// </summary>
        protected static void ValidateOperationConfigCommon(
            InternalPartialOperationConfig operationConfig)
        {
            if (!Directory.Exists(operationConfig.RequestBackupSetRoot))
            {
                throw new PBException(string.Format(BackupServiceResources.Exception_DirectoryDoesNotExist, operationConfig.RequestBackupSetRoot));
            }

            // Get the disk information for the backup set directory/drive
            int bytesPerSector;
            // Volume details come from the root of BackupSetDirectory, not RequestBackupSetRoot.
            // For example, "D:\Backups\Set1" gives "D:\" and a UNC path "\\server\share\x" gives
            // "\\server\share".
            FileIOHelper.GetVolumeDetails(Path.GetPathRoot(operationConfig.BackupSetDirectory), out bytesPerSector);
            operationConfig.BytesPerSector = bytesPerSector;
            operationConfig.BackupSetDirectoryIsNetwork = FileIOHelper.IsNetworkFile(operationConfig.BackupSetDirectory);
        }

        /// <summary>
        /// Failure path for an operation. It logs the exception, makes sure a start status exists
        /// and marks the operation failed. It then picks Aborted or RunningWithError, queues an end
        /// status carrying the byte counts and end time, and for Copy operations deletes the backup
        /// set directory. This method does not rethrow the exception it was given.
        /// </summary>
        protected void HandleOperationException(Exception exception)
        {
            try
            {
                // An abort is logged as information instead of as an error.
                if (exception is ThreadAbortException)
                {
                    //If exception came as a result of abort
                    Logger.Instance.Info(BackupServiceResources.Info_OperationAborted);
                }
                else
                {
                    Logger.Instance.Error(exception);
                }

                // Keeps the start/end pairing on the status queue even when the failure happened
                // before the start status went out.
                if (!SentStartStatus)
                {
                    SendStartStatus();
                }

                OperationEndTime = DateTime.UtcNow;
                OperationSuccess = false;

                // The base Abort flag decides the outcome. When it is true, the status is Aborted
                // with the abort resource text. When it is false, the status is RunningWithError
                // and the output is the exception's Message.
                if (Abort)
                {
                    StatusCode = OperationStatusCode.Aborted;
                    Output = BackupServiceResources.Info_OperationAborted;
                }
                else
                {
                    StatusCode = OperationStatusCode.RunningWithError;
                    Output = exception.Message;
                }

                // The factory returns a general status that is cast here. A wrong type would throw
                // InvalidCastException, which lands in the catch below.
                PartialEndOperationStatus endStatus =
                    (PartialEndOperationStatus)
                    PartialOperationStatusFactory.Create(OperationStatusType.EndOperation, operationConfig);

                endStatus.StatusCode = StatusCode;
                endStatus.UncompressedBytes = UncompressedBytes;
                endStatus.CompressedBytes = CompressedBytes;
                endStatus.EndTime = OperationEndTime;
                endStatus.ResultText = Output;
                // Without SendStatus the end status is built but never queued.
                if (BackupServer.Instance.ServiceConfig.SendStatus)
                {
                    BackupServer.Instance.StatusQueue.Enqueue(endStatus, operationConfig.ManagementServiceName);
                }

                // Only Copy operations lose their backup set directory on failure; the directory
                // is deleted recursively with all its contents.
                if (operationConfig.OperationType == OperationType.Copy)
                {
                    if (Directory.Exists(operationConfig.BackupSetDirectory))
                    {
                        Directory.Delete(operationConfig.BackupSetDirectory, true);
                    }
                }
            }
            catch (Exception e)
            {
                // This runs only when the handler itself fails. The operation is completed in the
                // queue manager before the handler's own exception is rethrown, and the exception
                // originally passed in is not rethrown.
                OperationQueueManager.Instance.CompleteOperation(this);
                Logger.Instance.Debug("Exception caught in operation exception handler");
                Logger.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// SentStartStatus becomes true only inside the SendStatus branch. With status sending off
        /// it stays false, so a later HandleOperationException calls this again, and again it does
        /// nothing.
        /// </summary>
        protected void SendStartStatus()
        {
            if (BackupServer.Instance.ServiceConfig.SendStatus)
            {
                PartialStartOperationStatus startStatus =
                    (PartialStartOperationStatus)
                    PartialOperationStatusFactory.Create(OperationStatusType.StartOperation, operationConfig);
                BackupServer.Instance.StatusQueue.Enqueue(startStatus, operationConfig.ManagementServiceName);

                Logger.Instance.Debug("Start status sent");
                SentStartStatus = true;
            }
        }

        protected void SendSuccessfulEndStatus()
        {
            // Guards against reporting success for a failed operation. The caller must set
            // OperationSuccess first.
            if (OperationSuccess == false)
            {
                throw new PBException("BUG: Operation was not successful, cannot send successful end status");
            }

            OperationEndTime = DateTime.UtcNow;
            PartialEndOperationStatus endStatus =
                (PartialEndOperationStatus)
                PartialOperationStatusFactory.Create(OperationStatusType.EndOperation, operationConfig);

            endStatus.StatusCode = StatusCode;
            endStatus.UncompressedBytes = UncompressedBytes;
            endStatus.CompressedBytes = CompressedBytes;
            endStatus.ResultText = Output;

            // Extra messages follow a blank line, one per line. For example, Output "Done" with
            // messages "A" and "B" gives "Done", an empty line, "A", then "B".
            if (AdditionalMessages.Count > 0)
            {
                endStatus.ResultText += Environment.NewLine;

                foreach (string message in AdditionalMessages)
                {
                    endStatus.ResultText += Environment.NewLine + message;
                }
            }
            if (BackupServer.Instance.ServiceConfig.SendStatus)
            {
                BackupServer.Instance.StatusQueue.Enqueue(endStatus, operationConfig.ManagementServiceName);
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// The finally makes sure base.Dispose runs even if the local bookkeeping throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!disposed)
                {
                    disposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion
    }
    /// <summary>
    /// SharePoint lookups that try one identifier and fall back to others. Some return null when
    /// nothing matches, while others throw.
    /// </summary>
    internal static class SPObjectFinder
    {
        /// <summary>
        /// Compares the id against every web application of every web service in the local farm. If
        /// no match is found, it throws PBException with the invalid web application resource text.
        /// </summary>
        internal static SPWebApplication GetSPWebApplication(Guid webAppId)
        {
            SPWebApplication spWebApplication = null;

            SPFarm farm = SPFarm.Local;
            SPWebServiceCollection spWebServices = new SPWebServiceCollection(farm);
            foreach (SPWebService spWebService in spWebServices)
            {
                foreach (SPWebApplication spWebApp in spWebService.WebApplications)
                {
                    if (spWebApp.Id.Equals(webAppId))
                    {
                        spWebApplication = spWebApp;
                        break;
                    }
                }
            }

            if (spWebApplication != null)
            {
                return spWebApplication;
            }

            throw new PBException(string.Format(BackupServiceResources.Exception_InvalidWebApplication));
        }

        internal static SPSite GetSPSite(Guid siteId)
        {
            return GetSPSite(siteId, null);
        }

        /// <summary>
        /// Tries the id first and swallows only FileNotFoundException, so other errors from the id
        /// lookup propagate. If a URL is also given and it opens, that site replaces and disposes
        /// the one found by id, so the URL wins when both resolve. Any error opening the URL is
        /// ignored. The result is null when neither works, and the caller is responsible for
        /// disposing the returned SPSite.
        /// </summary>
        internal static SPSite GetSPSite(Guid? siteId, string siteUrl)
        {
            SPSite spSite = null;

            if (siteId != null)
            {
                try
                {
                    spSite = new SPSite(siteId.Value);
                }
                catch (FileNotFoundException)
                {
                    //we couldn't find it so you definitely won't. Don't eat up this time.
                }
            }


            //if you clearly didn't find it with the id or you have a url attempt with that
            if (!String.IsNullOrEmpty(siteUrl))
            {
                try
                {
                    SPSite urlSite = new SPSite(siteUrl);
                    if (spSite != null)
                    {
                        spSite.Dispose();
                    }
                    spSite = urlSite;
                }
                catch (Exception)
                {
                    //if it wasn't there we couldn't open it and we don't care the exception.
                }

            }

            return spSite;
        }

        /// <summary>
        /// Same id-then-URL rule as GetSPSite, but here only FileNotFoundException is swallowed on
        /// the URL attempt too; other exceptions propagate. spSite must not be null.
        /// </summary>
        internal static SPWeb GetSPWeb(SPSite spSite, Guid? webId, string webUrl)
        {
            SPWeb spWeb = null;

            if (webId != null)
            {
                try
                {
                    spWeb = spSite.OpenWeb(webId.Value);
                }
                catch (FileNotFoundException)
                {
                    //we couldn't find it so you definitely won't. Don't eat up this time.
                }
            }


            //if you clearly didn't find it with the id or you have a url attempt with that
            if (!String.IsNullOrEmpty(webUrl))
            {
                try
                {
                    SPWeb urlWeb = spSite.OpenWeb(webUrl);
                    if (spWeb != null)
                    {
                        spWeb.Dispose();
                    }
                    spWeb = urlWeb;
                }
                catch (FileNotFoundException)
                {
                    //if it wasn't there we couldn't open it and we don't care the exception.
                }

            }

            return spWeb;
        }

        /// <summary>
        /// Generates the Url to specify to SPFolder in the SubFolders property,
        /// it assumes the Url of the parent specified, so it is up to the caller
        /// to specify the correct parent.
        /// </summary>
        /// <param name="spParentFolder">The parent folder.</param>
        /// <param name="internalPBFolder">The folder.</param>
        /// <returns>The Url to specify in the SpSubFolders property in order to
        /// get the desired subfolder</returns>
        private static string GenerateFolderUrl(SPFolder spParentFolder,
                                                InternalPBFolder internalPBFolder)
        {
            string url;

            // A parent with an empty Url (a root folder) gives just the child's name. Otherwise
            // the child name is joined with "/": parent "Shared Documents" and folder "Reports"
            // give "Shared Documents/Reports".
            if (String.IsNullOrEmpty(spParentFolder.Url))
            {
                url = internalPBFolder.Name;
            }
            else
            {
                url = (spParentFolder.Url + "/" + internalPBFolder.Name);
            }

            return url;
        }

        internal static SPFolder GetSPFolder(SPFolder spParentFolder,
                                             InternalPBFolder internalPBFolder)
        {
            try
            {
                // The SubFolders indexer throws ArgumentException when there is no such folder;
                // that is turned into null.
                return spParentFolder.SubFolders[GenerateFolderUrl(spParentFolder, internalPBFolder)];
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Tries three lookups in order: by URL with GetList, where any exception is swallowed;
        /// then by name, where only ArgumentException is swallowed; then by id. It returns null
        /// only when the id lookup throws ArgumentException. A name lookup that succeeds returns
        /// before the id is ever tried.
        /// </summary>
        internal static SPList GetSPList(SPWeb spWeb, string url, Guid id, string name)
        {
            //Search with url as main list url property (The one with GUIDS that will not change with migrations)
            try
            {
                if (!String.IsNullOrEmpty(url))
                {
                    SPList spList = spWeb.GetList(url);

                    if (spList != null)
                    {
                        return spList;
                    }
                }
            }
            catch (Exception)
            {
            }

            //Again if we didn't find it via url, be absolutely sure we won't find it with an unspecified name
            try
            {
                if (!String.IsNullOrEmpty(name))
                {
                    return spWeb.Lists[name];
                }
            }
            catch (ArgumentException)
            {
            }

            //And with an unspecified id.
            try
            {
                return spWeb.Lists[id];
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the list's stored server-relative root folder URL directly.
        /// </summary>
        internal static SPList GetSPList(SPWeb spWeb, PBList pbList)
        {
            return GetSPList(spWeb, pbList.RootFolderServerRelativeUrl, pbList.Id, pbList.Name);
        }

        /// <summary>
        /// Builds the server-relative URL from the current web's URL plus the list's web-relative
        /// root folder URL.
        /// </summary>
        internal static SPList GetSPList(SPWeb spWeb, InternalPBList internalPBList)
        {
            return GetSPList(spWeb, SPObjectHelper.GenerateServerRelativeListUrl(spWeb, internalPBList), internalPBList.Id, internalPBList.Name);
        }

        internal static SPFile GetSPFile(SPFolder spFolder, InternalPBFile internalPBFile)
        {
            try
            {
                // The file URL comes from SPObjectBuilder.GenerateFileUrl. A missing file makes
                // the indexer throw ArgumentException, which becomes null.
                return spFolder.Files[SPObjectBuilder.GenerateFileUrl(spFolder, internalPBFile)];
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Searches the given collection first. If nothing is found and traversal is requested, it
        /// recurses into parentWeb's content types, passing that web's ParentWeb as the next
        /// parent. The search stops at the first match or when the parent is null. For example, a
        /// miss in a subweb with parentWeb set to the root web searches the root's collection with
        /// null as the next parent, and that ends the recursion.
        /// </summary>
        internal static SPContentType GetSPContentTypeByName(SPContentTypeCollection spContentTypes, string contentTypeName, bool traverseHierarchy, SPWeb parentWeb)
        {
            SPContentType spContentType = spContentTypes[contentTypeName];

            if (spContentType == null && traverseHierarchy && parentWeb != null)
            {
                return GetSPContentTypeByName(parentWeb.ContentTypes, contentTypeName, true,
                                              parentWeb.ParentWeb);
            }

            return spContentType;
        }

        /// <summary>
        /// Climbs from the content type to its Parent until the field is found. Once the "0x"
        /// content type also misses, the bare throw passes on the lookup's original exception.
        /// </summary>
        internal static SPField GetSPFieldWithinContentType(SPContentType spContentType, string internalName)
        {
            while (true)
            {
                try
                {
                    return spContentType.Fields.GetFieldByInternalName(internalName);
                }
                catch
                {
                    if (spContentType.Id.ToString() == "0x")
                    {
                        //we're at the top of the hiearchy and didn't find it. Rethrow
                        throw;
                    }

                    spContentType = spContentType.Parent;
                }
            }
        }

        /// <summary>
        /// Tries two lookups and returns null when both fail. First it looks up the field by GUID
        /// in the item's fields. Then it maps the GUID to the saved field's DisplayName and looks
        /// that name up in the item's fields. All exceptions from both lookups are swallowed.
        /// </summary>
        internal static SPField GetSPFieldInListItem(SPListItem spListItem,
                                                     InternalPBListItem internalPBListItem,
                                                     InternalPBFieldList internalPBFields,
                                                     Guid internalPBFieldId)
        {
            //First we try to get the field in half direct ways

            SPField spField = null;

            //Get the field directly based on the item fields using the guid
            try
            {
                spField = spListItem.Fields[internalPBFieldId];
            }
            catch
            {
            }

            if (spField != null)
            {
                return spField;
            }

            //Get the field in the fields collection based on the display name
            try
            {
                InternalPBField internalPBField = null;


                try
                {
                    internalPBField = internalPBFields[internalPBFieldId];
                }
                catch
                {
                    //The field collection does not contain that GUID as a key, we can't get its display name. All is lost.
                    return null;
                }

                // If the saved field list held null for this GUID, the resulting
                // NullReferenceException is swallowed by the outer catch and spField stays null.
                spField = spListItem.Fields[internalPBField.DisplayName];
            }
            catch
            {
            }

            //Getting the field based on the display name
            return spField;
        }

        /// <summary>
        /// Tries role type, then id, then name, swallowing every exception along the way. The
        /// result is null only when all three fail.
        /// </summary>
        internal static SPRoleDefinition GetSPRoleDefinition(SPWeb spWeb, InternalPBRoleDefinition internalPBRoleDefinition)
        {
            //first try to Find it in all the security roles of the spweb (THIS IS THE RIGHT WAY)
            try
            {
                return spWeb.RoleDefinitions.GetByType(internalPBRoleDefinition.RoleType);
            }
            catch
            {
            }

            //Then try to find it by its current guid id in the database (in case the guids did not change)
            try
            {
                return spWeb.RoleDefinitions.GetById(internalPBRoleDefinition.Id);
            }
            catch
            {
            }

            //NOTE: This comparison should not be done, it should be enough with the role type
            //Then try to find it by its name in the database (in case this were not modified)
            try
            {
                return spWeb.RoleDefinitions[internalPBRoleDefinition.Name];
            }
            catch
            {
            }

            //We couldn't find it
            return null;
        }


    }

    /// <summary>
    /// Helpers for admin checks, site locking, force checkout, URL building and list filtering.
    /// </summary>
    internal static class SPObjectHelper
    {
        /// <summary>
        /// Compares login names case-insensitively against the owner, then the secondary contact,
        /// then the root web's site collection administrators. Errors reading the owner or
        /// secondary contact are swallowed, but errors from GetSiteAdmins propagate.
        /// </summary>
        internal static bool IsUserSiteCollectionAdmin(SPSite spSite, string username)
        {
            try
            {
                if (String.Compare(spSite.Owner.LoginName, username, true) == 0)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (spSite.SecondaryContact != null)
                {
                    if (String.Compare(spSite.SecondaryContact.LoginName, username, true) == 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {

            }

            List<string> siteAdmins = GetSiteAdmins(spSite.RootWeb);

            foreach (string siteAdmin in siteAdmins)
            {
                if (String.Compare(siteAdmin, username, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A user counts as a web admin when listed in SiteAdministrators. Failing that, and only
        /// on a web with unique role assignments, the user counts when bound directly or through a
        /// group to the Administrator role type.
        /// </summary>
        internal static bool IsUserWebSiteAdmin(SPWeb spWeb, string username)
        {
            //Now check the Site collection administrators
            List<string> webAdmins = GetSiteAdmins(spWeb);

            foreach (string webAdmin in webAdmins)
            {
                if (String.Compare(webAdmin, username, true) == 0)
                {
                    return true;
                }
            }

            //First check if the spweb has unique role assignments, to avoid unneeded effort
            if (spWeb.HasUniqueRoleAssignments)
            {
                //First check if the user is PART of the owners group

                List<string> siteWebs = GetWebAdmins(spWeb);

                foreach (string siteWeb in siteWebs)
                {
                    if (String.Compare(siteWeb, username, true) == 0)
                    {
                        return true;
                    }

                }
            }
            return false;
        }

        /// <summary>
        /// Return a list of the user logins that are site administrators of the web
        /// specified by the parameter
        /// </summary>
        /// <param name="spWeb"></param>
        /// <returns></returns>
        internal static List<string> GetSiteAdmins(SPWeb spWeb)
        {
            // Capacity is preset to the administrator count, so the list does not grow while it is
            // filled.
            List<string> admins = new List<string>(spWeb.SiteAdministrators.Count);

            foreach (SPUser siteAdmin in spWeb.SiteAdministrators)
            {
                admins.Add(siteAdmin.LoginName);
            }

            return admins;
        }

        /// <summary>
        /// Returns an empty list for a web that inherits permissions. Users can appear more than
        /// once when they reach the Administrator role through several assignments or groups.
        /// </summary>
        internal static List<string> GetWebAdmins(SPWeb spWeb)
        {
            List<string> users = new List<string>();

            if (spWeb.HasUniqueRoleAssignments)
            {
                foreach (SPRoleAssignment roleAssignement in spWeb.RoleAssignments)
                {
                    foreach (SPRoleDefinition roleDefinition in roleAssignement.RoleDefinitionBindings)
                    {
                        //If the role bound to the member is the administrator role, the member is an admin in the spweb
                        if (roleDefinition.Type == SPRoleType.Administrator)
                        {
                            // A member is checked as both user and group. Members of any other
                            // kind are skipped.
                            SPUser spUser = roleAssignement.Member as SPUser;

                            if (spUser != null)
                            {
                                users.Add(spUser.LoginName);
                            }

                            SPGroup spGroup = roleAssignement.Member as SPGroup;

                            if (spGroup != null)
                            {
                                foreach (SPUser spUserInGroup in spGroup.Users)
                                {
                                    users.Add(spUserInGroup.LoginName);
                                }
                            }
                        }
                    }

                }
            }

            return users;
        }

        /// <summary>
        /// Marks the site collection read-only and sets the lock message.
        /// UnlockSiteCollectionForBackup reverses both settings. The using block disposes the
        /// SPSiteAdministration.
        /// </summary>
        internal static void LockSiteCollectionForBackup(SPSite spSite)
        {
            using (SPSiteAdministration spSiteAdmin = new SPSiteAdministration(spSite.ID))
            {
                spSiteAdmin.ReadOnly = true;
                spSiteAdmin.LockIssue = BackupServiceResources.Info_SiteCollectionLocked;
                Logger.Instance.Debug(string.Format("Site collection {0} is locked", spSite.Url));
            }
        }

        internal static void UnlockSiteCollectionForBackup(SPSite spSite)
        {
            // A null site is ignored, so unlocking can be attempted even when no site was opened.
            if (spSite != null)
            {
                using (SPSiteAdministration spSiteAdmin = new SPSiteAdministration(spSite.ID))
                {
                    spSiteAdmin.ReadOnly = false;
                    spSiteAdmin.LockIssue = null;
                    Logger.Instance.Debug(string.Format("Site collection {0} is unlocked", spSite.Url));
                }
            }
        }

        /// <summary>
        /// Acts only when ForceCheckout is currently off. If Update fails, the list is fetched
        /// again by root folder URL, id and title, falling back to the same object when that lookup
        /// returns null, and the update is retried. A second failure is logged at debug level and
        /// swallowed.
        /// </summary>
        internal static void ReEnableForceCheckoutOnList(SPList spList)
        {
            if (spList != null)
            {
                if (!spList.ForceCheckout)
                {
                    Logger.Instance.Debug(string.Format("Re-enabling force checkout on list {0}", spList.Title));
                    spList.ForceCheckout = true;
                    try
                    {
                        spList.Update();
                    }
                    catch (Exception)
                    {
                        try
                        {
                            spList = SPObjectFinder.GetSPList(spList.ParentWeb, spList.RootFolder.Url, spList.ID, spList.Title) ?? spList;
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
        }

        /// <summary>
        /// Returns true whenever the flag was on and has been turned off in memory, even if Update
        /// failed and was only logged. It returns false for a null list or when force checkout was
        /// already off.
        /// </summary>
        internal static bool DisableForceCheckoutOnList(SPList spList)
        {
            if (spList != null)
            {
                if (spList.ForceCheckout)
                {
                    Logger.Instance.Debug(string.Format("Disabling force checkout on list {0} so that items can be restored", spList.Title));
                    spList.ForceCheckout = false;
                    try
                    {
                        spList.Update();
                    }
                    catch (Exception updateException)
                    {
                        Logger.Instance.Debug(string.Format("Could not update list {0} because of {1}; this does not necessarily indicate a problem", spList.Title, updateException.Message));
                    }
                    return true;
                }
            }

            return false;
        }

        internal static string GenerateServerRelativeListUrl(SPWeb spWeb, InternalPBList internalPBList)
        {
            // A root web URL of "/" already ends in a slash, so none is added: "/" plus
            // "Lists/Tasks" gives "/Lists/Tasks", while "/sites/hr" gives "/sites/hr/Lists/Tasks".
            // A null web URL concatenates as an empty string.
            if (spWeb.ServerRelativeUrl == null || spWeb.ServerRelativeUrl.Equals("/"))
            {
                return spWeb.ServerRelativeUrl + internalPBList.RootFolderWebRelativeUrl;
            }
            return spWeb.ServerRelativeUrl + "/" + internalPBList.RootFolderWebRelativeUrl;
        }

        internal static string GenerateServerRelativeListItemFolderUrl(SPWeb spWeb, InternalPBListItem internalPBListItem)
        {
            // Same joining rule as GenerateServerRelativeListUrl, applied to the item's
            // web-relative folder URL.
            if (spWeb.ServerRelativeUrl == null || spWeb.ServerRelativeUrl.Equals("/"))
            {
                return spWeb.ServerRelativeUrl + internalPBListItem.WebRelativeFolderUrl;
            }
            else
            {
                return spWeb.ServerRelativeUrl + "/" + internalPBListItem.WebRelativeFolderUrl;
            }
        }

        /// <summary>
        /// Excludes hidden lists when checkHidden is set. On a root web it also excludes lists
        /// titled exactly "User Information List" or "Converted Forms", using a case-sensitive
        /// comparison. Here the caller supplies isRootWeb.
        /// </summary>
        internal static bool IsListValidForBackup(UpgradeInternalPBList spList, bool isRootWeb, bool checkHidden)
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
        /// Same rules as the overload above, but whether the list is on a root web comes from
        /// spList.ParentWeb.IsRootWeb.
        /// </summary>
        internal static bool IsListValidForBackup(SPList spList, bool checkHidden)
        {
            if (checkHidden && spList.Hidden)
            {
                return false;
            }

            if (spList.ParentWeb.IsRootWeb && !String.IsNullOrEmpty(spList.Title))
            {
                if (spList.Title.Equals("User Information List") ||
                    spList.Title.Equals("Converted Forms"))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
