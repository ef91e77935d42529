/*
 * Loads objects from partial backup sets on demand, caches them per backup set, and rebuilds
 * differential lists so they show what a restore from them would contain.
 * GetPartialBackupSetObject first checks the cache. On a miss it uncompresses the object, passing
 * the current user unless the set grants full control, and for a differential set compares it with
 * the object of the same Id in the matching full set. Items, folders and list folders deleted
 * since the full backup are cloned from the full set's tree and marked Deleted, and missing parent
 * folders are copied in so every recovered entry has a valid path. The private helpers search
 * folder and list trees by name, Guid or URL, split URL paths one segment at a time, and clone
 * subtrees under new URLs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    public sealed partial class ApplicationModel : ThreadSafeModel, IDisposable
    {
        /// <summary>
        /// Console-specific call to access all objects saved in a partial backup set
        /// </summary>
        /// <param name="backupSetGuid">The backup set that contains information regarding the backup</param>
        /// <param name="backupSetRoot">Contains paths to the backed to up objects on disk</param>
        /// <param name="objectGuid">The guid of the object</param>
        /// <param name="fullBackupSetGuid">Contains the guid of the full backup set associated with a differential backup set. This should be Guid.Empty when accessing full and continuous backup sets, 
        /// and a valid Guid when accessing differential backup sets</param>
        public PBSerializedObject GetPartialBackupSetObject(Guid backupSetGuid, String backupSetRoot, Guid objectGuid, Guid fullBackupSetGuid)
        {
            // expandDiffLists is set to true here and not changed below, so every differential
            // branch that checks it clones deleted entries back from the full set instead of
            // dropping them.
            Boolean expandDiffLists = true;
            // Stays null unless the object is found in the cache or uncompressed. It is also what
            // gets returned if an exception is caught part way through, so callers may receive a
            // partly expanded object or null.
            PBSerializedObject serializedObject = null;

            try
            {
                // Holds the per-set cache for backupSetGuid when one exists. A null here later
                // tells the code that a new cache dictionary must be created and registered.
                Dictionary<Guid, PBSerializedObject> objectDictionary = null;

                // partialBackupSetObjects is a two-level cache, from backup set Guid to object
                // Guid to the already uncompressed and, for differentials, already expanded
                // object. A hit skips all decompression and comparison work.
                if (partialBackupSetObjects.ContainsKey(backupSetGuid))
                {
                    objectDictionary = partialBackupSetObjects[backupSetGuid];
                    if (objectDictionary.ContainsKey(objectGuid))
                        serializedObject = objectDictionary[objectGuid];
                }

                if (serializedObject != null)
                    Logger.Instance.Debug(String.Format("Retrieved {0} from dictionary: {1}", serializedObject.GetType().ToString(), serializedObject.Name));
                else
                {
                    // Only needed for differential sets. With Guid.Empty it stays empty and the
                    // full set is never consulted.
                    String fullBackupSetRoot = "";
                    if (fullBackupSetGuid != Guid.Empty)
                        fullBackupSetRoot = GetOperationConfigFromBackupSetGuid(fullBackupSetGuid).RequestBackupSetRoot;

                    // Without an entry in BackupSetFullControl the set is treated as restricted,
                    // so UncompressObject gets the active farm connection's user name. With full
                    // control it gets null.
                    Boolean hasFullControl = false;
                    if (BackupSetFullControl.ContainsKey(backupSetGuid))
                        hasFullControl = BackupSetFullControl[backupSetGuid];

                    // The requested set is searched first. For a differential set, a null result
                    // with a non-empty fullBackupSetGuid means the object is not in the
                    // differential folder, so the full set is tried instead.
                    PBCompressedObject compressedObject = GetPartialBackupSetCompressedObject(backupSetGuid, backupSetRoot, objectGuid);
                    if ((compressedObject == null) && (fullBackupSetGuid != Guid.Empty))
                    {
                        // attempting to do a file-level restore off of a differential backup set, which wouldn't be found in the partial backup set classes folder
                        compressedObject = GetPartialBackupSetCompressedObject(fullBackupSetGuid, fullBackupSetRoot, objectGuid);
                        if (compressedObject != null)
                        {
                            // An object found only in the full set is marked Deleted, so the
                            // comparison below treats it as removed since the full backup and
                            // rebuilds it from the full copy.
                            serializedObject = compressedObject.UncompressObject(hasFullControl ? null : activeFarmConnection.GetUserName());
                            serializedObject.ChangeType = DifferentialChangeType.Deleted;
                        }
                    }
                    else if (compressedObject != null)
                        serializedObject = compressedObject.UncompressObject(hasFullControl ? null : activeFarmConnection.GetUserName());

                    if (serializedObject != null)
                    {
                        Logger.Instance.Debug(String.Format("Uncompressed {0}: {1}", serializedObject.GetType().ToString(), serializedObject.Name));
                        // A fresh per-set dictionary is registered only for the first uncompressed
                        // object of this set. The ContainsKey check keeps Add from throwing on a
                        // duplicate key.
                        if ((objectDictionary == null) && (partialBackupSetObjects.ContainsKey(backupSetGuid) == false))
                        {
                            objectDictionary = new Dictionary<Guid, PBSerializedObject>();
                            partialBackupSetObjects.Add(backupSetGuid, objectDictionary);
                        }
                        // An object already cached under its own Id is left in place; the newly
                        // uncompressed copy is still returned but not stored.
                        if ((objectDictionary != null) && (objectDictionary.ContainsKey(serializedObject.Id) == false))
                        {
                            // Full and continuous sets need no comparison, so the object is cached
                            // exactly as uncompressed.
                            if (fullBackupSetGuid == Guid.Empty)
                                objectDictionary.Add(serializedObject.Id, serializedObject);
                            else
                            {
                                // in a differential backup
                                PBSerializedObject parentObject = GetPartialBackupSetObject(fullBackupSetGuid, fullBackupSetRoot, serializedObject.Id);
                                // parentObject is the full-set object with the same Id. With no
                                // such counterpart there is nothing to compare against, so the
                                // object is cached unchanged and only gets a placeholder name when
                                // its own name is empty.
                                if (parentObject == null)
                                {
                                    // the parent object should be here to compare with....
                                    if (String.IsNullOrEmpty(serializedObject.Name))
                                        serializedObject.Name = "<Unknown>";
                                    objectDictionary.Add(serializedObject.Id, serializedObject);
                                }
                                // objects that are deleted from the source
                                else if (serializedObject.ChangeType == DifferentialChangeType.Deleted)
                                {
                                    // A deleted object takes its content from the full-set copy. A
                                    // list is replaced by a deep clone with every item and folder
                                    // marked Deleted; any other object keeps its own instance but
                                    // takes the parent's name.
                                    if (expandDiffLists)
                                    {
                                        if (serializedObject is BackupSetPBList)
                                        {
                                            // The cast requires the full-set object with the same
                                            // Id to be a list as well.
                                            BackupSetPBList parentList = (BackupSetPBList)parentObject;
                                            BackupSetPBList backupSetList = CloneDeletedPBList(parentList);

                                            objectDictionary.Add(serializedObject.Id, backupSetList);
                                            // serializedObject is reassigned so the caller
                                            // receives the expanded clone rather than the bare
                                            // uncompressed list.
                                            serializedObject = backupSetList;
                                        }
                                        else
                                        {
                                            serializedObject.Name = parentObject.Name;
                                            objectDictionary.Add(serializedObject.Id, serializedObject);
                                        }
                                    }
                                }
                                else if (serializedObject is BackupSetPBList)
                                {
                                    // objects that have been modified from the source
                                    BackupSetPBList backupSetPbList = (BackupSetPBList)serializedObject;
                                    // Modified list: parentList is the full-set version, used to
                                    // recover deleted entries and any ancestor folders the
                                    // differential does not hold.
                                    BackupSetPBList parentList = (BackupSetPBList)parentObject;

                                    // These two cache the folder resolved for the previous deleted
                                    // document library entry, so consecutive entries with the same
                                    // parent folder URL skip the path walk below.
                                    String lastParentFolderUrl = "";
                                    BackupSetPBFolder bspbContainingFolder = null;

                                    // Generic lists keep folders as list items in ListItemFolders,
                                    // addressed by URL. Document libraries hold a RootFolder tree
                                    // of files and subfolders, so the two kinds are expanded
                                    // differently.
                                    if (IsDocumentLibrary(backupSetPbList) == false)
                                    {
                                        // sets list item folders (already loaded in a different for loop) and items
                                        for (Int32 index = backupSetPbList.ListItemFolders.Count - 1; index >= 0; index--)
                                        {
                                            // Iterating backwards from the starting Count means
                                            // folders that EnsureNonDocParentFoldersExist appends
                                            // to ListItemFolders lie beyond the loop's start and
                                            // are not visited again.
                                            BackupSetPBListItem nondocLibraryFolder = backupSetPbList.ListItemFolders[index];
                                            // Only the side effect matters here: missing ancestors
                                            // of each folder are copied in from the full list, and
                                            // the returned URL is ignored.
                                            EnsureNonDocParentFoldersExist(backupSetPbList, nondocLibraryFolder, parentList);
                                        }

                                        // iterate through its items, if the parent items don't exist, bring them into the diff list
                                        for (Int32 index = backupSetPbList.Items.Count - 1; index >= 0; index--)
                                        {
                                            // For a deleted item the returned folder URL is built
                                            // from its full-set URL. A restored copy is placed
                                            // under that folder below.
                                            String parentFolderUrl = EnsureNonDocParentFoldersExist(backupSetPbList, backupSetPbList.Items[index], parentList);

                                            Boolean nonDocItemIsList = false;
                                            // nonDocItemIsList is true when the Id belongs to a
                                            // list folder in the full list and false for an
                                            // ordinary item. parentListItem is null when the full
                                            // list has no entry with that Id.
                                            BackupSetPBListItem parentListItem = GetNonDocItemByGuid(parentList, backupSetPbList.Items[index].Id, out nonDocItemIsList);

                                            // remove deleted items....
                                            if (backupSetPbList.Items[index].ChangeType == DifferentialChangeType.Deleted)
                                            {
                                                // With expandDiffLists false the deleted item is
                                                // simply dropped. Removing by index works because
                                                // the loop runs backwards, so unvisited lower
                                                // indexes do not shift.
                                                if (expandDiffLists == false)
                                                {
                                                    backupSetPbList.Items.RemoveAt(index);      // since we aren't expanding, order shouldn't be important; but insure it doesn't screw up order when expanding
                                                }
                                                else
                                                {
                                                    // With no full-set copy, a deleted item stays in the
                                                    // list as it came from the differential.
                                                    if (parentListItem != null)
                                                    {
                                                        // clone the parentListItem, and modify the url to create a valid url;
                                                        String parentItemFileName = Path.GetFileName(parentListItem.WebRelativeUrl);
                                                        // Example: parentFolderUrl "Lists/Tasks/A" and a
                                                        // full-set URL "Lists/Tasks/Old/5_.000" give
                                                        // "Lists/Tasks/A/5_.000", which places the restored
                                                        // item under the folder resolved above.
                                                        String newNonDocItemUrl = parentFolderUrl + '/' + parentItemFileName;
                                                        BackupSetPBListItem newListItem = new BackupSetPBListItem(parentListItem.Id, parentListItem.OrdinalId, parentListItem.Name, parentListItem.DisplayName, newNonDocItemUrl, parentListItem.ParentList, parentListItem.HasUniqueRoleAssignments);

                                                        newListItem.ChangeType = DifferentialChangeType.Deleted;
                                                        // The differential entry at index is replaced by the
                                                        // clone. Appending at the end is harmless because
                                                        // the backward loop never returns to indexes at or
                                                        // above the current one.
                                                        backupSetPbList.Items.RemoveAt(index);
                                                        // A deleted list folder also brings back every
                                                        // folder and item below it in the full list,
                                                        // re-rooted under its new URL and marked Deleted.
                                                        if (nonDocItemIsList)
                                                        {
                                                            backupSetPbList.ListItemFolders.Add(newListItem);
                                                            AddNonDocFolderChildren(parentList, backupSetPbList, parentListItem.WebRelativeUrl, newNonDocItemUrl);
                                                        }
                                                        else
                                                            backupSetPbList.Items.Add(newListItem);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else // if it is a document library
                                    {
                                        // iterate through its items, if the parent items don't exist, bring them into the diff list
                                        for (Int32 index = backupSetPbList.Items.Count - 1; index >= 0; index--)
                                        {
                                            // Only entries marked Deleted are processed; entries
                                            // with any other ChangeType are left untouched.
                                            BackupSetPBListItem docLibraryItem = backupSetPbList.Items[index];

                                            // make sure that all the items that are deleted in the diff list are copied back to it
                                            if (docLibraryItem.ChangeType == DifferentialChangeType.Deleted)
                                            {
                                                // pieces hold parent folder url
                                                Boolean itemIsFolder = false;
                                                String parentFolderUrl = "";

                                                if (expandDiffLists == false)
                                                {
                                                    backupSetPbList.Items.RemoveAt(index);      // since we aren't expanding, order shouldn't be important; but insure it doesn't screw up order when expanding
                                                }
                                                else
                                                {
                                                    // Searches the whole full-set folder tree for the
                                                    // Id. It returns the file or folder and the URL of
                                                    // the folder that held it; null means the full set
                                                    // has no copy, and the entry is left as it is.
                                                    PBSerializedObject item = GetItemFromBackupSetPBFolder(parentList.RootFolder, docLibraryItem.Id, out itemIsFolder, out parentFolderUrl);
                                                    if (item != null)
                                                    {
                                                        // Example: for parentFolderUrl "Docs/A/B", the first
                                                        // pop drops "Docs" because the walk starts at both
                                                        // RootFolders. Then "A" and "B" are matched one
                                                        // level at a time.
                                                        if (lastParentFolderUrl != parentFolderUrl)
                                                        {
                                                            lastParentFolderUrl = parentFolderUrl;

                                                            // parentFolderUrl may not be the relative folder name as it appears in this diff
                                                            // in the case that parentFolderUrl has already been read by the serializer, find where it is located in this diff
                                                            // and advance parentFolderUrl to after that part of the path
                                                            // now if this path doesn't exist, the list must be deleted, too

                                                            String topLevelFolderName = PopTopLevelFolder(ref parentFolderUrl);
                                                            BackupSetPBFolder parentBSFolder = parentList.RootFolder;
                                                            bspbContainingFolder = backupSetPbList.RootFolder;

                                                            // The walk ends when the path is used up or when the
                                                            // current differential folder is marked Deleted. In
                                                            // the second case the entry is not added, as the
                                                            // check after the loop shows.
                                                            while (parentFolderUrl != "" && bspbContainingFolder.ChangeType != DifferentialChangeType.Deleted)
                                                            {
                                                                topLevelFolderName = PopTopLevelFolder(ref parentFolderUrl);
                                                                if (topLevelFolderName != "")
                                                                {
                                                                    // Folders are matched by name in the full tree. If a
                                                                    // name is missing there, the walk stops and the
                                                                    // entry lands in the deepest folder matched so far.
                                                                    parentBSFolder = GetSubfolderByName(parentBSFolder, topLevelFolderName);
                                                                    if (parentBSFolder == null)
                                                                        break;
                                                                    // The differential folder is matched by the full
                                                                    // folder's Guid rather than by name, so a folder
                                                                    // whose name differs between the two sets is still
                                                                    // found.
                                                                    BackupSetPBFolder nextMatchingFolder = this.GetSubfolderByGuid(bspbContainingFolder, parentBSFolder.Id);
                                                                    if (nextMatchingFolder != null)
                                                                        bspbContainingFolder = nextMatchingFolder;
                                                                    else
                                                                    {
                                                                        // A folder absent from the differential is cloned
                                                                        // from the full set, with its last URL segment
                                                                        // appended to the current differential folder's URL.
                                                                        // It is added to SubFolders so later entries on the
                                                                        // same path find it through GetSubfolderByGuid.
                                                                        String topLevelFolderPath = Path.GetFileName(parentBSFolder.WebRelativeUrl);
                                                                        String workFolderRelativePath = bspbContainingFolder.WebRelativeUrl + '/' + topLevelFolderPath;
                                                                        BackupSetPBFolder categoryFolder = CloneBackupSetPBFolder(parentBSFolder, workFolderRelativePath);

                                                                        bspbContainingFolder.SubFolders.Add(categoryFolder);
                                                                        bspbContainingFolder = categoryFolder;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        // Entries whose containing folder is marked Deleted
                                                        // are not added separately.
                                                        if (bspbContainingFolder.ChangeType != DifferentialChangeType.Deleted)
                                                        {
                                                            if (itemIsFolder)
                                                            {
                                                                // A deleted folder is cloned with its whole subtree,
                                                                // and AddDeletedChildren marks each file and
                                                                // subfolder in it as Deleted.
                                                                BackupSetPBFolder subFolder = (BackupSetPBFolder)item;
                                                                BackupSetPBFolder newSubFolder = CloneBackupSetPBFolder(subFolder);
                                                                newSubFolder.ChangeType = DifferentialChangeType.Deleted;
                                                                AddDeletedChildren(newSubFolder, subFolder);

                                                                bspbContainingFolder.SubFolders.Add(newSubFolder);
                                                            }
                                                            else
                                                            {
                                                                BackupSetPBFile docLibFile = (BackupSetPBFile)item;
                                                                BackupSetPBFile newDiffFile = CloneBackupSetPBFile(docLibFile);
                                                                newDiffFile.ChangeType = DifferentialChangeType.Deleted;
                                                                bspbContainingFolder.Files.Add(newDiffFile);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // The expanded list is cached only after all recovered entries
                                    // are in place, so later calls receive the complete view.
                                    objectDictionary.Add(serializedObject.Id, serializedObject);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, and the method then returns whatever
                // serializedObject holds at that point.
                Logger.Instance.Error(ex);
            }

            return serializedObject;
        }

        /// <summary>
        /// Splits off the first '/'-separated segment of path and returns it, leaving the rest in
        /// path. Example: "a/b/c" returns "a" and leaves "b/c"; "c" returns "c" and leaves "". A
        /// leading slash yields an empty segment, which the document library walk skips.
        /// </summary>
        private String PopTopLevelFolder(ref String path)
        {
            String result = "";
            int nextSlashPos = path.IndexOf('/');

            if (nextSlashPos == -1)
            {
                result = path;
                path = "";
            }
            else
            {
                result = path.Substring(0, nextSlashPos);
                path = path.Substring(nextSlashPos + 1);
            }

            return result;
        }

        /// <summary>
        /// Builds a deleted copy of a full-set list: every item, every list folder and the whole
        /// root folder tree are cloned and marked Deleted, so a list removed since the full backup
        /// can still be browsed and restored.
        /// </summary>
        private BackupSetPBList CloneDeletedPBList(BackupSetPBList originalList)
        {
            BackupSetPBList backupSetList = CloneBackupSetPBList(originalList);
            backupSetList.ChangeType = DifferentialChangeType.Deleted;

            foreach (BackupSetPBListItem listItem in originalList.Items)
            {
                BackupSetPBListItem bspbListItem = CloneBackupSetPBListItem(listItem);
                bspbListItem.ChangeType = DifferentialChangeType.Deleted;
                backupSetList.Items.Add(bspbListItem);
            }

            foreach (BackupSetPBListItem listItem in originalList.ListItemFolders)
            {
                BackupSetPBListItem bspbListFolder = CloneBackupSetPBListItem(listItem);
                bspbListFolder.ChangeType = DifferentialChangeType.Deleted;
                backupSetList.ListItemFolders.Add(bspbListFolder);
            }

            // The root folder is rebuilt with the original's own WebRelativeUrl, so
            // AddDeletedChildren below produces the same URLs as in the full set.
            backupSetList.RootFolder = new BackupSetPBFolder(originalList.RootFolder.Id, originalList.RootFolder.ParentWeb, originalList.RootFolder.ParentList, originalList.RootFolder.ParentFolder, originalList.RootFolder.ContainingDocumentLibrary, originalList.RootFolder.Name, originalList.RootFolder.WebRelativeUrl);
            backupSetList.RootFolder.ChangeType = DifferentialChangeType.Deleted;
            AddDeletedChildren(backupSetList.RootFolder, originalList.RootFolder);

            return backupSetList;
        }

        /// <summary>
        /// Adds children of the parent folder for the diffList to the list in fullList
        /// </summary>
        private void AddDeletedChildren(BackupSetPBFolder diffFolder, BackupSetPBFolder fullFolder)
        {
            // Recursively copies fullFolder's files and subfolders into diffFolder, depth first,
            // marking each copy Deleted.
            foreach (BackupSetPBFile pbFile in fullFolder.Files)
            {
                BackupSetPBFile bspbFile = CloneBackupSetPBFile(pbFile);
                bspbFile.ChangeType = DifferentialChangeType.Deleted;
                diffFolder.Files.Add(bspbFile);
            }

            foreach (BackupSetPBFolder bspbFolder in fullFolder.SubFolders)
            {
                // Each subfolder keeps its path relative to fullFolder but is re-rooted under
                // diffFolder. Example: fullFolder "Docs/Old", subfolder "Docs/Old/Sub" and
                // diffFolder "Docs/New" give "Docs/New/Sub". This requires every subfolder URL to
                // start with its parent's URL plus a slash.
                String url = diffFolder.WebRelativeUrl + '/' + bspbFolder.WebRelativeUrl.Substring(fullFolder.WebRelativeUrl.Length + 1);
                BackupSetPBFolder bspbSubFolder = CloneBackupSetPBFolder(bspbFolder, url);

                bspbSubFolder.ChangeType = DifferentialChangeType.Deleted;
                AddDeletedChildren(bspbSubFolder, bspbFolder);
                diffFolder.SubFolders.Add(bspbSubFolder);
            }
        }

        /// <summary>
        /// Linear search of direct children only, using ordinal, case-sensitive string equality.
        /// The first match wins, and null means none was found.
        /// </summary>
        private BackupSetPBFolder GetSubfolderByName(BackupSetPBFolder parent, String name)
        {
            BackupSetPBFolder subFolder = null;
            foreach (BackupSetPBFolder folder in parent.SubFolders)
            {
                if (folder.Name == name)
                {
                    subFolder = folder;
                    break;
                }
            }
            return subFolder;
        }

        /// <summary>
        /// Finds the folder in parent's subfolders by guid
        /// </summary>
        /// <returns>
        /// Returns null if not found
        /// </returns>
        private BackupSetPBFolder GetSubfolderByGuid(BackupSetPBFolder parent, Guid folderGuid)
        {
            // Only direct children are searched; deeper folders need repeated calls, as in the
            // folder walk in GetPartialBackupSetObject.
            BackupSetPBFolder subFolder = null;
            foreach (BackupSetPBFolder folder in parent.SubFolders)
            {
                if (folder.Id == folderGuid)
                {
                    subFolder = folder;
                    break;
                }
            }
            return subFolder;
        }

        /// <summary>
        /// Depth-first search of a folder tree for a file or folder Id. A folder's files are
        /// checked before its subfolders, and each subfolder is compared itself before its contents
        /// are searched. On success parentFolderUrl is the WebRelativeUrl of the folder that
        /// directly holds the match.
        /// </summary>
        private PBSerializedObject GetItemFromBackupSetPBFolder(BackupSetPBFolder pbFolder, Guid itemGuid, out Boolean itemIsFolder, out String parentFolderUrl)
        {
            PBSerializedObject item = null;

            parentFolderUrl = "";
            itemIsFolder = false;

            foreach (BackupSetPBFile pFile in pbFolder.Files)
            {
                if (pFile.Id == itemGuid)
                {
                    item = pFile;
                    itemIsFolder = false;
                    parentFolderUrl = pbFolder.WebRelativeUrl;
                    break;
                }
            }
            if (item == null)
            {
                foreach (BackupSetPBFolder pFolder in pbFolder.SubFolders)
                {
                    if (pFolder.Id == itemGuid)
                    {
                        item = pFolder;
                        itemIsFolder = true;
                        parentFolderUrl = pbFolder.WebRelativeUrl;
                        break;
                    }
                    else
                    {
                        // The recursive call resets both out values, so when it finds nothing they
                        // are back to false and "" before the next sibling is tried.
                        item = GetItemFromBackupSetPBFolder(pFolder, itemGuid, out itemIsFolder, out parentFolderUrl);
                        if (item != null)
                            break;
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// Searches list folders, then ordinary items, of a generic list. The second loop runs even
        /// after a folder match, so if one Id appeared in both collections the item would win and
        /// isFolder would be false.
        /// </summary>
        private BackupSetPBListItem GetNonDocItemByGuid(BackupSetPBList parentItem, Guid itemGuid, out Boolean isFolder)
        {
            BackupSetPBListItem item = null;
            isFolder = false;

            foreach (BackupSetPBListItem listItem in parentItem.ListItemFolders)
            {
                if (listItem.Id == itemGuid)
                {
                    isFolder = true;
                    item = listItem;
                    break;
                }
            }

            foreach (BackupSetPBListItem listItem in parentItem.Items)
            {
                if (listItem.Id == itemGuid)
                {
                    isFolder = false;
                    item = listItem;
                    break;
                }
            }

            return item;
        }

        /// <summary>
        /// Scans pbItem.Items for an entry whose Id equals listGuid and returns the first one
        /// found, or null.
        /// </summary>
        private BackupSetPBList GetItemListFromNonDocumentLibrary(BackupSetPBList pbItem, Guid listGuid)
        {
            BackupSetPBList backupSetPBList = null;

            foreach (BackupSetPBList backupSetPbList in pbItem.Items)
            {
                if (backupSetPbList.Id == listGuid)
                {

                    backupSetPBList = backupSetPbList;
                    break;
                }
            }

            return backupSetPBList;
        }

        /// <summary>
        /// The URL match is exact and case-sensitive, so callers must build URLs in the same form
        /// as the stored WebRelativeUrl.
        /// </summary>
        private BackupSetPBListItem GetNonDocFolderByUrl(BackupSetPBList parent, String url)
        {
            BackupSetPBListItem item = null;

            foreach (BackupSetPBListItem folder in parent.ListItemFolders)
            {
                if (folder.WebRelativeUrl == url)
                {
                    item = folder;
                    break;
                }
            }

            return item;
        }

        /// <summary>
        /// Same search keyed by Guid, which still matches when a folder's URL differs between the
        /// full and differential copies.
        /// </summary>
        private BackupSetPBListItem GetNonDocFolderByGuid(BackupSetPBList parent, Guid id)
        {
            BackupSetPBListItem item = null;

            foreach (BackupSetPBListItem folder in parent.ListItemFolders)
            {
                if (folder.Id == id)
                {
                    item = folder;
                    break;
                }
            }

            return item;
        }

        /// <summary>
        /// Copies every folder and item lying below fullUrl in fullList into parentList, at any
        /// depth, each marked Deleted. Example: fullUrl "Lists/T/F", diffUrl "Lists/T/G" and an
        /// item at "Lists/T/F/H/3_.000" give "Lists/T/G/H/3_.000".
        /// </summary>
        private void AddNonDocFolderChildren(BackupSetPBList fullList, BackupSetPBList parentList, String fullUrl, String diffUrl)
        {
            // The trailing slash keeps a sibling such as "Lists/T/F2" from matching "Lists/T/F",
            // and it excludes the folder itself.
            String parentNonDocFolderUrl = fullUrl + '/';

            foreach (BackupSetPBListItem listFolderItem in fullList.ListItemFolders)
            {
                if (listFolderItem.WebRelativeUrl.StartsWith(parentNonDocFolderUrl))
                {
                    // Substring keeps the leading slash, so none is added between diffUrl and the
                    // remainder.
                    String fileName = listFolderItem.WebRelativeUrl.Substring(fullUrl.Length);
                    String newItemUrl = diffUrl + fileName;

                    BackupSetPBListItem newListFolderItem = CloneBackupSetPBListItem(listFolderItem, newItemUrl);
                    newListFolderItem.ChangeType = DifferentialChangeType.Deleted;
                    parentList.ListItemFolders.Add(newListFolderItem);
                }
            }

            foreach (BackupSetPBListItem nonDocItem in fullList.Items)
            {
                if (nonDocItem.WebRelativeUrl.StartsWith(parentNonDocFolderUrl))
                {
                    String fileName = nonDocItem.WebRelativeUrl.Substring(fullUrl.Length);
                    String newItemUrl = diffUrl + fileName;

                    BackupSetPBListItem newNonDocItem = CloneBackupSetPBListItem(nonDocItem, newItemUrl);
                    newNonDocItem.ChangeType = DifferentialChangeType.Deleted;

                    parentList.Items.Add(newNonDocItem);
                }
            }
        }

        /// <summary>
        /// Makes sure that all non-document library parent folders are in the diff list;
        /// this is an expensive operation that could be replaced by using the client object model; 
        /// we are already going through this for the deleted items, but it would be necessary
        /// </summary>
        private String EnsureNonDocParentFoldersExist(BackupSetPBList pbListFromDiff, BackupSetPBListItem modifiedObject, BackupSetPBList pbListFromFull)
        {
            // Walks the folder path of one list entry from the list root downward and makes sure
            // each ancestor list folder exists in the differential list, copying any missing one
            // from the full list. Returns the URL of the innermost ancestor, the list root URL for
            // a top-level entry, or "" when the URL has no directory part.
            String parentFolderUrl = "";
            // For deleted entries this differential URL is replaced below by the full-set URL,
            // since the walk must follow where the entry used to be.
            String parentFolderPath = modifiedObject.WebRelativeUrl;

            // if the folder is deleted, it won't be in this diff list, so find where it was in the last diff
            if (modifiedObject.ChangeType == DifferentialChangeType.Deleted)
            {
                Boolean nonDocItemIsList = false;
                BackupSetPBListItem fullFolder = GetNonDocItemByGuid(pbListFromFull, modifiedObject.Id, out nonDocItemIsList);
                if (fullFolder != null)
                    parentFolderPath = fullFolder.WebRelativeUrl;
            }

            // Get the folders it should be contained in
            parentFolderPath = Path.GetDirectoryName(parentFolderPath);
            // Path.GetDirectoryName may return backslashes, so they are turned back into URL
            // slashes. Example: "Lists/T/A/B/7_.000" becomes "Lists/T/A/B".
            parentFolderPath = parentFolderPath.Replace('\\', '/');

            if (String.IsNullOrEmpty(parentFolderPath) == false)
            {
                String workFolderRelativePath = pbListFromDiff.RootFolderServerRelativeUrl;
                if (parentFolderPath == pbListFromDiff.RootFolderServerRelativeUrl)
                    parentFolderUrl = parentFolderPath;
                else
                {
                    // Strips the root and its slash, leaving only the folders below it. Example:
                    // root "Lists/T" and "Lists/T/A/B" leave "A/B", which the loop walks as
                    // "Lists/T/A" and then "Lists/T/A/B". This requires the path to start with the
                    // root URL.
                    parentFolderPath = parentFolderPath.Substring(workFolderRelativePath.Length + 1);

                    while (parentFolderPath != "")
                    {
                        // go up a folder
                        String topLevelFolderPath = PopTopLevelFolder(ref parentFolderPath);
                        workFolderRelativePath = workFolderRelativePath + '/' + topLevelFolderPath;

                        // if the folder is already deleted, it won't appear in this diff;
                        // look for it in the previous diff and copy it to this list
                        if (modifiedObject.ChangeType == DifferentialChangeType.Deleted)
                        {
                            // For a deleted entry the ancestor is found by URL in the full list,
                            // then by Guid in the differential, since its differential URL may
                            // differ.
                            BackupSetPBListItem fullFolder = GetNonDocFolderByUrl(pbListFromFull, workFolderRelativePath);
                            BackupSetPBListItem diffFolder = GetNonDocFolderByGuid(pbListFromDiff, fullFolder.Id);
                            if (diffFolder == null)
                            {
                                // The missing ancestor is copied in; this method sets no
                                // ChangeType on the copy.
                                BackupSetPBListItem copyFolder = CloneBackupSetPBListItem(fullFolder);
                                pbListFromDiff.ListItemFolders.Add(copyFolder);
                                parentFolderUrl = copyFolder.WebRelativeUrl;
                            }
                            else
                                parentFolderUrl = diffFolder.WebRelativeUrl;
                        }
                        // if the folder exists in the diff list, the folder wasn't deleted, find the folder in the list and use it as the 
                        // parent for further iteration
                        else
                        {
                            // For an entry that is not deleted, the ancestor is looked up by URL
                            // in the differential first, and copied from the full list only if it
                            // is absent.
                            BackupSetPBListItem diffFolder = GetNonDocFolderByUrl(pbListFromDiff, workFolderRelativePath);

                            // otherwise, it exists as a parent for this item, but is not in this diff list
                            // find the parent folder in the full list and copy it to this one
                            if (diffFolder == null)
                            {
                                BackupSetPBListItem fullFolder = GetNonDocFolderByUrl(pbListFromFull, workFolderRelativePath);
                                BackupSetPBListItem copyFolder = CloneBackupSetPBListItem(fullFolder);
                                pbListFromDiff.ListItemFolders.Add(copyFolder);
                                parentFolderUrl = copyFolder.WebRelativeUrl;
                            }
                            else
                                parentFolderUrl = diffFolder.WebRelativeUrl;
                        }
                    }
                }
            }

            // Each pass overwrites parentFolderUrl, so the value returned is that of the deepest
            // ancestor.
            return parentFolderUrl;
        }
    }
}
