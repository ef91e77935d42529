/*
 * Provides the shared steps that each partial restore type builds on, while derived classes decide
 * which site, web, list and folder to restore through the abstract members. RecurseWebSiteObjects
 * and RecurseListObjects skip the selected root folder itself and pass only its children to the
 * derived RecurseFolder, which in turn can call RestoreFolder and RestoreFile to find or create
 * each object. For lists, RecurseListItems then finds or creates the selected list item folders
 * and items and relinks their lookup fields through listItemTable. The owning engine supplies the
 * configuration, such as restore type and Overwrite, and collects the operation messages. The
 * protected spSite and spWeb connections are held as instance state and released by
 * DisposeSPObjects, which Dispose calls only once.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    /// <summary>
    /// Contains common logic for all current and future implementations of a partial backup restore operation.
    /// </summary>
    internal abstract class RestoreTypeBase : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Reference to the instance of the owner Restore Engine.
        /// </summary>
        private readonly PartialRestoreEngine restoreEngine;

        /// <summary>
        /// Holds a reference to the target SharePoint Site Collection.
        /// </summary>
        protected SPSite spSite;

        /// <summary>
        /// Holds a reference to the target SharePoint Web Site.
        /// </summary>
        protected SPWeb spWeb;

        /// <summary>
        /// Holds a map between the Source List Item IDs and Target List Item IDs to be used
        /// when remapping List Lookup fields.
        /// </summary>
        protected Dictionary<Guid, Guid> listItemTable;
        
        /// <summary>
        /// Used to make sure Dispose only happens once.
        /// </summary>
        private bool disposed;
        
        #endregion

        #region Framework Overridable Methods

        /// <summary>
        /// When overridden by an implementor class restores a Site Collection with all of its Web Sites, Features, and attributes.
        /// </summary>
        /// <param name="pbSite">the PBSite instance representing the livel Site Collection in the Backup database.</param>
        internal abstract void RestoreSiteCollection(BackupSetPBSite pbSite);

        /// <summary>
        /// When overridden by an implementor class restores a Web Site (including all of its sub-sites, lists, and folders).
        /// </summary>
        /// <param name="pbWebId">The ID of the PBWeb instance representing the Web Site to be restored.</param>
        internal abstract void RestoreWebSite(Guid pbWebId);

        /// <summary>
        /// When overridden by an implementor class restores a Web Site's children (it might include all of its
        /// sub-sites, lists, and folders, or just some of them).
        /// </summary>
        /// <param name="pbWeb">The PBWeb instance representing the Web Site that contains the items to be restored.</param>
        internal abstract void RecurseWebSite(BackupSetPBWeb pbWeb);

        /// <summary>
        /// When overridden by an implementor class restores a Web Site sub-list (including all of its content).
        /// </summary>
        /// <param name="pbListId">The ID of the PBList instance representing the List to be restored.</param>
        internal abstract void RestoreList(Guid pbListId);

        /// <summary>
        /// When overridden by an implementor class restores a List's children (it might include all of its
        /// Folders, or just some of them, and all or some of its Content items).
        /// </summary>
        /// <param name="pbList">The PBList instance representing the Web Site that contains the items to be restored.</param>
        internal abstract void RecurseList(BackupSetPBList pbList);

        /// <summary>
        /// When overridden by an implementor class retrieves the SPList that must be used as the owner of any list
        /// item that must be restored.
        /// </summary>
        /// <param name="pbList">the PBList instance that represents the List on the Backup database.</param>
        /// <returns>the job's target restore SPList (Note: this SPList might not be valid until testing).</returns>
        protected abstract SPList GetTargetSPList(BackupSetPBList pbList);

        /// <summary>
        /// When overridden by an implementor class restores a Folder child elements of the Folder in the job's
        /// target restore item.
        /// </summary>
        /// <param name="spBuilder">the SPObjectBuilder instance to be used to create new items (folders, List Item Folders, and List Items).</param>
        /// <param name="spFolder">the current SPFolder instance representing the Folder for which to restore child elements.</param>
        /// <param name="pbFolder">the BackupSetPBFolder instance representing the Folder for which to restore child elements.</param>
        /// <param name="internalPBWeb">the internal representation of the target Web Site.</param>
        /// <param name="internalPBList">the internal representation of the target List (null if processing a Folder which is not a List ListItemFolder).</param>
        /// <param name="internalPBFolder">the internal representation of the source Folder whose child elements are to be restored.</param>
        protected abstract void RecurseFolder(SPObjectBuilder spBuilder, SPFolder spFolder, BackupSetPBFolder pbFolder,
                                                InternalPBWeb internalPBWeb, InternalPBList internalPBList, InternalPBFolder internalPBFolder);
        
        /// <summary>
        /// Holds the RestoreEngine instance that owns this RestoreTypeBase instance.
        /// </summary>
        protected PartialRestoreEngine RestoreEngine
        {
            get { return restoreEngine; }
        }

        /// <summary>
        /// Holds the InternalPartialRestoreOperationConfig instance that defines what must be restored and with what options.
        /// </summary>
        protected InternalPartialRestoreOperationConfig RestoreConfig
        {
            // Read from the engine on every access, so all restore types owned by one engine see
            // the same restore type and Overwrite setting.
            get { return restoreEngine.RestoreConfig; }
        }
        
        /// <summary>
        /// Holds the list of messages generated during the restore operation (could be errors or warnings).
        /// </summary>
        protected IList<string> OperationMessages
        {
            // Messages added here go straight into the engine's shared list, as RecurseListObjects
            // does when a list update fails.
            get { return restoreEngine.OperationMessages; }
        }
        #endregion

        #region Framework Code

        /// <summary>
        /// Initializes a new instance of the RestoreTypeBase class.
        /// </summary>
        /// <param name="restoreEngine">the RestoreEngine instance that owns this RestoreTypeBase instance.</param>
        internal RestoreTypeBase(PartialRestoreEngine restoreEngine)
        {
            this.restoreEngine = restoreEngine;
            // Starts empty for each instance; RecurseListItems passes it both to
            // FindRemappedSPListItem and to RemapLookupFields, so entries must be present before
            // that method runs for lookups to be relinked.
            this.listItemTable = new Dictionary<Guid, Guid>();
        }

        /// <summary>
        /// Restores the items inside the Web Site corresponding to the BackupSetPBWeb instance that has been requested.
        /// </summary>
        /// <param name="spBuilder">the SPObjectBuilder instance to be used to create items.</param>
        /// <param name="pbWeb">the BackupSetPBWeb instance that represents the Web Site to be restored.</param>
        /// <param name="internalPBWeb">the internal representation of the Web Site to be restored.</param>
        protected void RecurseWebSiteObjects(SPObjectBuilder spBuilder, BackupSetPBWeb pbWeb, InternalPBWeb internalPBWeb)
        {
            // With no backed-up root folder, no folder walk happens, but the web is still updated
            // and its content streams reverted.
            if (pbWeb.RootFolder != null)
            {
                // A selected root folder fails the whole call with a PBException instead of being
                // skipped, because only its children can be restored; with Selected false or unset
                // the walk goes ahead.
                if (pbWeb.RootFolder.Selected == true)
                    throw new PBException(BackupServiceResources.Exception_CannotRestoreWebRootFolder);

                // Note: we do not process the Web Site root folder itself (only its children) as there is no need to
                // populate it with any metadata.
                RecurseFolder(spBuilder, spWeb.RootFolder, pbWeb.RootFolder, internalPBWeb, null, internalPBWeb.RootFolder);
            }

            // Just to make sure everything has been updated on the SharePoint Web Site object model.
            spWeb.Update();
            
            // Revert document content stream update operations.
            try
            {
                // Any exception from the revert is swallowed, so a failure at this last step never
                // undoes or aborts the folder restore that already ran.
                spWeb.RevertAllDocumentContentStreams();
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Create and populates a Folder if needed, or populates an existing one if needed.
        /// </summary>
        /// <param name="spBuilder">SPObjectBuilder instance to be used during the restore operation.</param>
        /// <param name="spParentFolder">the SPFolder instance that represents the target parent Folder where this folder must be restored.</param>
        /// <param name="internalPBFolder">the InternalPBFolder instance representing the Folder to be restored.</param>
        protected void RestoreFolder(SPObjectBuilder spBuilder, SPFolder spParentFolder, InternalPBFolder internalPBFolder)
        {
            // Some smart behavior:
            // Sometimes a list may have a child folder named "Workflows" this is because the list is
            // configured in such way that it supports workflows (but that doesn't mean there are any).
            // When restoring a list with such a wonderful care with workflows it may happen that we
            // try to restore the list means its child folders and one of then is named exactly "Workflows"
            // but not belonging to the same list were it is restored to - that is to say, it is a folder from
            // another list altogether, which is already in place - so trying to create it would result in an
            // "File Already Exists" style of exception (but an SPException of some sort).
            if (internalPBFolder.IsSpecialListsFolder)
                return;
            
            // The lookup is made under the given parent only, so a folder with the same name
            // elsewhere in the site does not count as existing.
            SPFolder spTargetFolder = SPObjectFinder.GetSPFolder(spParentFolder, internalPBFolder);            
            if (spTargetFolder == null)
            {
                // A newly created folder is always populated with true, since there is no existing
                // metadata on it to preserve.
                spTargetFolder = SPObjectBuilder.CreateSPFolder(spParentFolder, internalPBFolder);
                spBuilder.PopulateSPFolder(spTargetFolder, internalPBFolder, true);
            }
            else
            {
                // Moving content must not merge into an existing folder, so for ContentRelocation
                // an existing folder stops the restore with its URL in the message; other restore
                // types fall through and reuse it.
                if (RestoreConfig.RestoreType == PartialRestoreType.ContentRelocation)
                    throw new PBException(string.Format(BackupServiceResources.Exception_FolderExists, spTargetFolder.Url));

                // An existing folder is populated according to the Overwrite setting. For example,
                // with RestoreType other than ContentRelocation and Overwrite false, the existing
                // folder is kept and is populated with false.
                spBuilder.PopulateSPFolder(spTargetFolder, internalPBFolder, RestoreConfig.Overwrite);
            }
        }

        /// <summary>
        /// Restores the items inside the List corresponding to the BackupSetPBList instance that has been requested.
        /// </summary>
        /// <param name="spBuilder">the SPObjectBuilder instance to be used to create items.</param>
        /// <param name="pbList">the BackupSetPBList instance that represents the List to be restored.</param>
        /// <param name="internalPBWeb">the internal representation of the Web Site that contains the List to be restored.</param>
        /// <param name="internalPBList">the internal representation of the List to be restored.</param>
        protected void RecurseListObjects(SPObjectBuilder spBuilder, BackupSetPBList pbList, InternalPBWeb internalPBWeb, InternalPBList internalPBList)
        {
            // Derived classes choose the target list here, which may be the original list or
            // another one depending on the restore type.
            SPList spList = this.GetTargetSPList(pbList);

            if (pbList.RootFolder != null)
            {
                // The list root folder follows the same rule as the web root folder and fails with
                // the same message when selected.
                if (pbList.RootFolder.Selected == true)
                    throw new PBException(BackupServiceResources.Exception_CannotRestoreWebRootFolder);

                // Note: we do not process the List root folder itself (only its children) as there is no need to
                // populate it with any metadata.
                RecurseFolder(spBuilder, spList.RootFolder, pbList.RootFolder, internalPBWeb, internalPBList, internalPBList.RootFolder);
            }
            
            // Items are handled after the folder walk, so folders restored by RecurseFolder are
            // already in the list when list item folders and items are found or created.
            RecurseListItems(spBuilder, spList, pbList, internalPBWeb, internalPBList);

            // Just to make sure everything has been updated on the SharePoint Web Site object model.
            try
            {
                // A failed list update is only recorded: the message goes to OperationMessages and
                // the debug log, and the restore carries on with the next object.
                spList.Update();
            }
            catch (Exception ex)
            {
                const string formatMessage = "Could not update list {0} because of {1}; this does not necessarily indicate a problem";
                string infoMessage = string.Format(formatMessage, spList.Title, ex.Message);
                OperationMessages.Add(infoMessage);
                Logger.Instance.Debug(infoMessage, ex);
            }
        }

        /// <summary>
        /// Restores the List Items and remaps lookup fields wherever needed.
        /// </summary>
        /// <param name="spBuilder">the SPObjectBuilder instance to be used to create items.</param>
        /// <param name="spList">the SPList instance representing the target List that must contain all the restored items.</param>
        /// <param name="pbList">the BackupSetPBList instance that represents the List to be restored.</param>
        /// <param name="internalPBWeb">the internal representation of the Web Site that contains the List to be restored.</param>
        /// <param name="internalPBList">the internal representation of the List to be restored.</param>
        private void RecurseListItems(SPObjectBuilder spBuilder, SPList spList, BackupSetPBList pbList, InternalPBWeb internalPBWeb, InternalPBList internalPBList)
        {
            // The two flags decide which of the passes below run. For example, ListItemFolders
            // [unselected, selected] with no selected Items runs only the folder pass.
            bool pbListHasItemFolders = false;
            // Stops at the first selected folder, since one is enough to set the flag.
            foreach (BackupSetPBListItem pbListItem in pbList.ListItemFolders)
            {
                if (pbListItem.Selected == true)
                {
                    pbListHasItemFolders = true;
                    break;
                }
            }

            bool pbListHasItems = false;
            foreach (BackupSetPBListItem pbListListItem in pbList.Items)
            {
                if (pbListListItem.Selected == true)
                    pbListHasItems = true;
            }

            // With nothing selected, the list is never queried for its folders or items.
            if (!pbListHasItemFolders && !pbListHasItems)
                return;
            
            if (pbListHasItemFolders)
            {
                // Build a dictionary with all the existing List Item Folders (URLs) to speed searches.
                SPListItemCollection spItems = spList.Folders;
                // Existing folders are indexed by URL to their UniqueId, so each lookup in
                // FindOrCreateSPListItem avoids walking the list again; Dictionary.Add throws if
                // two folders return the same URL.
                Dictionary<string, Guid> foldersIndex = new Dictionary<string, Guid>(spItems.Count);
                foreach (SPListItem spItem in spItems)
                {
                    foldersIndex.Add(spItem.Url, spItem.UniqueId);
                }

                foreach (BackupSetPBListItem pbListItem in pbList.ListItemFolders)
                {
                    if (pbListItem.Selected == true)
                    {
                        // Passes true here, where the item pass below passes false for regular
                        // items.
                        InternalPBListItem internalPBlistItem = internalPBList.GetInternalPBListItemObject(pbListItem.Id, true);

                        bool alreadyExisted;
                        // List item folders are only found or created in this pass; unlike regular
                        // items, they are not populated afterwards.
                        spBuilder.FindOrCreateSPListItem(spList, internalPBList, foldersIndex, internalPBlistItem, internalPBWeb, out alreadyExisted);
                    }
                }
            }
            
            if (pbListHasItems)
            {
                Dictionary<int, int> mapTable = new Dictionary<int, int>(internalPBList.ListItemLocators.Count);

                // Build a dictionary with all the existing List Items (URLs) to speed searches.
                SPListItemCollection spItems = spList.Items;
                // Same URL to UniqueId index as for folders, built from spList.Items and sized
                // from ItemCount.
                Dictionary<string, Guid> itemsIndex = new Dictionary<string, Guid>(spList.ItemCount);
                foreach (SPListItem spItem in spItems)
                {
                    itemsIndex.Add(spItem.Url, spItem.UniqueId);
                }

                foreach (BackupSetPBListItem pbListListItem in pbList.Items)
                {
                    // Looked up for every backed-up item, but only selected items go on to be
                    // found or created.
                    InternalPBListItem internalPBListItem = internalPBList.GetInternalPBListItemObject(pbListListItem.Id, false);

                    if (pbListListItem.Selected == true)
                    {
                        bool isNewItem;
                        SPListItem spListItem = spBuilder.FindOrCreateSPListItem(spList, internalPBList, itemsIndex, internalPBListItem, internalPBWeb, out isNewItem);
                        
                        // A null result skips the item, so it gets no population and no entry in
                        // mapTable.
                        if (spListItem == null)
                            continue;

                        // If the item is being created we can set all of its attributes and we can demand to preserve its 
                        // original metadata (but that mustn't be preserved if the item already exists).
                        if (isNewItem)
                        {
                            spBuilder.PopulateSPListItem(spListItem, internalPBWeb, internalPBList, internalPBListItem, true);
                        }
                        else
                        {
                            // An existing item is populated according to the Overwrite setting
                            // rather than forced.
                            spBuilder.PopulateSPListItem(spListItem, internalPBWeb, internalPBList, internalPBListItem, RestoreConfig.Overwrite);
                        }

                        // Dictionary.Add throws if two selected items share the same OrdinalId.
                        mapTable.Add(pbListListItem.OrdinalId, spListItem.ID);
                    }
                }

                // The remap pass walks every cached locator of the list, not just the selected
                // items, so any target item reachable through listItemTable gets its lookups
                // relinked.
                IList<InternalPBListItemLocator> cachedItemsCollection = internalPBList.ListItemLocators;

                foreach (InternalPBListItemLocator locator in cachedItemsCollection)
                {
                    // Locators with no target item found through listItemTable are skipped and
                    // keep their current lookup values.
                    SPListItem spListItem = SPObjectBuilder.FindRemappedSPListItem(spList, listItemTable, locator.Id);

                    if (spListItem == null)
                        continue;

                    InternalPBListItem internalPBListItem = internalPBList.GetInternalPBListItemObject(locator.Id, false);
                    // Lookup values are changed in memory only; the single SystemUpdate below
                    // commits them.
                    spBuilder.RemapLookupFields(spListItem, internalPBListItem, internalPBList, listItemTable);

                    // This way we commit the updates for each item just once.
                    try
                    {
                        // SystemUpdate(false) saves the item without changing its Modified and
                        // Editor fields and without creating a new version, so the metadata set by
                        // PopulateSPListItem stays intact.
                        spListItem.SystemUpdate(false);
                    }
                    catch (Exception ex)
                    {
                        // Failures go only to the debug log, not to OperationMessages, and the
                        // loop continues with the next locator.
                        Logger.Instance.Debug("Unable to remap lookup fields for item " + spListItem.Name + " because of: ", ex);
                    }
                }

                mapTable.Clear();
            }
        }

        /// <summary>
        /// Restores a File in the job's target restore Folder.
        /// </summary>
        /// <param name="spBuilder">the SPObjectBuilder instance to be used to actually create/update the file.</param>
        /// <param name="spFolder">the SPFolder instance that represents the target parent Folder where this folder must be restored.</param>
        /// <param name="internalPBFile">the InternalPBFile instance representing the File to be restored.</param>
        /// <param name="fileDataStream">the stream holding the data in the instance in the Backup database.</param>
        protected void RestoreFile(SPObjectBuilder spBuilder, SPFolder spFolder, InternalPBFile internalPBFile, DecompressionInputStream fileDataStream)
        {
            // The file is looked up by name within the given folder only.
            SPFile spTargetFile = SPObjectFinder.GetSPFile(spFolder, internalPBFile);
            if (spTargetFile == null)
            {
                // A new file is written from the stream with no Overwrite flag, since there is
                // nothing existing to preserve.
                spBuilder.CreateSPFile(spFolder, internalPBFile, fileDataStream);
            }
            else
            {
                // As with folders, ContentRelocation refuses to write over an existing file and
                // stops with the file name in the message.
                if (RestoreConfig.RestoreType == PartialRestoreType.ContentRelocation)
                    throw new PBException(string.Format(BackupServiceResources.Exception_FileExists, spTargetFile.Name));

                // For other restore types, the existing file is updated from the stream according
                // to the Overwrite setting.
                spBuilder.PopulateSPFile(spTargetFile, internalPBFile, fileDataStream, RestoreConfig.Overwrite);
            }
        }

        /// <summary>
        /// Disposes many SPObjects that have not been disposed when the backup operation has been completed and are 
        /// not no longer needed
        /// </summary>
        protected void DisposeSPObjects()
        {
            // Each field is set to null after disposal, so repeated calls do nothing and code that
            // checks for null sees the connection as released.
            if (spWeb != null)
            {
                spWeb.Dispose();
                spWeb = null;
            }

            if (spSite != null)
            {
                // The site's RootWeb is disposed before the site itself, so the web object opened
                // through that property is released as well.
                if (spSite.RootWeb != null)
                {
                    spSite.RootWeb.Dispose();
                }
                spSite.Dispose();
                spSite = null;
            }
        }

        /// <summary>
        /// Releases only the web and leaves spSite open, so a derived class can open another web on
        /// the same site collection.
        /// </summary>
        protected void DisposeSPWeb()
        {
            if (spWeb != null)
            {
                spWeb.Dispose();
                spWeb = null;
            }
        }

        /// <summary>
        /// Standard implementation: 
        /// Dispose() calls Dispose(true)
        /// Dispose(bool disposing) executes only once so it can be called multiple times without ill effect.
        /// </summary>
        public void Dispose()
        {
            // Passing true lets the managed SharePoint objects be released; the finalizer passes
            // false instead.
            Dispose(true);
            // This object will be cleaned up by the Dispose method. Therefore, you should call
            // GC.SuppressFinalize to take this object off the finalization queue and prevent
            // finalization code for this object from executing a second time.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the first call releases anything; later calls, from Dispose or the finalizer,
            // find the flag set and return.
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources here.
                    this.DisposeSPObjects();
                }
            }

            // The flag is set even when disposing is false, so once the finalizer has run, nothing
            // can release the SharePoint objects through this instance again.
            disposed = true;
        }

        ~RestoreTypeBase()
        {
            // Passing false means the finalizer never touches spSite or spWeb, because other
            // finalized objects may already have been collected.
            Dispose(false);
        }
        #endregion
    }
}
