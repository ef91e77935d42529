/*
 * Converts upgrade API site, web, list, list item, folder and file objects into their BackupSetPB
 * counterparts. A web gets a root folder built with web-root recursion, and only the ids of its
 * lists and child webs, which are built by separate calls. A list gets a root folder built without
 * web-root recursion, plus wrapped folder and item entries tagged with the list's own id. Folder
 * construction recurses into subfolders and picks which ones to follow by whether each belongs to
 * a list. All members are static and share no state.
 */
using System;
using System.Collections.Generic;

using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    /// <summary>
    /// Class for building PB SharePoint objects for BackupSetPB from the upgrade API's PB SharePoint objects.
    /// This is a static class with only static members.
    /// </summary>
    internal static class BackupSetPBObjectFactory
    {
        /// <summary>
        /// The owner and secondary contact login names are each read inside a catch that swallows
        /// any exception, so a failed lookup leaves that name null and the site is still built.
        /// </summary>
        internal static BackupSetPBSite ConstructBackupSetPBSite(UpgradeInternalPBSite spSite, String webApplicationName, List<String> siteAdmins)
        {
            String ownerName = null;
            try
            {
                if (spSite.Owner != null)
                {
                    ownerName = spSite.Owner.LoginName;
                }
            }
            catch
            {
            }  

            String secondaryOwnerName = null;
            try
            {
                if (spSite.SecondaryContact != null)
                {
                    secondaryOwnerName = spSite.SecondaryContact.LoginName;
                }
            }
            catch
            {
            }
            return new BackupSetPBSite(spSite.Id, spSite.WebApplication, webApplicationName, spSite.RootWeb, spSite.Url, 
                ownerName, secondaryOwnerName, siteAdmins);
        }

        internal static BackupSetPBWeb ConstructBackupSetPBWeb(UpgradeInternalPBWeb spWeb, List<String> siteAdmins, List<String> webAdmins) {
            BackupSetPBWeb backupSetPBWeb = new BackupSetPBWeb(spWeb.Id, spWeb.ParentWeb, spWeb.Site, spWeb.Name, spWeb.Title, spWeb.AbsoluteUrl,
                                                                spWeb.ServerRelativeUrl, spWeb.IsRootWeb, siteAdmins, webAdmins);

            // Attach the root folder to the web
            backupSetPBWeb.RootFolder = ConstructBackupSetPBFolder(spWeb.RootFolder, true);

            // Attach web's lists, note for this step lists may or may not have its items populated
            foreach (UpgradeInternalPBList spList in spWeb.Lists)
            {
                // Only the list's Guid is recorded here, not a constructed list object.
                backupSetPBWeb.Lists.Add(spList.Id);
            }

            // Attach web's webs
            foreach (Guid w in spWeb.Webs)
            {
                // Only child web ids are copied, so sub-webs must be constructed through their own
                // calls.
                backupSetPBWeb.Webs.Add(w);
            }

            return backupSetPBWeb;
        }

        internal static BackupSetPBList ConstructBackupSetPBList(UpgradeInternalPBList spList, UpgradeInternalPBFolder rootFolder) {
            BackupSetPBList backupSetPBList = new BackupSetPBList(spList.Id, spList.Title, spList.Description, spList.RootFolderWebRelativeUrl, spList.ParentWeb);

            // With false passed, only subfolders that belong to a list or document library are
            // followed below this root folder.
            backupSetPBList.RootFolder = ConstructBackupSetPBFolder(rootFolder, false);

            foreach (UpgradeInternalPBListItem folder in spList.Folders) {
                // Folders and items are both wrapped with the new list's Id as their parent list
                // id.
                backupSetPBList.ListItemFolders.Add(ConstructBackupSetPBListItem(folder, backupSetPBList.Id));
            }

            foreach (UpgradeInternalPBListItem item in spList.Items)
            {
                backupSetPBList.Items.Add(ConstructBackupSetPBListItem(item, backupSetPBList.Id));
            }
            return backupSetPBList;
        }

        internal static BackupSetPBListItem ConstructBackupSetPBListItem(UpgradeInternalPBListItem spListItem, Guid parentListId)
        {
            return new BackupSetPBListItem(spListItem.Id, spListItem.OrdinalId, spListItem.Name, spListItem.DisplayName, spListItem.WebRelativeUrl, parentListId);
        }

        internal static BackupSetPBFolder ConstructBackupSetPBFolder(UpgradeInternalPBFolder spFolder, Boolean recurseWebRootFolder)
        {

            BackupSetPBFolder backupSetPBFolder = new BackupSetPBFolder(spFolder.Id, spFolder.ParentWeb, spFolder.ParentListId, 
                                        spFolder.ParentFolder, spFolder.ContainingDocumentLibrary, spFolder.Name,
                                        spFolder.WebRelativeUrl);

            // Detect special folders
            if (backupSetPBFolder.IsSpecialListsFolder) {
                // A special lists folder is returned at once, with no files or subfolders
                // attached.
                return backupSetPBFolder;
            }

            // Detect if this folder is part of a list
            if (!(spFolder.ContainingDocumentLibrary.Equals(Guid.Empty) && spFolder.ParentListId.Equals(Guid.Empty))) {
                Logger.Instance.Debug(String.Format("Folder {0} ({1}) is part of a list", spFolder.Name, spFolder.WebRelativeUrl));
            } else {
                Logger.Instance.Debug(String.Format("Folder {0} ({1}) is NOT part of a list", spFolder.Name, spFolder.WebRelativeUrl));
            }

            foreach (UpgradeInternalPBFile file in spFolder.Files)
            {
                backupSetPBFolder.Files.Add(ConstructBackupSetPBFile(file));
            }

            foreach (UpgradeInternalPBFolder subFolder in spFolder.SubFolders)
            {
                Boolean subFolderIsAWebRootLibrary = false;
                // The flag is true when either the containing library id or the parent list id is
                // non-empty.
                if (!(subFolder.ContainingDocumentLibrary.Equals(Guid.Empty) && subFolder.ParentListId.Equals(Guid.Empty))) {
                    subFolderIsAWebRootLibrary = true;
                }

                // Only recurse the subfolders whose flag "recurseWebRootFolder" was requesting
                if (recurseWebRootFolder && !subFolderIsAWebRootLibrary) {
                    backupSetPBFolder.SubFolders.Add(ConstructBackupSetPBFolder(subFolder, true));
                }

                // When not recursing a web root, only list subfolders are followed, and the flag
                // stays false. A subfolder whose two ids are both empty is then skipped entirely.
                if (!recurseWebRootFolder & subFolderIsAWebRootLibrary) {
                    backupSetPBFolder.SubFolders.Add(ConstructBackupSetPBFolder(subFolder, false));
                } 
            }
            
            return backupSetPBFolder;
        }

        internal static PBFile ConstructBackupSetPBFile(UpgradeInternalPBFile spFile)
        {
            // A BackupSetPBFile is returned through the PBFile type, so callers see only PBFile
            // members.
            return new BackupSetPBFile(spFile.Id, spFile.ParentFolder, spFile.Name);
        }

    }
}
