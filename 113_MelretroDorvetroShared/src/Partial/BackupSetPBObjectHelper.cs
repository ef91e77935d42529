using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.CommonInfoStore;

namespace Melretro.Dorvetro.Shared.Partial
{
    /// <summary>
    /// Provides the ability to manipulate information in PB objects, particularly options selected for backup.
    /// </summary>
    public static class BackupSetPBObjectHelper
    {
        #region [options backup]

        /// <summary>
        /// Goes through the specified PBObject and deletes anything that does not have its Selected property
        /// set to true.  Note that the logic is a little complicated since if an object is not explicitly
        /// selected, that doesn't mean it will not be backed up (e.g. if a PBWeb object is the root object,
        /// all of the webs, folders, and lists are inherently selected).  So we only need to remove explicitly
        /// deselected objects that are underneath a selected parent.
        /// </summary>
        /// <param name="topLevelObject">PBSerialized object selected for backup.</param>
        public static void PruneTopLevelObject(PBSerializedObject topLevelObject)
        {
            PruneTopLevelObject(topLevelObject, true);
        }

        /// <summary>
        /// Goes through the specified PBObject and deletes anything that does not have its Selected property
        /// set to true.  Note that the logic is a little complicated since if an object is not explicitly
        /// selected, that doesn't mean it will not be backed up (e.g. if a PBWeb object is the root object,
        /// all of the webs, folders, and lists are inherently selected).  So we only need to remove explicitly
        /// deselected objects that are underneath a selected parent.
        /// </summary>
        /// <param name="topLevelObject">PBSerialized object selected for backup.</param>
        /// <param name="removeChildObjects">
        /// Whether or not the child objects should also be removed (only relevant if the top-level
        /// object is selected); basically, this controls whether or not folders and files should be removed if their
        /// parent object is selected and we want to check their selection states as well.
        /// </param>
        public static void PruneTopLevelObject(PBSerializedObject topLevelObject, bool removeChildObjects)
        {
            bool success = false;
            BackupSetPBSite pbSite = topLevelObject as BackupSetPBSite;
            if (pbSite != null)
            {
                success = PruneSiteCollection(pbSite);
            }
            
            BackupSetPBWeb pbWeb = topLevelObject as BackupSetPBWeb;
            if (pbWeb != null)
            {
                success = PruneWebSite(pbWeb, removeChildObjects);
            }

            BackupSetPBList pbList = topLevelObject as BackupSetPBList;
            if (pbList != null)
            {
                success = PruneList(pbList, removeChildObjects);
            }
            
            if (!success)
            {
                throw new PBException("No objects were selected in the object tree");
            }
        }

        /// <summary>
        /// If the site collection is selected, returns true immediately; otherwise, returns false.
        /// </summary>
        /// <param name="pbSite">PB version of site collection to prune.</param>
        /// <returns>Whether provided site collection was selected.</returns>
        private static bool PruneSiteCollection(BackupSetPBSite pbSite)
        {
            if (pbSite.Selected == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// If the web is selected, returns true immediately (when removeChildObjects is true); otherwise, goes
        /// through and checks the root folder for selected objects.
        /// </summary>
        /// <param name="pbWeb">PB version of site to prune.</param>
        /// <param name="removeChildObjects">
        /// Whether or not the child objects should also be removed (only relevant if the top-level
        /// object is selected); basically, this controls whether or not folders and files should be removed if their
        /// parent object is selected and we want to check their selection states as well.
        /// </param>
        /// <returns>Whether the web or anything in its root folder was selected.</returns>
        private static bool PruneWebSite(BackupSetPBWeb pbWeb, bool removeChildObjects)
        {
            if (pbWeb.Selected == true)
            {
                if (removeChildObjects)
                {
                    RemoveWebChildObjects(pbWeb);
                }
                return true;
            }

            if (pbWeb.RootFolder == null)
            {
                return false;
            }
            
            if (!PruneFolder(pbWeb.RootFolder, removeChildObjects))
            {
                pbWeb.RootFolder = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Goes through list folders and file collections, removing unselected items. If list is selected,
        /// no removals are done, just lets caller know that something below this point was selected.
        /// </summary>
        /// <param name="pbList">List to prune.</param>
        /// <param name="removeChildObjects">
        /// Whether or not the child objects should also be removed (only relevant if the top-level
        /// object is selected); basically, this controls whether or not folders and files should be removed if their
        /// parent object is selected and we want to check their selection states as well.
        /// </param>
        /// <returns>Whether pruned list had anything selected in it (or the list itself).</returns>
        private static bool PruneList(BackupSetPBList pbList, bool removeChildObjects)
        {
            if (pbList.Selected == true)
            {
                if (removeChildObjects)
                {
                    RemoveListChildObjects(pbList);
                }
                return true;
            }

            if (pbList.RootFolder != null)
            {
                if (!PruneFolder(pbList.RootFolder, removeChildObjects))
                {
                    pbList.RootFolder = null;
                }
            }
            
            for (int i = pbList.ListItemFolders.Count - 1; i >= 0; i--)
            {
                BackupSetPBListItem item = pbList.ListItemFolders[i];
                if (item.Selected != true)
                {
                    pbList.ListItemFolders.Remove(item);
                }
            }
            
            for (int i = pbList.Items.Count - 1; i >= 0; i--)
            {
                BackupSetPBListItem item = pbList.Items[i];
                if (item.Selected != true)
                {
                    pbList.Items.Remove(item);
                }
            }

            // Check if anything is still there.
            if (pbList.RootFolder == null && pbList.ListItemFolders.Count == 0 && pbList.Items.Count == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Goes through specified folder and removes files and subfolders that are not selected. 
        /// </summary>
        /// <param name="folder">Folder to prune.</param>
        /// <param name="removeChildObjects">
        /// Whether or not the child objects should also be removed (only relevant if the top-level
        /// object is selected); basically, this controls whether or not folders and files should be removed if their
        /// parent object is selected and we want to check their selection states as well.
        /// </param>
        /// <returns>Whether folder or any of it subfolders were selected.</returns>
        private static bool PruneFolder(BackupSetPBFolder folder, bool removeChildObjects)
        {
            if (folder.Selected == true)
            {
                if (removeChildObjects)
                {
                    RemoveFolderChildObjects(folder);
                }
                return true;
            }

            for (int i = folder.Files.Count - 1; i >= 0; i--)
            {
                PBFile file = folder.Files[i];
                if (file.Selected != true)
                {
                    folder.Files.Remove(file);
                }
            }

            for (int i = folder.SubFolders.Count - 1; i >= 0; i--)
            {
                BackupSetPBFolder subFolder = folder.SubFolders[i];
                if (!PruneFolder(subFolder, removeChildObjects))
                {
                    folder.SubFolders.Remove(subFolder);
                }
            }

            if (folder.Files.Count == 0 && folder.SubFolders.Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes child webs, root folder, and lists from selected web, rather than bloating the backup set
        /// collection with objects that will only be restored when the selected parent is.
        /// </summary>
        /// <param name="web">Selected site from the backup set.</param>
        private static void RemoveWebChildObjects(BackupSetPBWeb web)
        {
            web.Webs.Clear();
            web.RootFolder = null;
            web.Lists.Clear();
        }

        /// <summary>
        /// Removes child files and subfolders from selected folder, rather than bloating the backup set
        /// collection with objects that will only be restored when the selected parent is.
        /// </summary>
        /// <param name="folder">Selected folder from the backup set.</param>
        private static void RemoveFolderChildObjects(BackupSetPBFolder folder)
        {
            folder.Files.Clear();
            folder.SubFolders.Clear();
        }

        /// <summary>
        /// Removes child root folder and list item folders and items from the selected list, rather than
        /// bloating the backup set collection with objects that will only be restored when the selected
        /// parent is.
        /// </summary>
        /// <param name="list">Selected list from the backup set.</param>
        private static void RemoveListChildObjects(BackupSetPBList list)
        {
            list.RootFolder = null;
            list.ListItemFolders.Clear();
            list.Items.Clear();
        }

        #endregion [options backup]

        #region [options restore]

        #region [option marking]

        /// <summary>
        /// Goes through the specified serialized object and marks the object with the specified GUID as selected.  It does
        /// not go into any children of the object.  This is used to select an object from a backup set when the backup set
        /// is browsed, so users can see what was in the backup with the option for selecting or unselecting individual
        /// objects for restore.
        /// </summary>
        /// <param name="topLevelObject">PBSerialized object selected for browse.</param>
        /// <param name="objectId">GUID of the object to mark as selected.</param>
        /// <returns>Whether the specified object was found and marked as selected.</returns>
        public static bool MarkObjectSelected(PBSerializedObject topLevelObject, Guid objectId)
        {
            bool success = false;
            BackupSetPBSite pbSite = topLevelObject as BackupSetPBSite;
            if (pbSite != null)
            {
                success = SelectObjectInSite(pbSite, objectId);
            }

            BackupSetPBWeb pbWeb = topLevelObject as BackupSetPBWeb;
            if (pbWeb != null)
            {
                success = SelectObjectInWeb(pbWeb, objectId);
            }

            BackupSetPBList pbList = topLevelObject as BackupSetPBList;
            if (pbList != null)
            {
                success = SelectObjectInList(pbList, objectId);
            }

            return success;
        }

        /// <summary>
        /// Checks if the passed in site GUID matches the GUID of the provided site collection, and, if so,
        /// updates the object's Selected property to true and returns true.
        /// </summary>
        /// <param name="site">Site collection to check/update.</param>
        /// <param name="objectId">GUID of object to find in site collection.</param>
        /// <returns>True if GUID was found and site collection was updated, false if GUID was not found.</returns>
        private static bool SelectObjectInSite(BackupSetPBSite site, Guid objectId)
        {
            if (objectId.Equals(site.Id))
            {
                site.Selected = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if the passed in web GUID matches the GUID of the provided web, and, if so,
        /// updates the object's Selected property to true; else goes through the webs's
        /// root folder. Sets Selected to true on the first match found and returns true.
        /// </summary>
        /// <param name="web">Web to check/update.</param>
        /// <param name="objectId">GUID of object to find in web.</param>
        /// <returns>True if GUID was found and web was updated, false if GUID was not found.</returns>
        private static bool SelectObjectInWeb(BackupSetPBWeb web, Guid objectId)
        {
            if (objectId.Equals(web.Id))
            {
                web.Selected = true;
                return true;
            }
            
            if (web.RootFolder != null && SelectObjectInFolder(web.RootFolder, objectId))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if the passed in list GUID matches the GUID of the provided list, and, if so,
        /// updates the object's Selected property to true; else goes through the list's root folder and
        /// list item collection. Sets Selected to true on the first match found and returns true.
        /// </summary>
        /// <param name="list">List to check/update.</param>
        /// <param name="objectId">GUID of object to find in lits.</param>
        /// <returns>True if GUID was found and list was updated, false if GUID was not found.</returns>
        private static bool SelectObjectInList(BackupSetPBList list, Guid objectId)
        {
            if (objectId.Equals(list.Id))
            {
                list.Selected = true;
                return true;
            }

            // Document libraries in Lists/LibraryName2 point to Pictures list, but rootfolder of list
            // has the actual pictures; need to check in this rootfolder if it is a document library.
            // same thing happens with site collections, but we were not showing those rootfolders, 
            // so we don't have to check or compare GUIDs from sitecollection rootfolders
            if (list.RootFolder != null && list.RootFolder.ContainingDocumentLibrary.Equals(list.Id))
            {
                if (SelectObjectInFolder(list.RootFolder, objectId))
                {
                    return true;
                }
            }

            foreach (BackupSetPBListItem job in list.ListItemFolders)
            {
                if (objectId.Equals(job.Id))
                {
                    job.Selected = true;
                    return true;
                }
            }
            
            foreach (BackupSetPBListItem item in list.Items)
            {
                if (objectId.Equals(item.Id))
                {
                    item.Selected = true;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if the passed in folder GUID matches the GUID of the provided folder, and, if so,
        /// updates the object's Selected property to true; else goes through the folder's files and subfolders.
        /// Sets Selected to true on the first match found and returns true.
        /// </summary>
        /// <param name="folder">Folder to check/update.</param>
        /// <param name="objectId">GUID of object to find in folder.</param>
        /// <returns>True if GUID was found and folder was updated, false if GUID was not found.</returns>
        private static bool SelectObjectInFolder(BackupSetPBFolder folder, Guid objectId)
        {
            if (objectId.Equals(folder.Id))
            {
                folder.Selected = true;
                return true;
            }

            foreach (BackupSetPBFile file in folder.Files)
            {
                if (objectId.Equals(file.Id))
                {
                    file.Selected = true;
                    return true;
                }
            }

            foreach (BackupSetPBFolder subFolder in folder.SubFolders)
            {
                if (SelectObjectInFolder(subFolder, objectId))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion [option marking]

        #region [option unmarking]

        /// <summary>
        /// Goes through the specified PB object and any child objects and sets the selected property to null
        /// (which would normally be false, but this is used to unselect objects for restore in the check tree,
        /// and false would mean one of the child objects was explicitly deselected; if property is left false and
        /// a parent object is expanded, child objects will not be shown since they are excluded from restore).
        /// </summary>
        /// <param name="topLevelObject">PB object within which to unselect child objects.</param>
        public static void UnmarkAllSelectedObjects(PBSerializedObject topLevelObject)
        {
            BackupSetPBSite pbSite = topLevelObject as BackupSetPBSite;
            if (pbSite != null)
            {
                UnselectObjectsInSite(pbSite);
            }

            BackupSetPBWeb pbWeb = topLevelObject as BackupSetPBWeb;
            if (pbWeb != null)
            {
                UnselectObjectsInWeb(pbWeb);
            }

            BackupSetPBList pbList = topLevelObject as BackupSetPBList;
            if (pbList != null)
            {
                UnselectObjectsInList(pbList);
            }
        }

        /// <summary>
        /// Sets the site collection's selected property to null; its child objects are left as they are.
        /// </summary>
        /// <param name="site">Site collection to unmark.</param>
        private static void UnselectObjectsInSite(BackupSetPBSite site)
        {
            site.Selected = null;
        }

        /// <summary>
        /// Goes through the web's root folder and sets the selected properties to null; also sets the web to null.
        /// </summary>
        /// <param name="web">Web to unmark.</param>
        private static void UnselectObjectsInWeb(BackupSetPBWeb web)
        {
            web.Selected = null;
            UnselectObjectsInFolder(web.RootFolder);
        }

        /// <summary>
        /// Goes through the list's child objects and sets their selected property to null; also sets the list to null.
        /// </summary>
        /// <param name="list">List to unmark.</param>
        private static void UnselectObjectsInList(BackupSetPBList list)
        {
            list.Selected = null;
            UnselectObjectsInFolder(list.RootFolder);

            foreach (BackupSetPBListItem job in list.ListItemFolders)
            {
                job.Selected = null;
            }

            foreach (BackupSetPBListItem item in list.Items)
            {
                item.Selected = null;
            }
        }

        /// <summary>
        /// Goes through the folder's child objects and sets their selected property to null; also sets the folder to null.
        /// </summary>
        /// <param name="folder">Folder to unmark.</param>
        private static void UnselectObjectsInFolder(BackupSetPBFolder folder)
        {
            if (folder == null)
            {
                return;
            }
            folder.Selected = null;
            foreach (BackupSetPBFile file in folder.Files)
            {
                file.Selected = null;
            }
            foreach (BackupSetPBFolder subFolder in folder.SubFolders)
            {
                UnselectObjectsInFolder(subFolder);
            }
        }

        #endregion [option unmarking]

        #endregion [options restore]

        /// <summary>
        /// Checks if the username is one of the site administrators for the site.
        /// </summary>
        /// <param name="pbSite">Site collection to check.</param>
        /// <param name="username">Username to check.</param>
        /// <returns>Whether username is site admin for this site.</returns>
        public static bool IsUserSiteAdmin(BackupSetPBSite pbSite, string username)
        {
            if (!String.IsNullOrEmpty(pbSite.Owner) && String.Compare(pbSite.Owner, username, true) == 0)
            {
                return true;
            }

            if (!String.IsNullOrEmpty(pbSite.SecondaryContact) && String.Compare(pbSite.SecondaryContact, username, true) == 0)
            {
                return true;
            }

            foreach (string adminUsername in pbSite.SiteAdmins)
            {
                if (String.Compare(adminUsername, username, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if the username is one of the site administrators for the web.
        /// </summary>
        /// <param name="pbWeb">Web to check.</param>
        /// <param name="username">Username to check.</param>
        /// <returns>Whether username is site admin for this site.</returns>
        public static bool IsUserWebAdmin(BackupSetPBWeb pbWeb, string username)
        {
            foreach (string adminUsername in pbWeb.SiteAdmins)
            {
                if (String.Compare(adminUsername, username, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only for the one list template type that should not be hidden from the application.
        /// </summary>
        /// <param name="listTemplateType">List type of list to backup/restore.</param>
        public static bool ListShouldBeNotBeHiddenFromApplication(int listTemplateType)
        {
            if (listTemplateType == 116)
            {
                return true;
            }

            return false;
        }

	}
}
