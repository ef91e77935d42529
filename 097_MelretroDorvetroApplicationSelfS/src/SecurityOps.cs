using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Linq;
using Melretro.IO;
using Melretro.Dorvetro.Shared.SelfService;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    /// <summary>
    /// This class provides static methods to check permissions on backed-up objects, using both the live SharePoint objects and the role assignments stored in the backup.
    /// </summary>
    internal static class SecurityOps
    {
        private static readonly string LOG_CATEGORY = "SecurityOps";
        private static string LOG_SITE_URL { get { return SPContext.Current.Site.Url.ToString(); } }
        
        /// <summary>
        /// This method ensures the caller of this method has access to a library.  Access is granted if the user can open the live library
        /// or the role assignments stored in the backup grant the Open permission.
        /// </summary>
        /// <returns>
        /// <br />* True is returned if the user has access to the library
        /// <br />* False is returned if the user does not have the access
        /// <br />
        /// <br />Results are cached in the tracking summary.</returns>
        /// <param name="backupSetLibrary">The library to check.</param>
        /// <param name="currentUser">The user being checked.</param>
        /// <param name="backupSetGuid">A GUID of the backup set the library comes from.</param>
        /// <param name="securitySummary">Tracking class that stores already checked libraries and items.</param>
        public static bool IsAccessAllowedToLibrary(BackupSetPBList backupSetLibrary,
                                                    SPUser currentUser,
                                                    Guid backupSetGuid,
                                                    SecurityCheckTrackingSummary securitySummary)
        {
            bool isAccessAllowed = false; //Start as false.  Must pass to be true.


            if (securitySummary.IsSiteAdmin)
            {
                isAccessAllowed = true;
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"IsAccessAllowedToLibrary: isAccessAllowed = 'True' for user {0} on site collection {1}. BackupSetPBList: '{2}' ({3}). User is site collection administrator.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetLibrary.Name,
                                                    backupSetLibrary.Id),
                                      UlsLoggingSeverity.Informational);
            }
            else if (securitySummary.LibrariesUserCanOpen.Contains(backupSetLibrary.Id))
            {
                isAccessAllowed = true;
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"IsAccessAllowedToLibrary: isAccessAllowed = 'True' for user {0} on site collection {1}. BackupSetPBList: '{2}' ({3}). Cached result of a previous check.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetLibrary.Name,
                                                    backupSetLibrary.Id),
                                      UlsLoggingSeverity.Informational);
            }
            else if ((securitySummary.LibrariesUserCannotOpen.ContainsKey(backupSetGuid) == false)
                     || (securitySummary.LibrariesUserCannotOpen[backupSetGuid].Contains(backupSetLibrary.Id) == false))
            {
                PermissionCheckState resultOfCheck = PermissionCheckState.Undefined;

                PermissionCheckState liveResults = IsAccessValidatedThroughLiveLibrary(backupSetLibrary,
                                                                                        SPBasePermissions.Open,
                                                                                        currentUser);

                //...(assuming this is not already true)...
                if (liveResults != PermissionCheckState.Passed)
                {
                    resultOfCheck = IsAccessValidatedThroughBackupSet(backupSetLibrary,
                                                                        SPBasePermissions.Open,
                                                                        currentUser,
                                                                        securitySummary);
                }
                if ((liveResults == PermissionCheckState.Passed) || (resultOfCheck == PermissionCheckState.Passed))
                {
                    isAccessAllowed = true;
                    securitySummary.LibrariesUserCanOpen.Add(backupSetLibrary.Id);
                }
                else
                {
                    if (securitySummary.LibrariesUserCannotOpen.ContainsKey(backupSetGuid) == false)
                    {
                        securitySummary.LibrariesUserCannotOpen.Add(backupSetGuid, new List<Guid>(new Guid[] { backupSetLibrary.Id }));
                    }
                    else
                    {
                        securitySummary.LibrariesUserCannotOpen[backupSetGuid].Add(backupSetLibrary.Id);
                    }
                }
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"IsAccessAllowedToLibrary: isAccessAllowed = '{4}' for user {0} on site collection {1}. BackupSetPBList: '{2}' ({3}). See preceding backup and live check results.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetLibrary.Name,
                                                    backupSetLibrary.Id,
                                                    isAccessAllowed),
                                      UlsLoggingSeverity.Informational);
            }
            else
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"IsAccessAllowedToLibrary: isAccessAllowed = 'False' for user {0} on site collection {1}. BackupSetPBList: '{2}' ({3}). Cached result of a previous check.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetLibrary.Name,
                                                    backupSetLibrary.Id),
                                      UlsLoggingSeverity.Informational);
            }

            return isAccessAllowed;
        }

        /// <summary>
        /// This method ensures the caller of this method has access to a list's contents.
        /// </summary>
        /// <returns>
        /// <br />* True is returned if the user has access to the library contents
        /// <br />* False is returned if the user does not have the access
        /// <br />
        /// <br />Results are cached in the tracking summary.</returns>
        /// <param name="backupSetLibrary">The library whose contents to check.</param>
        /// <param name="currentUser">The user being checked.</param>
        /// <param name="backupSetGuid">A GUID of the group of list items we are checking (backup set).</param>
        /// <param name="securitySummary">Tracking class that stores already checked libraries and items.</param>
        public static bool AreLibraryContentsExposed(BackupSetPBList backupSetLibrary,
                                                        SPUser currentUser,
                                                        Guid backupSetGuid,
                                                        SecurityCheckTrackingSummary securitySummary)
        {
            bool areContentsAccessible = false; //Start as false.  Must pass to be true.

            if (securitySummary.IsSiteAdmin)
            {
                areContentsAccessible = true;
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"AreLibraryContentsExposed: areContentsAccessible = 'True' for user {0} on site collection {1}. BackupSetPBList: '{2}' ({3}). User is site collection administrator.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetLibrary.Name,
                                                    backupSetLibrary.Id),
                                      UlsLoggingSeverity.Informational);
            }
            else if ((securitySummary.LibraryContentsExposed.ContainsKey(backupSetGuid))
                     && (securitySummary.LibraryContentsExposed[backupSetGuid].Contains(backupSetLibrary.Id)))
            {
                areContentsAccessible = true;
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"AreLibraryContentsExposed: areContentsAccessible = 'True' for user {0} on site collection {1}. BackupSetPBList: '{2}' ({3}). Cached result of a previous check.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetLibrary.Name,
                                                    backupSetLibrary.Id),
                                      UlsLoggingSeverity.Informational);
            }
            else if ((securitySummary.LibrariesUserCannotOpen.ContainsKey(backupSetGuid) == false)
                     || (securitySummary.LibrariesUserCannotOpen[backupSetGuid].Contains(backupSetLibrary.Id) == false))
            {
                PermissionCheckState liveResults = PermissionCheckState.Undefined;

                liveResults = IsAccessValidatedThroughLiveLibrary(backupSetLibrary,
                                                                    SPBasePermissions.ViewListItems,
                                                                    currentUser);

                if (IsAccessValidatedThroughBackupSet(backupSetLibrary,
                                                        SPBasePermissions.ViewListItems,
                                                        currentUser,
                                                        securitySummary) == PermissionCheckState.Passed)
                {
                    if ((liveResults == PermissionCheckState.Passed) || (liveResults == PermissionCheckState.CheckNotPossible))
                    {
                        areContentsAccessible = true;
                    }
                }

                if (areContentsAccessible)
                {
                    if (securitySummary.LibraryContentsExposed.ContainsKey(backupSetGuid) == false)
                    {
                        securitySummary.LibraryContentsExposed.Add(backupSetGuid, new List<Guid>(new Guid[] { backupSetLibrary.Id }));
                    }
                    else
                    {
                        securitySummary.LibraryContentsExposed[backupSetGuid].Add(backupSetLibrary.Id);
                    }
                }
                else
                {
                    if (securitySummary.LibraryContentsBlocked.ContainsKey(backupSetGuid) == false)
                    {
                        securitySummary.LibraryContentsBlocked.Add(backupSetGuid, new List<Guid>(new Guid[] { backupSetLibrary.Id }));
                    }
                    else
                    {
                        securitySummary.LibraryContentsBlocked[backupSetGuid].Add(backupSetLibrary.Id);
                    }
                }


                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"AreLibraryContentsExposed: areContentsAccessible = '{4}' for user {0} on site collection {1}. BackupSetPBList: '{2}' ({3}). See preceding backup and live check results.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetLibrary.Name,
                                                    backupSetLibrary.Id,
                                                    areContentsAccessible),
                                      UlsLoggingSeverity.Informational);
            }
            else
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"AreLibraryContentsExposed: areContentsAccessible = 'False' for user {0} on site collection {1}. BackupSetPBList: '{2}' ({3}). Cached result of a previous check.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetLibrary.Name,
                                                    backupSetLibrary.Id),
                                      UlsLoggingSeverity.Informational);
            }
            return areContentsAccessible;
        }




        /// <summary>
        /// This method ensures the caller of this method has access to an individual item inside a Document Library.  The item may have Unique Role Assignments; otherwise
        /// the role assignments of the parent library are used.
        /// </summary>
        /// <returns>
        /// <br />* True is returned if the user has access to the item contents
        /// <br />* False is returned if the user does not have the access</returns>
        /// <param name="backupSetFile">A backup item that represents an actual file or folder in a Document Library.</param>
        /// <param name="parentLibrary">The Document library the item lives within.</param>
        /// <param name="backupSetGuid">The backup set (immutable) GUID the elements are coming from.</param>
        /// <param name="currentUser">The user to check permissions against</param>
        /// <param name="securitySummary">Tracking class that stores already checked libraries and items.</param>
        public static bool AreFileContentsExposed(BackupSetPBFile backupSetFile,
                                                    BackupSetPBList parentLibrary,
                                                    Guid backupSetGuid,
                                                    SPUser currentUser,
                                                    SecurityCheckTrackingSummary securitySummary)
        {
            bool areContentsAccessible = false; //Start as false.  Must pass to be true.


            if (securitySummary.IsSiteAdmin)
            {
                areContentsAccessible = true;
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"AreListItemContentsExposed: areContentsAccessible = 'True' for user {0} on site collection {1}. BackupSetPBFile: '{2}' (ListItem ID: {3}). User is site collection administrator.",
                                                                                                   currentUser.LoginName,
                                                                                                   LOG_SITE_URL,
                                                                                                   backupSetFile.Name,
                                                                                                   backupSetFile.ListItemUniqueId),
                                      UlsLoggingSeverity.Informational);
            }
            else
            {
                PermissionCheckState backupResults = PermissionCheckState.Undefined;
                PermissionCheckState liveResults = PermissionCheckState.Undefined;

                liveResults = IsAccessValidatedThroughLiveListItem(backupSetFile,
                                                                    parentLibrary,
                                                                    SPBasePermissions.ViewListItems,
                                                                    currentUser);

                if (backupSetFile.HasUniqueRoleAssignments)
                {
                    backupResults = IsAccessValidatedThroughBackupSet(backupSetFile,
                                                                        SPBasePermissions.ViewListItems,
                                                                        currentUser,
                                                                        securitySummary);
                }
                else
                {
                    backupResults = IsAccessValidatedThroughBackupSet(parentLibrary,
                                                        SPBasePermissions.ViewListItems,
                                                        currentUser,
                                                        securitySummary);
                }
                if (backupResults == PermissionCheckState.Passed)
                {
                    if ((liveResults == PermissionCheckState.Passed) || (liveResults == PermissionCheckState.CheckNotPossible))
                    {
                        areContentsAccessible = true;
                    }
                }
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"AreListItemContentsExposed: areContentsAccessible = '{4}' for user {0} on site collection {1}. BackupSetPBFile: '{2}' (ListItem ID: {3}). See preceding backup and live check results.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetFile.Name,
                                                    backupSetFile.ListItemUniqueId,
                                                    areContentsAccessible),
                                      UlsLoggingSeverity.Informational);
            }
            return areContentsAccessible;
        }




        /// <summary>
        /// This method ensures the caller of this method has access to a Backup Set's Web site.
        /// </summary>
        /// <returns>True or False as to whether the user has access to the object.</returns>
        /// <param name="backupSetWeb">The backup web to check.</param>
        /// <param name="currentUser">The user to validate</param>
        /// <param name="backupSetGuid">The immutable guid of the backup set the web comes from; used for tracking.</param>
        /// <param name="securitySummary">Tracking data about the checks performed.</param>
        public static bool IsAccessAllowedToWeb(BackupSetPBWeb backupSetWeb,
                                                SPUser currentUser,
                                                Guid backupSetGuid,
                                                SecurityCheckTrackingSummary securitySummary)
        {
            bool isAccessAllowed = false; //Start as false.  Must pass to be true.


            if (securitySummary.IsSiteAdmin)
            {
                isAccessAllowed = true;
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"IsAccessAllowedToWeb: isAccessAllowed = 'True' for user {0} on site collection {1}. BackupSetPBWeb: '{2}' ({3}). User is site collection administrator.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetWeb.Name,
                                                    backupSetWeb.Id),
                                      UlsLoggingSeverity.Informational);
            }
            else if (securitySummary.WebsUserCanOpen.Contains(backupSetWeb.Id))
            {
                isAccessAllowed = true;
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"IsAccessAllowedToWeb: isAccessAllowed = 'True' for user {0} on site collection {1}. BackupSetPBWeb: '{2}' ({3}). Cached result of a previous check.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetWeb.Name,
                                                    backupSetWeb.Id),
                                      UlsLoggingSeverity.Informational);
            }
            else if ((securitySummary.WebsUserCannotOpen.ContainsKey(backupSetGuid) == false)
                || (securitySummary.WebsUserCannotOpen[backupSetGuid].Contains(backupSetWeb.Id) == false))
            {
                PermissionCheckState resultOfCheck = PermissionCheckState.Undefined;
                PermissionCheckState liveResults = IsAccessValidatedThroughLiveWeb(backupSetWeb,
                                                                                    SPBasePermissions.Open,
                                                                                    currentUser);

                //...(assuming this is not already true)...
                if (liveResults != PermissionCheckState.Passed)
                {
                    resultOfCheck = IsAccessValidatedThroughBackupSet(backupSetWeb,
                                                                        SPBasePermissions.Open,
                                                                        currentUser,
                                                                        securitySummary);
                }
                if ((liveResults == PermissionCheckState.Passed) || (resultOfCheck == PermissionCheckState.Passed))
                {
                    isAccessAllowed = true;
                    securitySummary.WebsUserCanOpen.Add(backupSetWeb.Id);
                }
                else
                {
                    if (securitySummary.WebsUserCannotOpen.ContainsKey(backupSetGuid) == false)
                    {
                        securitySummary.WebsUserCannotOpen.Add(backupSetGuid, new List<Guid>(new Guid[] { backupSetWeb.Id }));
                    }
                    else
                    {
                        securitySummary.WebsUserCannotOpen[backupSetGuid].Add(backupSetWeb.Id);
                    }
                }
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"IsAccessAllowedToWeb: isAccessAllowed = '{4}' for user {0} on site collection {1}. BackupSetPBWeb: '{2}' ({3}). See preceding backup and live check results.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetWeb.Name,
                                                    backupSetWeb.Id,
                                                    isAccessAllowed),
                                      UlsLoggingSeverity.Informational);
            }
            else
            {
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"IsAccessAllowedToWeb: isAccessAllowed = 'False' for user {0} on site collection {1}. BackupSetPBWeb: '{2}' ({3}). Cached result of a previous check.",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    backupSetWeb.Name,
                                                    backupSetWeb.Id),
                                      UlsLoggingSeverity.Informational);
            }

            return isAccessAllowed;
        }



        /// <summary>
        /// This method walks the role assignments stored in the backup for an object and checks whether the user is assigned, directly, through a domain group
        /// <br /> or through a SharePoint group, and whether a bound role definition holds the requested permission mask.
        /// </summary>
        /// <returns>Passed, Failed, or Undefined upon an error.</returns>
        /// <param name="targetObject">The backed-up web, list or file whose role assignments to check.</param>
        /// <param name="permMask">The permission mask needed.</param>
        /// <param name="currentUser">The user whose access to verify</param>
        /// <param name="trackingBag">Tracking object holding already checked domain groups and SharePoint group memberships.</param>
        private static PermissionCheckState IsAccessValidatedThroughBackupSet(PBSerializedObject targetObject,
                                                                              SPBasePermissions permMask,
                                                                              SPUser currentUser,
                                                                              SecurityCheckTrackingSummary trackingBag)
        {
            PermissionCheckState resultOfCheck = PermissionCheckState.CheckNotPossible;
            bool passAllChecks = false;
            string passData = string.Empty;
            string passRole = string.Empty;
            int permMaskInt = Convert.ToInt32(permMask);
            PBRoleAssignmentList roleAssignments = new PBRoleAssignmentList();
            
            try
            {
                //Retrieve the role assignments list from the object containing them.
                if (targetObject is PBWeb)
                {
                    roleAssignments = ((PBWeb)targetObject).RoleAssignments;
                }
                else if (targetObject is PBList)
                {
                    roleAssignments = ((PBList)targetObject).RoleAssignments;
                }
                else if (targetObject is PBFile)
                {
                    roleAssignments = ((PBFile)targetObject).RoleAssignments;
                }

                //For each member inside the role assignments list...
                foreach (PBRoleAssignment roleAssignment in roleAssignments)
                {
                    bool passMemberships = false;

                    //The principal may either be a user or a group.

                    if (roleAssignment.Member is PBUser) //is a PBUser
                    {
                        PBUser user = (PBUser)roleAssignment.Member;
                        if (user.IsDomainGroup)
                        {
                            if (IsUserInDomainGroup(currentUser, user.LoginName, trackingBag) == PermissionCheckState.Passed)
                            {
                                passMemberships = true;
                                passData = string.Format("backup-based domain group membership in '{0}'", user.LoginName);
                            }
                        }
                        else
                        {
                            if (string.Compare(user.LoginName, currentUser.LoginName, true) == 0)
                            {
                                passMemberships = true;
                                passData = "backup-based direct user assignment";
                            }
                        }
                    }
                    else if (roleAssignment.Member is PBGroup) //is a PBGroup
                    {
                        PBGroup group = ((PBGroup)roleAssignment.Member);
                        foreach (PBUser user in group.Users)
                        {
                            if (string.Compare(user.LoginName, currentUser.LoginName, true) == 0)
                            {
                                passMemberships = true;
                                passData = string.Format("backup-based SharePoint group membership in '{0}'", group.Name);
                                break;
                            }
                        }
                        if (passMemberships == false)
                        {
                            if (trackingBag.SharePointGroupMemberships.Contains(group.Id))
                            {
                                passMemberships = true;
                                passData = string.Format("live SharePoint group membership in group '{0}' that has a backup-based assignment", group.Name);
                            }
                        }
                    }

                    //if user pass, role pass is of consequence.
                    if (passMemberships)
                    {
                        foreach (PBRoleDefinition role in roleAssignment.RoleDefinitionBindings)
                        {
                            //For each permission mask on a role, AND the permission mask with the permission needed.  If the result equals the needed mask, then pass all checks is true.
                            if ((role.BasePermissions & permMaskInt) == permMaskInt)
                            {
                                passRole = string.Format("permission mask '{0}' possessed by bound role definition '{1}'", permMask, role.Name);
                                passAllChecks = true;
                                break;
                            }
                        }
                    }
                    if (passAllChecks)
                    {
                        break;
                    }
                }
                if (passAllChecks)
                {
                    resultOfCheck = PermissionCheckState.Passed;
                    UlsOps.Log.WriteLog(LOG_CATEGORY, 
                                          string.Format(@"IsAccessValidatedThroughBackupSet: PermissionCheckState.Passed for user {0} on site collection {1}. Object name: '{2}'. Object ID: '{3}'. Check: {4} and {5}.",
                                                        currentUser.LoginName,
                                                        LOG_SITE_URL,
                                                        targetObject.Name,
                                                        targetObject.Id,
                                                        passData,
                                                        passRole),
                                          UlsLoggingSeverity.Informational);
                }
                else
                {
                    resultOfCheck = PermissionCheckState.Failed;
                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                                          string.Format(@"IsAccessValidatedThroughBackupSet: PermissionCheckState.Failed for user {0} on site collection {1}. Object name: '{2}'. Object ID: '{3}'.",
                                                        currentUser.LoginName,
                                                        LOG_SITE_URL,
                                                        targetObject.Name,
                                                        targetObject.Id),
                                          UlsLoggingSeverity.Informational);
                }
            }
            catch (Exception ex)
            {
                resultOfCheck = PermissionCheckState.Undefined;
                UlsOps.Log.WriteLog(LOG_CATEGORY,
                                      string.Format(@"Exception during IsAccessValidatedThroughBackupSet for user {0} on site collection {1}. Object name: '{2}'. Object ID: '{3}'. Exception detail: {4}",
                                                    currentUser.LoginName,
                                                    LOG_SITE_URL,
                                                    targetObject.Name,
                                                    targetObject.Id,
                                                    ex.ToString()),
                                      UlsLoggingSeverity.Critical);
            }
            return resultOfCheck;
        }





        /// <summary>
        /// This method checks against the live SharePoint object model whether the user has the permission on the live list item,
        /// falling back to the live library if the item cannot be checked.
        /// </summary>
        /// <returns>Passed, Failed, CheckNotPossible if the live library is not found, or Undefined upon an error.</returns>
        /// <param name="backupSetFile">The backed-up file whose live item to check.</param>
        /// <param name="parentLibrary">The backed-up library the file lives within.</param>
        /// <param name="permMask">The permission mask needed.</param>
        /// <param name="currentUser">The user to check.</param>
        private static PermissionCheckState IsAccessValidatedThroughLiveListItem(BackupSetPBFile backupSetFile,
                                                                                    BackupSetPBList parentLibrary,
                                                                                    SPBasePermissions permMask,
                                                                                    SPUser currentUser)
        {
            //Escalate permissions.
            PermissionCheckState resultOfCheck = PermissionCheckState.CheckNotPossible;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {
                    using (SPSite liveSPSite = new SPSite(SPContext.Current.Site.ID))
                    {
                        //Open the parent web of the library.
                        using (SPWeb liveSPWeb = liveSPSite.OpenWeb(parentLibrary.ParentWeb))
                        {
                            SPDocumentLibrary doclibraryToCheck = null;
                            try { doclibraryToCheck = liveSPWeb.Lists[parentLibrary.Id] as SPDocumentLibrary; } catch (SPException) { }

                            if (null != doclibraryToCheck)
                            {
                                try
                                {
                                    if (doclibraryToCheck.GetItemByUniqueId(backupSetFile.ListItemUniqueId).DoesUserHavePermissions(currentUser, permMask))
                                    {
                                        resultOfCheck = PermissionCheckState.Passed;
                                    }
                                    else
                                    {
                                        resultOfCheck = PermissionCheckState.Failed;
                                    }
                                }
                                catch
                                {
                                    //The item could not be checked, so fall back to the library's permissions.
                                    if (doclibraryToCheck.DoesUserHavePermissions(currentUser, permMask))
                                    {
                                        resultOfCheck = PermissionCheckState.Passed;
                                    }
                                    else
                                    {
                                        resultOfCheck = PermissionCheckState.Failed;
                                    }
                                }
                            }
                        }
                    }
                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                                          string.Format(@"IsAccessValidatedThroughLiveListItem: PermissionCheckState.{4} for user {0} on site collection {1}. BackupSetPBFile: '{2}' (ListItem ID: {3}).",
                                                        currentUser.LoginName,
                                                        LOG_SITE_URL,
                                                        backupSetFile.Name,
                                                        backupSetFile.ListItemUniqueId,
                                                        resultOfCheck),
                                          UlsLoggingSeverity.Informational);
                }
                catch (Exception ex)
                {
                    resultOfCheck = PermissionCheckState.Undefined;
                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                                          string.Format(@"Exception during IsAccessValidatedThroughLiveListItem for user {0} on site collection {1}. BackupSetPBFile: '{2}' (ListItem ID: {3}). Exception detail: {4}",
                                                        currentUser.LoginName,
                                                        LOG_SITE_URL,
                                                        backupSetFile.Name,
                                                        backupSetFile.ListItemUniqueId,
                                                        ex.ToString()),
                                          UlsLoggingSeverity.Critical);
                }
            });
            return resultOfCheck;
        }






        /// <summary>
        /// Retrieves whether a user has the permission on the live library that corresponds to a backup set list.
        /// </summary>
        /// <param name="backupSetList">The list whose security to validate against.</param>
        /// <param name="permMask">The permission mask needed.</param>
        /// <param name="currentUser">The user to validate.</param>
        /// <returns>Passed, Failed, CheckNotPossible if the live library is not found, or Undefined upon an error.</returns>
        private static PermissionCheckState IsAccessValidatedThroughLiveLibrary(BackupSetPBList backupSetList,
                                                                                SPBasePermissions permMask,
                                                                                SPUser currentUser)
        {
            //Escalate permissions.
            PermissionCheckState resultOfCheck = PermissionCheckState.CheckNotPossible;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {

                    using (SPSite liveSPSite = new SPSite(SPContext.Current.Site.ID))
                    {
                        //Open the parent web of the library.
                        using (SPWeb liveSPWeb = liveSPSite.OpenWeb(backupSetList.ParentWeb))
                        {
                            SPDocumentLibrary doclibraryToCheck = null;
                            try { doclibraryToCheck = liveSPWeb.Lists[backupSetList.Id] as SPDocumentLibrary; } catch (SPException) { }

                            //...test the lists permissions and return true or false upon pass/fail.
                            if (null != doclibraryToCheck)
                            {
                                if (doclibraryToCheck.DoesUserHavePermissions(currentUser, permMask))
                                {
                                    resultOfCheck = PermissionCheckState.Passed;
                                }
                                else
                                {
                                    resultOfCheck = PermissionCheckState.Failed;
                                }
                            }
                        }
                    }
                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                                          string.Format(@"IsAccessValidatedThroughLiveLibrary: PermissionCheckState.{4} for user {0} on site collection {1}. BackupSetPBList: '{2}' ({3}).",
                                                        currentUser.LoginName,
                                                        LOG_SITE_URL,
                                                        backupSetList.Name,
                                                        backupSetList.Id,
                                                        resultOfCheck),
                                          UlsLoggingSeverity.Informational);
                }
                catch (Exception ex)
                {
                    resultOfCheck = PermissionCheckState.Undefined;
                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                                          string.Format(@"Exception during IsAccessValidatedThroughLiveListLibrary for user {0} on site collection {1}. BackupSetList: '{2}' ({3}). Exception detail: {4}",
                                                        currentUser.LoginName,
                                                        LOG_SITE_URL,
                                                        backupSetList.Name,
                                                        backupSetList.Id,
                                                        ex.ToString()),
                                          UlsLoggingSeverity.Critical);
                }
            });
            return resultOfCheck;
        }





        /// <summary>
        /// This method checks whether the user has the permission on the live web that corresponds to a backup set web.
        /// </summary>
        /// <returns>Passed, Failed, or Undefined upon an error.</returns>
        /// <param name="backupSetWeb">The backed-up web whose live counterpart to check.</param>
        /// <param name="permMask">The permission mask needed.</param>
        /// <param name="currentUser">The user to validate.</param>
        private static PermissionCheckState IsAccessValidatedThroughLiveWeb(BackupSetPBWeb backupSetWeb,
                                                                            SPBasePermissions permMask,
                                                                            SPUser currentUser)
        {
            //Escalate permissions
            PermissionCheckState resultOfCheck = PermissionCheckState.CheckNotPossible;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {
                    using (SPSite liveSPSite = new SPSite(SPContext.Current.Site.ID))
                    {
                        using (SPWeb liveSPWeb = liveSPSite.OpenWeb(backupSetWeb.Id))
                        {
                            if (liveSPWeb.DoesUserHavePermissions(currentUser.LoginName, permMask))
                            {
                                resultOfCheck = PermissionCheckState.Passed;
                            }
                            else
                            {
                                resultOfCheck = PermissionCheckState.Failed;
                            }
                        }
                    }
                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                                          string.Format(@"IsAccessValidatedThroughLiveWeb: PermissionCheckState.{4} for user {0} on site collection {1}. BackupSetPBWeb: '{2}' ({3}).",
                                                        currentUser.LoginName,
                                                        LOG_SITE_URL,
                                                        backupSetWeb.Name,
                                                        backupSetWeb.Id,
                                                        resultOfCheck),
                                          UlsLoggingSeverity.Informational);
                }
                catch (Exception ex)
                {
                    resultOfCheck = PermissionCheckState.Undefined;
                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                                          string.Format(@"Exception during IsAccessValidatedThroughLiveListWeb for user {0} on site collection {1}. BackupSetWeb: '{2}' ({3}). Exception detail: {4}",
                                                        currentUser.LoginName,
                                                        LOG_SITE_URL,
                                                        backupSetWeb.Name,
                                                        backupSetWeb.Id,
                                                        ex.ToString()),
                                          UlsLoggingSeverity.Critical);
                }
            });
            return resultOfCheck;
        }






        /// <summary>
        /// This method determines whether the user is a member of a domain group.  Previously checked groups are answered from the tracking object;
        /// otherwise the group's principals are queried and the result is recorded in the tracking object.
        /// </summary>
        /// <returns>Passed, Failed, CheckNotPossible if the group was previously excluded, or Undefined upon an error.</returns>
        /// <param name="currentUser">The user whose membership to verify.</param>
        /// <param name="domainGroupName">The domain group to query.</param>
        /// <param name="trackingBag">Tracking object holding domain groups already found to include or exclude the user.</param>
        private static PermissionCheckState IsUserInDomainGroup(SPUser currentUser,
                                                                string domainGroupName,
                                                                SecurityCheckTrackingSummary trackingBag)
        {
            PermissionCheckState resultOfCheck = PermissionCheckState.CheckNotPossible;
            
            if (trackingBag.DomainGroupInclusions.Contains(domainGroupName))
            {
                resultOfCheck = PermissionCheckState.Passed;
            }
            else if (trackingBag.DomainGroupExclusions.Contains(domainGroupName) == false)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    try
                    {
                        using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                bool limitHit = false;
                                SPPrincipalInfo[] principals = SPUtility.GetPrincipalsInGroup(web,
                                                                    domainGroupName,
                                                                    SelfServiceSettings.DomainGroupMembershipQueryLimit,
                                                                    out limitHit);

                                if (limitHit)
                                {
                                    //Note: This informs the site admins that the query limit was reached and that membership checks
                                    //      may fail; the value should be raised to fit the largest domain group in use.
                                    UlsOps.Log.WriteLog(LOG_CATEGORY,
                                                          string.Format(@"IsUserInDomainGroup query limit of ({3}) returned principals is being hit for user {0} on site collection {1}. Domain Group: '{2}'. Hitting this limit may result in failed domain group membership checks. Consider raising the value of the farm or Web application's DomainGroupMembershipQueryLimit setting.",
                                                                        currentUser.LoginName,
                                                                        LOG_SITE_URL,
                                                                        domainGroupName,
                                                                        SelfServiceSettings.DomainGroupMembershipQueryLimit),
                                                          UlsLoggingSeverity.Warning);
                                }

                                if (null != principals)
                                {
                                    if (principals.Where<SPPrincipalInfo>(pi =>
                                                                       pi.PrincipalType == SPPrincipalType.User &&
                                                                       string.Compare(currentUser.LoginName, pi.LoginName, true) == 0).Count<SPPrincipalInfo>() == 1)
                                    {
                                        resultOfCheck = PermissionCheckState.Passed;
                                        trackingBag.DomainGroupInclusions.Add(domainGroupName);
                                    }
                                    else
                                    {
                                        resultOfCheck = PermissionCheckState.Failed;
                                        trackingBag.DomainGroupExclusions.Add(domainGroupName);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        resultOfCheck = PermissionCheckState.Undefined;
                        UlsOps.Log.WriteLog(LOG_CATEGORY,
                                              string.Format(@"Exception during IsUserInDomainGroup for user {0} on site collection {1}. Domain Group: '{2}'. Exception detail: {3}",
                                                                currentUser.LoginName,
                                                                LOG_SITE_URL,
                                                                domainGroupName,
                                                                ex.ToString()),
                                            UlsLoggingSeverity.Critical);
                    }
                });
            }
            return resultOfCheck;
        }
    }
}
