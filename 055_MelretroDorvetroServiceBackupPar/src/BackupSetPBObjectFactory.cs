/*
 * Turns an in-memory snapshot of a SharePoint web into the catalog objects stored in a backup set,
 * covering its lists, folders, files and list items. Each object comes in a full form and in a
 * differential form driven by dictionaries of changes. A web is built first: its groups, users,
 * role definitions and role assignments are copied onto it. Every later list, item and file role
 * assignment looks those up in the web's collections and reuses the same instances, so the web
 * must be built before anything beneath it. Folders are built recursively: the full form counts
 * files through a shared counter and stops adding files at 10000, while the differential form adds
 * only changed files, change items and subfolders that report a change. Files are linked to list
 * item data, and given role assignments, only where a list is passed and a matching list item
 * locator exists.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Microsoft.SharePoint;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    /// <summary>
    /// Factory-pattern based static helper class to aid in reliable and consistent construction of objects being used 
    /// in Backup Sets.
    /// </summary>
    internal static class BackupSetPBObjectFactory
    {
        #region Construct PBSite
        /// <summary>
        /// Factory method to construct a PBSite object
        /// </summary>
        internal static BackupSetPBSite ConstructBackupSetPBSite(InternalPBSite internalPBSite, Guid rootWebId, Guid webAppId, string webAppName, int allSubWebsCount, List<string> siteAdmins)
        {
            // The Name of each contact is what gets passed on; a missing owner or secondary
            // contact leaves that name null, and the site is still built.
            string ownerLoginName = null, secondaryLoginName = null;

            if (internalPBSite.Owner != null)
                ownerLoginName = internalPBSite.Owner.Name;

            if (internalPBSite.SecondaryContact != null)
                secondaryLoginName = internalPBSite.SecondaryContact.Name;

            return new BackupSetPBSite(
                internalPBSite.Id, webAppId, webAppName, rootWebId,
                internalPBSite.Url, allSubWebsCount, ownerLoginName,
                secondaryLoginName, siteAdmins);
        }
        #endregion

        #region Construct PBWeb
        /// <summary>
        /// Factory method to construct a PBWeb object
        /// </summary>
        internal static BackupSetPBWeb ConstructBackupSetPBWeb(InternalPBWeb internalPBWeb, List<string> siteAdmins, List<string> webAdmins)
        {
            // The caller's site and web admin lists are handed to the constructor as given;
            // nothing here reads or changes them.
            BackupSetPBWeb backupPBWeb = new BackupSetPBWeb(
                internalPBWeb.Id,
                internalPBWeb.ParentWeb,
                internalPBWeb.Site,
                internalPBWeb.Name,
                internalPBWeb.Title,
                internalPBWeb.AbsoluteUrl,
                internalPBWeb.ServerRelativeUrl,
                internalPBWeb.IsRootWeb,
                siteAdmins,
                webAdmins,
                internalPBWeb.HasUniqueRoleDefinitions,
                internalPBWeb.HasUniqueRoleAssignments);

            // Must run before any list, item or file of this web is built, because their role
            // assignments look up groups, users and role definitions in this web's collections to
            // share those instances.
            AddRoleAssignmentsToWeb(backupPBWeb, internalPBWeb);

            // This counter covers only the web's root folder tree, and each list starts its own in
            // ConstructBackupSetPBList. No list is passed, so files in this tree get no list item
            // link and no role assignments.
            int fileCounter = 0;
            
            // Encapsulate root folder
            backupPBWeb.RootFolder = ConstructBackupSetPBFolder(internalPBWeb.RootFolder, null, backupPBWeb, ref fileCounter);

            // Only the IDs of lists and child webs are recorded here; those objects are built by
            // separate calls.
            foreach (Guid listId in internalPBWeb.Lists)
                backupPBWeb.Lists.Add(listId);

            foreach (Guid webId in internalPBWeb.Webs)
                backupPBWeb.Webs.Add(webId);

            backupPBWeb.AllSubwebsCount = internalPBWeb.AllSubwebsCount;

            return backupPBWeb;
        }

        /// <summary>
        /// Factory method to construct a PBWeb object for a differential backup
        /// </summary>
        internal static BackupSetPBWeb ConstructBackupSetPBWeb(DifferentialChangeType webChangeType, InternalPBWeb internalPBWeb, List<string> siteAdmins, List<string> webAdmins,
            Dictionary<Guid, SPChangeList> changeLists, Dictionary<Guid, SPChangeFolder> changeFolders, Dictionary<Guid, SPChangeFile> changeFiles)
        {
            BackupSetPBWeb backupPBWeb = new BackupSetPBWeb(
               internalPBWeb.Id,
               internalPBWeb.ParentWeb,
               internalPBWeb.Site,
               internalPBWeb.Name,
               internalPBWeb.Title,
               internalPBWeb.AbsoluteUrl,
               internalPBWeb.ServerRelativeUrl,
               internalPBWeb.IsRootWeb,
               siteAdmins,
               webAdmins,
               internalPBWeb.HasUniqueRoleDefinitions,
               internalPBWeb.HasUniqueRoleAssignments);

            // Set before the root folder is built. The root folder gets its own change type,
            // looked up by its Id in changeFolders, and NoChange when absent.
            backupPBWeb.ChangeType = webChangeType;

            AddRoleAssignmentsToWeb(backupPBWeb, internalPBWeb);

            // Encapsulate root folder
            var rootFolderChangeType = DifferentialChangeType.NoChange;
            if (changeFolders.ContainsKey(internalPBWeb.RootFolder.Id))
            {
                rootFolderChangeType = SPObjectHelper.ResolveChangeType(changeFolders[internalPBWeb.RootFolder.Id].ChangeType);
            }
            // changeItems is passed as null, so the web's root folder skips the change-item pass
            // and collects only changed files and subfolders.
            backupPBWeb.RootFolder = ConstructBackupSetPBFolder(rootFolderChangeType, internalPBWeb.RootFolder, null, backupPBWeb, changeFolders, changeFiles, null);

            foreach (Guid listId in internalPBWeb.Lists)
                backupPBWeb.Lists.Add(listId);

            // A list counts as deleted only when its change is a Delete and its Id is absent from
            // the web's current lists. For example, a Delete change for a list whose Id still
            // appears in internalPBWeb.Lists is ignored.
            foreach (KeyValuePair<Guid, SPChangeList> change in changeLists)
            {
                var changeList = change.Value;

                if (changeList.ChangeType == SPChangeType.Delete && !backupPBWeb.Lists.Contains(changeList.Id))
                    backupPBWeb.DeletedLists.Add(changeList.Id);
            }

            foreach (Guid webId in internalPBWeb.Webs)
                backupPBWeb.Webs.Add(webId);

            backupPBWeb.AllSubwebsCount = internalPBWeb.AllSubwebsCount;

            return backupPBWeb;
        }

        #endregion

        #region Construct PBList
        /// <summary>
        /// Factory method to construct a PBList object
        /// </summary>
        internal static BackupSetPBList ConstructBackupSetPBList(InternalPBList internalPBList, InternalPBWeb internalPBWeb, BackupSetPBWeb backupSetPBWeb)
        {
            BackupSetPBList backupSetPBList = new BackupSetPBList(
                internalPBList.Id,
                internalPBList.Title,
                internalPBList.Description,
                internalPBList.RootFolder.WebRelativeUrl,
                internalPBList.Hidden,
                internalPBList.ParentWeb,
                (int)internalPBList.BaseTemplate,
                internalPBList.HasUniqueRoleAssignments);

            // Role assignments are copied only when the list has unique ones, and they reuse the
            // web's shared members and definitions, so backupSetPBWeb must already be filled.
            AddRoleAssignmentsToList(backupSetPBList, internalPBList, backupSetPBWeb);

            // The counter starts at zero for each list and is carried by ref through every
            // recursive folder call, so the file cap applies to the whole list rather than to each
            // folder.
            int fileCounter = 0;
            
            // Encapsulate root folder
            backupSetPBList.RootFolder = ConstructBackupSetPBFolder(internalPBList.RootFolder, internalPBList, backupSetPBWeb, ref fileCounter);

            // ConstructBackupSetPBFolder stops counting at exactly 10000. Example: a library with
            // 12000 files ends with fileCounter at 10000, which sets the flag here.
            if (fileCounter >= 10000)
                backupSetPBList.MaxNumListItemsReached = true;

            // Document libraries are represented only by their folder and file tree. Other lists
            // also carry their item folders and items, built from the list's locators.
            if (!internalPBList.IsDocumentLibrary)
            {
                // Encapsulate list item folders
                foreach (InternalPBListItemLocator listItemFolderLocator in internalPBList.ListItemFolderLocators)
                {
                    // List item folders are added without any cap, unlike the items below.
                    backupSetPBList.ListItemFolders.Add(ConstructBackupSetPBListItem(
                        listItemFolderLocator,
                        internalPBList.Id,
                        backupSetPBWeb));
                }

                // Encapsulate list items
                int numItems = 0;
                // Items keep their own count, separate from fileCounter. Example: with 12000 item
                // locators, the first 10000 are added; the 10000th logs, sets the flag and ends
                // the loop, and the other 2000 are left out.
                foreach (InternalPBListItemLocator listItemLocator in internalPBList.ListItemLocators)
                {
                    backupSetPBList.Items.Add(ConstructBackupSetPBListItem(
                        listItemLocator,
                        internalPBList.Id,
                        backupSetPBWeb));

                    numItems++;

                    if (numItems == 10000)
                    {
                        Logger.Instance.Debug(string.Format("Maximum number of list items ({0}) reached in lightweight catalog for list {1}", 10000, internalPBList.Title));
                        backupSetPBList.MaxNumListItemsReached = true;
                        break;
                    }
                }
            }

            return backupSetPBList;
        }

        /// <summary>
        /// Factory method to construct a PBList object for a back up set 
        /// </summary>
        internal static BackupSetPBList ConstructBackupSetPBList(DifferentialChangeType listChangeType, InternalPBList internalPBList, InternalPBWeb internalPBWeb, BackupSetPBWeb backupSetPBWeb,
            Dictionary<Guid, SPChangeFolder> changeFolders, Dictionary<Guid, SPChangeFile> changeFiles, InternalPBChangeItemList changeItems)
        {
            BackupSetPBList backupSetPBList = new BackupSetPBList(
               internalPBList.Id,
               internalPBList.Title,
               internalPBList.Description,
               internalPBList.RootFolder.WebRelativeUrl,
               internalPBList.Hidden,
               internalPBList.ParentWeb,
               (int)internalPBList.BaseTemplate,
               internalPBList.HasUniqueRoleAssignments);

            // The list's change type comes from the caller; the root folder's change type is
            // resolved separately from changeFolders below.
            backupSetPBList.ChangeType = listChangeType;

            AddRoleAssignmentsToList(backupSetPBList, internalPBList, backupSetPBWeb);

            //Encapsulate root folder
            var rootFolderChangeType = DifferentialChangeType.NoChange;
            if (changeFolders.ContainsKey(internalPBList.RootFolder.Id))
            {
                rootFolderChangeType = SPObjectHelper.ResolveChangeType(changeFolders[internalPBList.RootFolder.Id].ChangeType);
            }

            // changeItems also goes down the folder tree, so change items whose parent folder is
            // one of these folders are added there as files or subfolders too.
            backupSetPBList.RootFolder = ConstructBackupSetPBFolder(rootFolderChangeType, internalPBList.RootFolder,
                internalPBList, backupSetPBWeb, changeFolders, changeFiles, changeItems);

            // Encapsulate change items (includes deleted SPChangeListItems)
            foreach (var changeItem in changeItems)
            {
                // Each change item lands in at most one collection, and changeItems is enumerated
                // directly, so it must not be null here. Every deletion goes to Items whatever it
                // was. It is built only from the change data, with null name, display name and
                // URL, since no locator is read.
                if (changeItem.ChangeType == DifferentialChangeType.ItemDeleted)
                {
                    var deletedItem = new BackupSetPBListItem(changeItem.UniqueId, changeItem.OrdinalId, null, null, null, changeItem.ParentListId, false);
                    deletedItem.ChangeType = DifferentialChangeType.ItemDeleted;
                    backupSetPBList.Items.Add(deletedItem);
                }
                else if (internalPBList.ListItemFolderLocators.ContainsKey(changeItem.UniqueId))
                {
                    // Locators are looked up by UniqueId here. A surviving change that is a known
                    // item folder goes to ListItemFolders, keeping the change item's change type
                    // as is.
                    BackupSetPBListItem backupItem = ConstructBackupSetPBListItem(
                            internalPBList.ListItemFolderLocators[changeItem.UniqueId],
                            internalPBList.Id,
                            backupSetPBWeb);

                    backupItem.ChangeType = changeItem.ChangeType;
                    backupSetPBList.ListItemFolders.Add(backupItem);
                }
                else
                {
                    // A change item that is not a deletion and is found in neither locator
                    // collection is left out, with no log entry.
                    if (internalPBList.ListItemLocators.ContainsKey(changeItem.UniqueId))
                    {
                        BackupSetPBListItem backupItem = ConstructBackupSetPBListItem(
                            internalPBList.ListItemLocators[changeItem.UniqueId],
                            internalPBList.Id,
                            backupSetPBWeb);

                        backupItem.ChangeType = changeItem.ChangeType;
                        backupSetPBList.Items.Add(backupItem);
                    }
                }
            }

            return backupSetPBList;
        }
        #endregion

        #region Construct PBListItem
        /// <summary>
        /// Factory method to construct a PBListItem from an InternalPBListItemLocator instance.
        /// </summary>
        internal static BackupSetPBListItem ConstructBackupSetPBListItem(InternalPBListItemLocator internalPBListItem, Guid parentListId, BackupSetPBWeb backupSetPBWeb)
        {
            // The item's Id, ordinal Id, names and URL come from the locator, while the parent
            // list Id comes from the caller. Role assignments are copied only when the locator
            // reports unique ones.
            BackupSetPBListItem backupSetPBListItem = new BackupSetPBListItem(
                internalPBListItem.Id,
                internalPBListItem.OrdinalId,
                internalPBListItem.Name,
                internalPBListItem.DisplayName,
                internalPBListItem.WebRelativeUrl,
                parentListId,
                internalPBListItem.HasUniqueRoleAssignments);

            AddRoleAssignmentsToListItem(backupSetPBListItem, internalPBListItem, backupSetPBWeb);

            return backupSetPBListItem;
        }
        #endregion

        #region Constructpbfolder
        /// <summary>
        /// Factory method to construct PBFolder
        /// </summary>
        internal static BackupSetPBFolder ConstructBackupSetPBFolder(InternalPBFolder internalPBFolder, InternalPBList internalPBList, BackupSetPBWeb backupSetPBWeb, ref int fileCounter)
        {
            // The folder's web Id is taken from the backup web rather than from the internal
            // folder, so every folder in the tree points at the web being built.
            BackupSetPBFolder backupSetPBFolder = new BackupSetPBFolder(internalPBFolder.Id, backupSetPBWeb.Id, internalPBFolder.ParentListId,
                internalPBFolder.ParentFolderId, internalPBFolder.ContainingDocumentLibrary, internalPBFolder.Name, internalPBFolder.WebRelativeUrl);

            // hack #1: traverse list items folders when building the SideBy lightweight catalog. if this is a list items folder, avoid adding files.
            if(backupSetPBFolder.IsSpecialListsFolder)
                return backupSetPBFolder;

            // The cap is checked before each file. Once an earlier folder has pushed the shared
            // counter to 10000, this folder and every later one add no files, though their
            // subfolders are still walked and added empty. Example: a root with 9998 files and a
            // subfolder with 5 ends with 2 of the 5 added; the second one logs and breaks.
            foreach (InternalPBFileLocator internalPBFile in internalPBFolder.FileLocators)
            {
                if (fileCounter >= 10000)
                    break;

                try
                {
                    // A file whose WebRelativeUrl matches a list item locator of the list is
                    // linked to that item and can get its role assignments. With no list, or no
                    // match, the file is built unlinked.
                    if (internalPBList != null && internalPBList.ListItemLocators.ContainsKey(internalPBFile.WebRelativeUrl))
                    {
                        InternalPBListItemLocator internalPBListItem = internalPBList.ListItemLocators[internalPBFile.WebRelativeUrl];
                        backupSetPBFolder.Files.Add(ConstructBackupSetPBFile(internalPBFile, internalPBFolder.Id, internalPBListItem, internalPBList, backupSetPBWeb));
                    }
                    else
                    {
                        backupSetPBFolder.Files.Add(ConstructBackupSetPBFile(internalPBFile, internalPBFolder.Id));
                    }

                    // Counting only after a successful add means a file that threw SPException
                    // does not count toward the cap.
                    fileCounter++;
                    if (fileCounter == 10000)
                    {
                        Logger.Instance.Debug(string.Format("Maximum number of files ({0}) reached in lightweight catalog", 10000));
                        break;
                    }
                }
                catch (SPException ex)
                {
                    // Only SPException is caught here: the failing file is logged and left out,
                    // and the loop moves on to the next file.
                    Logger.Instance.Debug(string.Format("Could not add file {0} to folder {1} when constructing lightweight catalog because of: {2}", internalPBFile.Name, internalPBFolder.Name, ex.Message), ex);
                    continue;
                }
            }

            foreach (InternalPBFolder subFolder in internalPBFolder.SubFolders)
            {
                // Subfolders named exactly Attachments (the comparison is case-sensitive) are
                // skipped along with everything under them. Subfolders with a null or empty name
                // are still included.
                if (string.IsNullOrEmpty(subFolder.Name) || !subFolder.Name.Equals("Attachments"))
                {
                    backupSetPBFolder.SubFolders.Add(ConstructBackupSetPBFolder(subFolder, internalPBList, backupSetPBWeb, ref fileCounter));
                }
            }

            return backupSetPBFolder;
        }

        /// <summary>
        /// Factory method to construct PBFolder for differential backup
        /// </summary>
        internal static BackupSetPBFolder ConstructBackupSetPBFolder(DifferentialChangeType folderChangeType, InternalPBFolder internalPBFolder, InternalPBList internalPBList, BackupSetPBWeb backupSetPBWeb,
            Dictionary<Guid, SPChangeFolder> changeFolders, Dictionary<Guid, SPChangeFile> changeFiles, InternalPBChangeItemList changeItems)
        {
            BackupSetPBFolder backupSetPBFolder = new BackupSetPBFolder(internalPBFolder.Id, backupSetPBWeb.Id, internalPBFolder.ParentListId,
                internalPBFolder.ParentFolderId, internalPBFolder.ContainingDocumentLibrary, internalPBFolder.Name, internalPBFolder.WebRelativeUrl);

            // The change type is set before the special-folder check, so a special lists folder
            // still carries its change type but no files or subfolders.
            backupSetPBFolder.ChangeType = folderChangeType;

            // hack #2: traverse list items folders when building the SideBy lightweight catalog. if this is a list items folder, avoid adding files.
            if(backupSetPBFolder.IsSpecialListsFolder)
                return backupSetPBFolder;

            // Encapsulate files and file changes
            foreach (KeyValuePair<Guid, SPChangeFile> changeFile in changeFiles)
            {
                // Every folder scans the whole changeFiles dictionary and keeps only changes whose
                // UniqueId is a file locator of this folder, so the work grows with folders times
                // file changes. The differential form has no file cap.
                var spChangeFile = changeFile.Value;

                if (internalPBFolder.FileLocators.ContainsKey(spChangeFile.UniqueId))
                {
                    InternalPBFileLocator pbFile = internalPBFolder.FileLocators[spChangeFile.UniqueId];

                    // If file was deleted, we'll construct the PBFile but not actually read the file object
                    if (spChangeFile.ChangeType == SPChangeType.Delete)
                    {
                        // A deletion becomes a placeholder marked ItemDeleted, with no name,
                        // Guid.Empty for the list item, no unique roles and length 0; nothing is
                        // read from the file itself.
                        var deletedItem = new BackupSetPBFile(spChangeFile.UniqueId, backupSetPBFolder.Id, null, Guid.Empty, false, 0);
                        deletedItem.ChangeType = DifferentialChangeType.ItemDeleted;
                        backupSetPBFolder.Files.Add(deletedItem);
                    }
                    else
                    {
                        try
                        {
                            // Changed files are built without a list item link, so they carry no
                            // role assignments. Their SharePoint change type goes through
                            // SPObjectHelper.ResolveChangeType.
                            BackupSetPBFile backupSetPBFile = ConstructBackupSetPBFile(pbFile, internalPBFolder.Id);
                            backupSetPBFile.ChangeType = SPObjectHelper.ResolveChangeType(spChangeFile.ChangeType);
                            backupSetPBFolder.Files.Add(backupSetPBFile);
                        }
                        catch (SPException ex)
                        {
                            Logger.Instance.Debug(string.Format("Could not add file {0} to folder {1} when constructing lightweight catalog because of: {2}", pbFile.Name, internalPBFolder.Name, ex.Message), ex);
                            continue;
                        }
                    }
                }
            }

            // Encapsulate additional change items in files, such as attachments
            if (internalPBList != null && changeItems != null)
            {
                // This pass runs only for folders inside a list with change items; the web's root
                // folder passes null and skips it. A change item is taken only when it belongs to
                // this list and this folder, and its UniqueId is not already among the files added
                // from changeFiles.
                foreach (var spChangeItem in changeItems)
                {
                    // Has any change item not already been added in the for-loop above
                    if (spChangeItem.ParentListId == internalPBList.Id && spChangeItem.ParentFolderId == internalPBFolder.Id
                        && !backupSetPBFolder.Files.ContainsKey(spChangeItem.UniqueId))
                    {
                        // The change item's WebRelativeUrl is matched first against subfolders,
                        // then against files. A matching subfolder is built with the change item's
                        // change type and is added without any IsFolderChanged check.
                        if (internalPBFolder.SubFolders.ContainsKey(spChangeItem.WebRelativeUrl))
                        {
                            InternalPBFolder subFolder = internalPBFolder.SubFolders[spChangeItem.WebRelativeUrl];
                            var subBackupPBFolder = ConstructBackupSetPBFolder(spChangeItem.ChangeType, subFolder, internalPBList, backupSetPBWeb, changeFolders, changeFiles, changeItems);
                            backupSetPBFolder.SubFolders.Add(subBackupPBFolder);
                        }
                        else if (internalPBFolder.FileLocators.ContainsKey(spChangeItem.WebRelativeUrl))
                        {
                            InternalPBFileLocator pbFile = internalPBFolder.FileLocators[spChangeItem.WebRelativeUrl];
                            // Files reached this way, such as attachments, take the change item's
                            // change type directly and get no list item link.
                            var backupSetPBFile = ConstructBackupSetPBFile(pbFile, internalPBFolder.Id);
                            backupSetPBFile.ChangeType = spChangeItem.ChangeType;
                            backupSetPBFolder.Files.Add(backupSetPBFile);
                        }
                    }
                }
            }

            // Encapsulate subfolders, excluding subfolders already added as part of change items
            foreach (InternalPBFolder subFolder in internalPBFolder.SubFolders)
            {
                // If folder hasn't already been included above by way of change items
                if (!backupSetPBFolder.SubFolders.ContainsKey(subFolder.Id))
                {
                    // Subfolders already added by the change-item pass are skipped by Id. Each
                    // remaining subfolder takes its change type from changeFolders, or NoChange
                    // when absent, and is recursed into with the same dictionaries.
                    var subfolderChangeType = DifferentialChangeType.NoChange;
                    if (changeFolders.ContainsKey(subFolder.Id))
                    {
                        subfolderChangeType = SPObjectHelper.ResolveChangeType(changeFolders[subFolder.Id].ChangeType);
                    }

                    BackupSetPBFolder backupSetPBSubFolder = ConstructBackupSetPBFolder(subfolderChangeType, subFolder, internalPBList, backupSetPBWeb, changeFolders, changeFiles, changeItems);
                    // Each subfolder is fully built, its own subtree included, before this check;
                    // it is left out when IsFolderChanged returns false.
                    if (backupSetPBSubFolder.IsFolderChanged())
                        backupSetPBFolder.SubFolders.Add(backupSetPBSubFolder);
                }
            }

            return backupSetPBFolder;
        }
        #endregion

        #region Construct PBFile
        /// <summary>
        /// Factory method to construct PBFile
        /// </summary>
        internal static BackupSetPBFile ConstructBackupSetPBFile(InternalPBFileLocator internalPBFile, Guid parentFolderId)
        {
            // Passing no locator, list or web gives a file with Guid.Empty as its list item Id, no
            // unique role assignments and no role assignment copying.
            return ConstructBackupSetPBFile(internalPBFile, parentFolderId, null, null, null);
        }

        /// <summary>
        /// Factory method to construct PBFile
        /// </summary>
        internal static BackupSetPBFile ConstructBackupSetPBFile(InternalPBFileLocator internalPBFile, Guid parentFolderId, 
            InternalPBListItemLocator internalPBListItemLocator, InternalPBList internalPBList, BackupSetPBWeb backupSetPBWeb)
        {
            BackupSetPBFile backupSetPBFile;

            // With a locator, the file takes the list item's Id and unique-roles flag, and role
            // assignments are copied only when that flag is set; backupSetPBWeb must then be
            // non-null.
            if (internalPBListItemLocator != null)
            {
                backupSetPBFile = new BackupSetPBFile(
                    internalPBFile.Id,
                    parentFolderId,
                    internalPBFile.Name, 
                    internalPBListItemLocator.Id, 
                    internalPBListItemLocator.HasUniqueRoleAssignments,
                    internalPBFile.Length);
                
                if (internalPBListItemLocator.HasUniqueRoleAssignments)
                    AddRoleAssignmentsToFile(backupSetPBFile, internalPBListItemLocator, backupSetPBWeb);

            }
            else
            {
                backupSetPBFile = new BackupSetPBFile(
                    internalPBFile.Id,
                    parentFolderId,
                    internalPBFile.Name, 
                    Guid.Empty,
                    false,
                    internalPBFile.Length);
            }
            return backupSetPBFile;
        }
        #endregion

        #region Private helper methods
        #region AddRoleAssignmentsToWeb
        /// <summary>
        /// helper methods to add role assignment and related objects to webs loaded from the quick backup
        /// </summary>
        private static void AddRoleAssignmentsToWeb(BackupSetPBWeb pbWeb, InternalPBWeb internalPBWeb)
        {
            // Groups and users are copied first, so that the assignments built below, and those of
            // the web's lists, items and files, reuse these instances instead of making copies.
            foreach (InternalPBGroup internalPBGroup in internalPBWeb.Groups)
            {
                PBGroup pbGroup = new BackupSetPBGroup(internalPBGroup.Id, internalPBGroup.Name, internalPBGroup.Description);
                pbWeb.Groups.Add(pbGroup);
            }

            foreach (InternalPBUser user in internalPBWeb.Users)
            {
                PBUser pbUser = new BackupSetPBUser(user.Id,
                                                    user.LoginName,
                                                    user.Name,
                                                    user.Sid,
                                                    user.IsSiteAdmin,
                                                    user.IsDomainGroup);
                pbWeb.Users.Add(pbUser);
            }

            // A web that inherits its permission levels or role assignments has none of its own (as AddRoleAssignmentsToList).
            if (internalPBWeb.HasUniqueRoleDefinitions)
            foreach (InternalPBRoleDefinition internalPBrd in internalPBWeb.RoleDefinitions)
            {
                // Each copy keeps the Id, base permissions cast to int, name, description, order
                // and role type; bindings below resolve to these copies by Id.
                PBRoleDefinition pbrd = new BackupSetPBRoleDefinition(internalPBrd.Id, 
                                                                      (int)internalPBrd.BasePermissions,
                                                                      internalPBrd.Name,
                                                                      internalPBrd.Description,
                                                                      internalPBrd.Order,
                                                                      (PBRoleType)internalPBrd.RoleType);
                pbWeb.RoleDefinitions.Add(pbrd);
            }

            if (internalPBWeb.HasUniqueRoleAssignments)
            foreach (InternalPBRoleAssignment pbRoleAssignment in internalPBWeb.RoleAssignments)
            {
                // Each assignment is built the same way as in ConstructBackupSetPBRoleAssignment.
                // When Contains finds the member among the web's groups or users, the stored
                // instance is fetched by Id and reused. Otherwise a fresh object is used, and it
                // is not added to Groups or Users.
                PBRoleAssignment pbra = null;

                InternalPBGroup pbGroup = pbRoleAssignment.Member as InternalPBGroup;
                if (pbGroup != null)
                {
                    PBGroup backupPBGroup = new BackupSetPBGroup(pbGroup.Id, pbGroup.Name, pbGroup.Description);
                    if (pbWeb.Groups.Contains(backupPBGroup))
                    {
                        pbra = new BackupSetPBRoleAssignment(pbWeb.Groups[backupPBGroup.Id]);
                    }
                    else
                    {
                        pbra = new BackupSetPBRoleAssignment(backupPBGroup);
                    }
                }

                InternalPBUser pbUser = pbRoleAssignment.Member as InternalPBUser;
                if (pbUser != null)
                {
                    PBUser backupPBUser = new BackupSetPBUser(pbUser.Id,
                                                              pbUser.LoginName,
                                                              pbUser.Name,
                                                              pbUser.Sid,
                                                              pbUser.IsSiteAdmin,
                                                              pbUser.IsDomainGroup);
                    if (pbWeb.Users.Contains(backupPBUser))
                    {
                        pbra = new BackupSetPBRoleAssignment(pbWeb.Users[backupPBUser.Id]);
                    }
                    else
                    {
                        pbra = new BackupSetPBRoleAssignment(backupPBUser);
                    }
                }

                // A member that is neither a group nor a user leaves pbra null, so no assignment
                // is added for it.
                if (pbra != null)
                {
                    foreach (InternalPBRoleDefinition internalPBRoleDefinition in pbRoleAssignment.RoleDefinitionBindings)
                    {
                        PBRoleDefinition pbrd = new BackupSetPBRoleDefinition(internalPBRoleDefinition.Id, 
                                                                              (int)internalPBRoleDefinition.BasePermissions,
                                                                              internalPBRoleDefinition.Name,
                                                                              internalPBRoleDefinition.Description,
                                                                              internalPBRoleDefinition.Order, 
                                                                              (PBRoleType)internalPBRoleDefinition.RoleType);
                        // A binding resolves to the web's stored role definition by Id when
                        // Contains finds it; bindings not found there get new definition objects
                        // of their own.
                        if (pbWeb.RoleDefinitions.Contains(pbrd))
                        {
                            pbra.RoleDefinitionBindings.Add(pbWeb.RoleDefinitions[pbrd.Id]);
                        }
                        else
                        {
                            pbra.RoleDefinitionBindings.Add(pbrd);
                        }
                    }
                    pbWeb.RoleAssignments.Add(pbra);
                }
            }
        }

        /// <summary>
        /// helper method to construct a role assignment, reusing the members and role definitions already held by the web
        /// </summary>
        private static BackupSetPBRoleAssignment ConstructBackupSetPBRoleAssignment(InternalPBRoleAssignment internalPBRoleAssignment, BackupSetPBWeb backupSetPBWeb)
        {
            // Returns null when the member is neither a group nor a user; the Add helpers below
            // pass that result into RoleAssignments as is.
            BackupSetPBRoleAssignment backupSetPBRoleAssignment = null;

            InternalPBGroup internalPBGroup = internalPBRoleAssignment.Member as InternalPBGroup;
            if (internalPBGroup != null)
            {
                PBGroup group = new BackupSetPBGroup(internalPBGroup.Id, internalPBGroup.Name, internalPBGroup.Description);
                // When Contains finds the group, the web's stored instance is fetched by Id, so a
                // list, item or file shares the web's group object. This relies on
                // AddRoleAssignmentsToWeb having filled the web first.
                if (backupSetPBWeb.Groups.Contains(group))
                {
                    backupSetPBRoleAssignment = new BackupSetPBRoleAssignment(backupSetPBWeb.Groups[group.Id]);
                }
                else 
                {
                    backupSetPBRoleAssignment = new BackupSetPBRoleAssignment(group);
                }
            }

            InternalPBUser internalPBUser = internalPBRoleAssignment.Member as InternalPBUser;
            if (internalPBUser != null)
            {
                PBUser user = new BackupSetPBUser(internalPBUser.Id,
                                                  internalPBUser.LoginName,
                                                  internalPBUser.Name,
                                                  internalPBUser.Sid,
                                                  internalPBUser.IsSiteAdmin,
                                                  internalPBUser.IsDomainGroup);
                if (backupSetPBWeb.Users.Contains(user))
                {
                    backupSetPBRoleAssignment = new BackupSetPBRoleAssignment(backupSetPBWeb.Users[user.Id]);
                }
                else
                {
                    backupSetPBRoleAssignment = new BackupSetPBRoleAssignment(user);
                }
            }

            if (backupSetPBRoleAssignment != null)
            {
                // Bindings resolve the same way against the web's RoleDefinitions, and fall back
                // to a new definition object when none is found.
                foreach (InternalPBRoleDefinition internalPBRoleDefinition in internalPBRoleAssignment.RoleDefinitionBindings)
                {
                    PBRoleDefinition roleDefinition = new BackupSetPBRoleDefinition(
                        internalPBRoleDefinition.Id, 
                        (int)internalPBRoleDefinition.BasePermissions,
                        internalPBRoleDefinition.Name,
                        internalPBRoleDefinition.Description, 
                        internalPBRoleDefinition.Order,
                        (PBRoleType)internalPBRoleDefinition.RoleType);

                    if (backupSetPBWeb.RoleDefinitions.Contains(roleDefinition))
                    {
                        backupSetPBRoleAssignment.RoleDefinitionBindings.Add(backupSetPBWeb.RoleDefinitions[roleDefinition.Id]);
                    }
                    else
                    {
                        backupSetPBRoleAssignment.RoleDefinitionBindings.Add(roleDefinition);
                    }
                }
            }

            return backupSetPBRoleAssignment;
        }
        #endregion

        #region AddRoleAssignmentsToList
        /// <summary>
        /// Copies role assignments only when the list breaks inheritance, resolving each member and
        /// definition against the web passed in.
        /// </summary>
        private static void AddRoleAssignmentsToList(BackupSetPBList backupSetPBList, InternalPBList internalPBList, BackupSetPBWeb backupSetPBWeb)
        {
            //Hardening: Indexing crashes when unique role assignments are not properly enumerated
            if (internalPBList.HasUniqueRoleAssignments)
            {
                foreach (InternalPBRoleAssignment pbRoleAssignment in internalPBList.RoleAssignments)
                {
                    backupSetPBList.RoleAssignments.Add(ConstructBackupSetPBRoleAssignment(pbRoleAssignment, backupSetPBWeb));
                }
            }
        } 
        #endregion

        #region AddRoleAssignmentsToListItem
        /// <summary>
        /// Called for every item built by ConstructBackupSetPBListItem; items that inherit their
        /// permissions get no role assignments of their own.
        /// </summary>
        private static void AddRoleAssignmentsToListItem(BackupSetPBListItem backupSetPBListItem, InternalPBListItemLocator internalPBListItem, BackupSetPBWeb backupSetPBWeb)
        {
            //Hardening: Indexing crashes when unique role assignments are not properly enumerated
            if (internalPBListItem.HasUniqueRoleAssignments)
            {
                foreach (InternalPBRoleAssignment pbRoleAssignment in internalPBListItem.RoleAssignments)
                {
                    backupSetPBListItem.RoleAssignments.Add(ConstructBackupSetPBRoleAssignment(pbRoleAssignment, backupSetPBWeb));
                }
            }
        } 
        #endregion

        #region AddRoleAssignmentsToFile
        /// <summary>
        /// Called from ConstructBackupSetPBFile after it has checked the same flag. Each of the
        /// list item's assignments becomes a new assignment object on the file, resolved against
        /// the web.
        /// </summary>
        private static void AddRoleAssignmentsToFile(BackupSetPBFile backupSetPBFile, InternalPBListItemLocator internalPBListItem, BackupSetPBWeb backupSetPBWeb)
        {
            //Hardening: Indexing crashes when unique role assignments are not properly enumerated
            if (internalPBListItem.HasUniqueRoleAssignments)
            {
                foreach (InternalPBRoleAssignment pbRoleAssignment in internalPBListItem.RoleAssignments)
                {
                    backupSetPBFile.RoleAssignments.Add(ConstructBackupSetPBRoleAssignment(pbRoleAssignment, backupSetPBWeb));
                }
            }
        }
        #endregion
        #endregion
    }
}
