using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.StorageProvider;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    ///<summary>
    /// This class recreates SPObjects such as SPWebs, ListItems, etc. using the InternalSPWrapers as its
    /// blueprints.
    ///</summary>
    internal sealed partial class SPObjectBuilder : IDisposable
    {
        /// <summary>
        /// For custom lists only: now that list item objects were created, create additional objects for each list item, such as record declarations.
        /// </summary>
        internal void PopulateSPListItemDependentObjects(ref SPList spList, InternalPBList internalPBList, bool overwrite, ListItemRemappingTable listItemTable, List<Guid> restoredListItemsFilter, InternalPBWeb internalPBWeb)
        {
            // Note is that we have to construct the folders first, because we need the folders to be made so
            // we can move items into them later.  Because creating a SPListItem actually
            // puts the item right into the root folder, then we make the folders, and then
            // finally item, then move the item into the appropriate folder.

            // If no other filter is specified, restore all, else filter:
            if (overwrite && restoredListItemsFilter == null)
            {
                ///////
                // VALIDATE LOOKUP FIELD OBJECT MAPPINGS.
                // 
                // For any lookup fields, validate that the SPField's ReferenceList value is still valid.
                // We need to figure out a way to map lookup columns' ReferenceList linkages if we are doing a restore
                // to a whole new server because PB cannot support this in its current architecture; doing an SPWeb
                // restore as the first thing you do will restore the lookup lists and the UUID changes become apparent.
                //
                // This recreates a Lookup column's mapping to their parent column if the restore is done in stages (like overwriting/recreating a site).
                foreach (var field in internalPBList.Fields)
                {
                    SPFieldLookup fieldLookup = null;
                    SPList otherList = null;
                    if (field.Type == SPFieldType.Lookup || field.Type == SPFieldType.Invalid)
                    {
                        if (spList.Fields.ContainsField(field.InternalName))
                        {
                            try
                            {
                                fieldLookup = spList.Fields.GetFieldByInternalName(field.InternalName) as SPFieldLookup;
                            }
                            catch { }
                        }
                        if ((fieldLookup == null) && (!string.IsNullOrEmpty(field.DisplayName)))
                        {
                            if (spList.Fields.ContainsField(field.DisplayName))
                            {
                                try
                                {
                                    fieldLookup = spList.Fields.GetField(field.DisplayName) as SPFieldLookup;
                                }
                                catch { }
                            }
                        }
                        if (fieldLookup != null)
                        {
                            // Lookups whose list reference is not a GUID are left alone
                            if (fieldLookup.LookupList != null)
                            {
                                try
                                {
                                    new Guid(fieldLookup.LookupList);
                                }
                                catch
                                {
                                    continue;
                                }
                            }

                            // Make sure the restored list ID is pointed to by this SPFieldLookup.
                            // We use the structured lookup list GUID, not the XML, for this.
                            try
                            {
                                if (field.LookupListId != Guid.Empty)
                                {
                                    otherList = SPObjectFinder.GetSPList(null, field.LookupListId, field.LookupListTitle);
                                }
                                else if (field.Type == SPFieldType.Lookup)
                                {
                                    // We added an Xml parsing mechanism to get the destinationFieldLookup to all be on the same Guid
                                    // in the case that we are restoring a mapping that can't be replicated on the server.  It doesn't actually
                                    // change the Guid of the lookup list whatsoever...
                                    System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                                    xmlDoc.LoadXml(field.SchemaXml);
                                    System.Xml.XmlAttribute destList = xmlDoc.FirstChild.Attributes["List"];
                                    if (destList == null) // if this attribute does not exist, the lookupfield doesn't have an original field that it maps to.
                                    {
                                        continue;
                                    }
                                    Guid destListGuid = Guid.Empty;
                                    try
                                    {
                                        destListGuid = new Guid(destList.Value);
                                    }
                                    catch {}
                                    if (destListGuid == Guid.Empty)
                                    {
                                        continue;
                                    }
                                    string backupSetDirectory = restoreEngine.RestoreConfig.BackupSetDirectory;
                                    if (!PartialBackupSetHelper.LightweightCatalogFileExists(restoreEngine.StorageSession, backupSetDirectory, destListGuid))
                                    {
                                        continue;
                                    }
                                    Melretro.Dorvetro.Shared.Partial.PBCompressedObject catalogFile = PartialBackupSetHelper.ReadCompressedCatalogFile(restoreEngine.StorageSession, backupSetDirectory, destListGuid);
                                    PBList list = catalogFile.UncompressObject(null) as PBList;
                                    if (list != null)
                                    {
                                        otherList = SPObjectFinder.GetSPList(list);
                                    }
                                }
                                if (otherList != null)
                                {
                                    Guid fieldLookupGuid = Guid.Empty;
                                    try
                                    {
                                        fieldLookupGuid = new Guid(fieldLookup.LookupList);
                                    }
                                    catch { } // means lookup list is not set to a GUID
                                    if (otherList.ID != fieldLookupGuid)
                                    {
                                        if (fieldLookup.LookupList == null)
                                        {
                                            fieldLookup.LookupList = otherList.ID.ToString("B").ToUpperInvariant();
                                        }
                                        else
                                        {
                                            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                                            xmlDoc.LoadXml(fieldLookup.SchemaXml);
                                            xmlDoc.FirstChild.Attributes["List"].Value = otherList.ID.ToString("B").ToUpperInvariant();
                                            fieldLookup.SchemaXml = xmlDoc.OuterXml;
                                        }
                                    }
                                }
                                fieldLookup.AllowMultipleValues = field.LookupFieldAllowMultipleValues;
                                fieldLookup.Update();
                            }
                            catch (Exception exc)
                            {
                                string s = string.Format(ErrorMessages._1320068, field.Name, spList.Title, exc.Message);
                                this.OperationMessages.Add(new OperationMessage(1320068, s, OperationMessageLevel.Error));
#pragma warning disable 618, 612
                                Melretro.Dorvetro.Shared.Logger.Instance.Debug(s, exc);
#pragma warning restore 618, 612
                            }
                        }
                    }
                }
            }
            ///////
            // LIST ITEM FOLDERS. Pre-create all list item folders first.
            foreach (InternalPBListItemLocator listItemFolderLocator in internalPBList.ListItemFolderLocators)
            {
                // apply filtering upon the list item Guid: by date and by user
                if (restoredListItemsFilter == null || restoredListItemsFilter.Contains(listItemFolderLocator.Id))
                {
                    if (listItemTable.ContainsGuid(listItemFolderLocator.Id))
                    {
                        // Look up the restored list item in our remapping table
                        ListItemRemappingEntry entry = listItemTable.FindEntry(listItemFolderLocator.Id);
                        // Don't do it if it exists and we're not overwriting...
                        if ((entry == null) || (overwrite) || (entry.NewlyCreated))
                        {
                            InternalPBListItem internalPBListItem;
                            SPListItem spListItem;
                            bool populateHistoricalVersions;
                            GetListItemForLocator(spList, internalPBList, overwrite, listItemTable, listItemFolderLocator, true, out internalPBListItem, out spListItem, out populateHistoricalVersions);
                            if (internalPBListItem != null && spListItem != null)
                            {
                                String originalFolderUrl = spListItem.Url;
                                PopulateSPListItemFieldValues(spListItem, internalPBListItem, internalPBList, listItemTable, internalPBWeb, populateHistoricalVersions);
                                if (spListItem.Url != originalFolderUrl)
                                {
                                    spListItem.Folder.MoveTo(originalFolderUrl);
                                }
                            }
                        }
                    }
                }
            }
            ///////
            // LIST ITEMS. Now we can fully construct list item objects now that we have folders
            // made; that we will be able to navigate standard build locations...
            foreach (InternalPBListItemLocator listItemLocator in internalPBList.ListItemLocators)
            {
                // apply filtering upon the list item Guid: by date and by user
                if (restoredListItemsFilter == null || restoredListItemsFilter.Contains(listItemLocator.Id))
                {
                    if (listItemTable.ContainsGuid(listItemLocator.Id))
                    {
                        // Look up the restored list item in our remapping table
                        ListItemRemappingEntry entry = listItemTable.FindEntry(listItemLocator.Id);
                        // Don't do it if it exists and we're not overwriting...
                        if ((entry == null) || (overwrite) || (entry.NewlyCreated))
                        {
                            InternalPBListItem internalPBListItem;
                            SPListItem spListItem;
                            bool populateHistoricalVersions;
                            GetListItemForLocator(spList, internalPBList, overwrite, listItemTable, listItemLocator, false, out internalPBListItem, out spListItem, out populateHistoricalVersions);
                            if (internalPBListItem != null && spListItem != null)
                            {
                                PopulateSPListItemFieldValues(spListItem, internalPBListItem, internalPBList, listItemTable, internalPBWeb, populateHistoricalVersions);
                                ProcessListItemWorkflows(internalPBListItem, ref spListItem, ref spList);
                            }
                        }
                    }
                }
            }
        }

        private static void GetListItemForLocator(SPList spList, InternalPBList internalPBList, bool overwrite, ListItemRemappingTable listItemTable, InternalPBListItemLocator pbListItemLocator, bool isFolder, out InternalPBListItem internalPBListItem, out SPListItem spListItem, out bool populateHistoricalVersions)
        {
            populateHistoricalVersions = false;
            internalPBListItem = null;
            spListItem = null;
            if (pbListItemLocator.ChangeType == DifferentialChangeType.DeletedInThisBackupLevel)
            {
                return; // Don't create
            }
            internalPBListItem = internalPBList.GetInternalPBListItemObject(pbListItemLocator.Id, isFolder);
            spListItem = SPObjectBuilder.FindRemappedSPListItem(spList, listItemTable, pbListItemLocator.Id);
            if (spListItem != null)
            {
                populateHistoricalVersions = true;
            }
            else if (overwrite)
            {
                try
                {
                    spListItem = spList.GetItemByUniqueId(pbListItemLocator.Id);
                }
                catch { }
            }
        }

        private void UpdateList(SPList spList)
        {
            // Since lists are relatively lightweight we can just update the list as a whole; no more "incremental" semantics.
            try
            {
                spList.Update();
            }
            catch (Exception e)
            {
                string s = string.Format(ErrorMessages._1320069, spList.Title, e.Message);
                this.OperationMessages.Add(new OperationMessage(1320069, s, OperationMessageLevel.Error));
#pragma warning disable 618, 612
                Logger.Instance.Debug(s, e);
#pragma warning restore 618, 612
            }
        }

        private void AddSPListItemsToList(
            SPList spList,
            InternalPBList internalPBList, 
            InternalPBList diffInternalPBList,
            InternalPBWeb pbWeb,
            bool overwrite,
            ListItemRemappingTable listItemTable)
        {
            if (spList.BaseTemplate == SPListTemplateType.WorkflowHistory)
            {
                // We do not want to deal with workflow history lists because they contain a lot of system
                // list items that the user will probably not have usable access to.
                return;
            }
            // std:: handle slide libraries right now:
            if (internalPBList.IsSlideLibrary)
            {
                string s = string.Format(ErrorMessages._1320070, internalPBList.Title);
                Logger.Instance.Debug(s);
                this.OperationMessages.Add(new OperationMessage(1320070, s, OperationMessageLevel.Error));
            }
            
            // std:: Now, for every InternalPBListItem do a minimal get on it (folders and items)
            Logger.Instance.Verbose(string.Format("Adding items to list {0} in web site {1}", internalPBList.Name, spList.ParentWeb.Name));

#region Begin UUID/ID Mapping for List Items in clean server case

            // Pre-Process ordinal ID matching stuff (some stuff ignored if in overwrite mode)
            int maximumOrdinalIdFound = internalPBList.HighestListItemOrdinalId;
            if (maximumOrdinalIdFound < 0)
            {
                // The backup was taken from a pre-14.2.X version of PB; we need to bear with slower
                // operation and scan through all the list items to find the ordinal ID we need to reserve for our restore.
                // Skip if we already know the value from an extended attribute.
            
                // Folders:
                foreach (InternalPBListItemLocator folder in internalPBList.ListItemFolderLocators)
                {
                    if (folder.OrdinalId > maximumOrdinalIdFound)
                    {
                        maximumOrdinalIdFound = folder.OrdinalId;
                    }
                }
                // Items:
                foreach (InternalPBListItemLocator item in internalPBList.ListItemLocators)
                {
                    if (item.OrdinalId > maximumOrdinalIdFound)
                    {
                        maximumOrdinalIdFound = item.OrdinalId;
                    }
                }
                // Now we know the highest ID that we found, which we will reserve for the objects we are trying to create.
            }
            if (maximumOrdinalIdFound > 0)
            {
                UnsupportedMethods.ReserveListItemOrdinalId(spList.ID, maximumOrdinalIdFound);
            }
#endregion

            // Without paging, we'll exceed the 30K limit for a single list only select RootFolder entries...
            SPListItemCollection listFolders = spList.Folders;
            Dictionary<string, Guid> filesExistHash = new Dictionary<string, Guid>(listFolders.Count);
            foreach (SPListItem item in listFolders)
            {
                filesExistHash.Add(item.Url, item.UniqueId);
            }
            Dictionary<string, InternalPBListItemLocator> deletedFoldersList = new Dictionary<string, InternalPBListItemLocator>();
            Dictionary<string, InternalPBListItemLocator> preseveredItemsList = new Dictionary<string, InternalPBListItemLocator>();
            // First pass we create the folders first independently - so that we know that the folders exist first before
            // we move items into them second...(circular dependencies)
            foreach (InternalPBListItemLocator listItemFolderLocator in internalPBList.ListItemFolderLocators)
            {
                try
                {
                    InternalPBListItemLocator diffListItemFolderLocator = null;
                    if (restoreEngine.RestoreConfig.HasRelatedDifferential && diffInternalPBList != null)
                    {
                        if (diffInternalPBList.ListItemFolderLocators.ContainsKey(listItemFolderLocator.Id))
                        {
                            diffListItemFolderLocator = diffInternalPBList.ListItemFolderLocators[listItemFolderLocator.Id];
                        }
                        else if (diffInternalPBList.ListItemLocators.ContainsKey(listItemFolderLocator.Id))
                        {
                            diffListItemFolderLocator = diffInternalPBList.ListItemLocators[listItemFolderLocator.Id];
                        }
                        if (diffListItemFolderLocator != null && diffListItemFolderLocator.ChangeType != DifferentialChangeType.DeletedInThisBackupLevel)
                        {
                            if (String.Compare(listItemFolderLocator.WebRelativeUrl, diffListItemFolderLocator.WebRelativeUrl, true) != 0)
                            {
                                // Item has been renamed in the differential backup: defer rename to later, in case its new name conflicts with another item's old name
                                preseveredItemsList.Add(diffListItemFolderLocator.WebRelativeUrl, listItemFolderLocator);
                            }
                        }
                    }
                    SPListItem spListItem = SPObjectFinder.GetSPListItem(spList, listItemFolderLocator, filesExistHash);
                    if (spListItem == null)
                    {
                        if (listItemFolderLocator.ChangeType == DifferentialChangeType.DeletedInThisBackupLevel
                            ||
                            (diffListItemFolderLocator != null && diffListItemFolderLocator.ChangeType == DifferentialChangeType.DeletedInThisBackupLevel))
                        {
                            Logger.Instance.Verbose(string.Format("List item folder {0} was deleted in the differential backup; not recreating this object now", listItemFolderLocator.WebRelativeUrl));
                            deletedFoldersList.Add(listItemFolderLocator.WebRelativeUrl, listItemFolderLocator);
                            // Jump to next item
                            continue;
                        }
                        InternalPBListItem internalPBListItem = internalPBList.GetInternalPBListItemObject(listItemFolderLocator);
                        if (restoreEngine.RestoreConfig.HasRelatedDifferential)
                        {
                            if (!string.IsNullOrEmpty(internalPBListItem.WebRelativeFolderUrl) && deletedFoldersList.ContainsKey(internalPBListItem.WebRelativeFolderUrl))
                            {
                                // Item is in a folder that was deleted in the differential backup
                                Logger.Instance.Verbose(string.Format("List item folder {0} was deleted in the differential backup; not recreating this object now", internalPBListItem.WebRelativeUrl));
                                continue;
                            }
                        }
                        spListItem = TryToCreateSPListItem(spList, internalPBList, internalPBListItem);
                        if (spListItem != null)
                        {
                            this.PopulateSPListItem(spList, spListItem, internalPBList, internalPBListItem, pbWeb, true, listItemTable);
                            // add to list item remapping table
                            if (!listItemTable.ContainsGuid(internalPBListItem.Id))
                            {
                                ListItemRemappingEntry entry =
                                    new ListItemRemappingEntry(internalPBList.Id, internalPBListItem.OrdinalId, spListItem.ID, internalPBListItem.Id, spListItem.UniqueId, true);
                                listItemTable.Add(entry);
                            }
                        }
                    }
                    else
                    {
                        if (listItemFolderLocator.ChangeType == DifferentialChangeType.DeletedInThisBackupLevel
                            ||
                            (diffListItemFolderLocator != null && diffListItemFolderLocator.ChangeType == DifferentialChangeType.DeletedInThisBackupLevel))
                        {
                            Logger.Instance.Verbose(string.Format("List item folder {0} was deleted in the differential backup; delete this list item folder now", listItemFolderLocator.WebRelativeUrl));
                            spListItem.Delete();
                            filesExistHash.Remove(listItemFolderLocator.WebRelativeUrl);
                            deletedFoldersList.Add(listItemFolderLocator.WebRelativeUrl, listItemFolderLocator);
                        }
                        else if (diffListItemFolderLocator != null && diffListItemFolderLocator.ChangeType == DifferentialChangeType.NewOrUpdated)
                        {
                            Logger.Instance.Verbose(string.Format("List item folder {0} was updated in the differential backup; not updating this object now", listItemFolderLocator.WebRelativeUrl));
                            continue;
                        }
                        else
                        {
                            InternalPBListItem internalPBListItem = internalPBList.GetInternalPBListItemObject(listItemFolderLocator);
                            if (restoreEngine.RestoreConfig.HasRelatedDifferential)
                            {
                                if (!string.IsNullOrEmpty(internalPBListItem.WebRelativeFolderUrl) && deletedFoldersList.ContainsKey(internalPBListItem.WebRelativeFolderUrl))
                                {
                                    // Item is in a folder that was deleted in the differential backup
                                    Logger.Instance.Verbose(string.Format("List item folder {0} was deleted in the differential backup; not recreating this object now", internalPBListItem.WebRelativeUrl));
                                    continue;
                                }
                            }
                            // Update it
                            this.PopulateSPListItem(spList, spListItem, internalPBList, internalPBListItem, pbWeb, overwrite, listItemTable);
                            // add to list item remapping table
                            if (!listItemTable.ContainsGuid(internalPBListItem.Id))
                            {
                                ListItemRemappingEntry entry =
                                    new ListItemRemappingEntry(internalPBList.Id, internalPBListItem.OrdinalId, spListItem.ID, internalPBListItem.Id, spListItem.UniqueId, false);
                                listItemTable.Add(entry);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    string s = string.Format("Exception restoring list item folder {0} in list {1}: {2}", listItemFolderLocator.Name, internalPBList.Title, e.Message);
                    Logger.Instance.Debug(s);
                    this.OperationMessages.Add(new OperationMessage(1320071, s, OperationMessageLevel.Error));
                }
            }
            // Second pass we create the items independently - all the folders have been created for us...
            SPQuery queryAllItems = new SPQuery();
            // Do a query that gets the folder path + guid for all items.
            queryAllItems.ViewFields = @"<FieldRef Name='UniqueID'/><FieldRef Name='ID'/>";
            queryAllItems.ViewAttributes = @"Scope=""Recursive""";
            queryAllItems.RowLimit = 1000;
            Dictionary<string, Guid> itemsExistHash = new Dictionary<string, Guid>();
            do
            {
                SPListItemCollection col = spList.GetItems(queryAllItems);
                foreach (SPListItem item in col)
                {
                    itemsExistHash.Add(item.Url, item.UniqueId);
                }
                queryAllItems.ListItemCollectionPosition = col.ListItemCollectionPosition;
            }
            while (queryAllItems.ListItemCollectionPosition != null);
            
            foreach (InternalPBListItemLocator listItemLocator in internalPBList.ListItemLocators)
            {
                try
                {
                    InternalPBListItemLocator diffListItemLocator = null;
                    if (restoreEngine.RestoreConfig.HasRelatedDifferential && diffInternalPBList != null && diffInternalPBList.ListItemLocators.ContainsKey(listItemLocator.Id))
                    {
                        diffListItemLocator = diffInternalPBList.ListItemLocators[listItemLocator.Id];
                    }
                    SPListItem spListItem = SPObjectFinder.GetSPListItem(spList, listItemLocator, itemsExistHash);
                    if (spListItem == null)
                    {
                        if (!ShouldCreateListItem(listItemLocator, diffListItemLocator, internalPBList, deletedFoldersList, restoreEngine))
                        {
                            // Jump to next item
                            continue;
                        }
                        InternalPBListItem internalPBListItem = internalPBList.GetInternalPBListItemObject(listItemLocator);
                        if (restoreEngine.RestoreConfig.HasRelatedDifferential)
                        {
                            if (!string.IsNullOrEmpty(internalPBListItem.WebRelativeFolderUrl) && deletedFoldersList.ContainsKey(internalPBListItem.WebRelativeFolderUrl))
                            {
                                // Item is in a folder that was deleted in the differential backup
                                Logger.Instance.Verbose(string.Format("List item {0} was deleted in the differential backup; not recreating this object now", internalPBListItem.WebRelativeUrl));
                                continue;
                            
                            }
                        }
                        spListItem = this.TryToCreateSPListItem(spList, internalPBList, internalPBListItem);
                        if (spListItem != null)
                        {
                            PopulateSPListItem(spList, spListItem, internalPBList, internalPBListItem, pbWeb, true, listItemTable);

                            // add to list item remapping table
                            if (!listItemTable.ContainsGuid(internalPBListItem.Id))
                            {
                                Guid listItemGuid = Guid.Empty;
                                try
                                {
                                    listItemGuid = spListItem.UniqueId;
                                }
                                catch { }
                                if (listItemGuid != Guid.Empty)
                                {
                                    ListItemRemappingEntry entry =
                                        new ListItemRemappingEntry(internalPBList.Id, internalPBListItem.OrdinalId, spListItem.ID, internalPBListItem.Id, spListItem.UniqueId, true);
                                    listItemTable.Add(entry); ; 
                                }
                            }
                        }
                    }
                    else
                    {
                        if (listItemLocator.ChangeType == DifferentialChangeType.DeletedInThisBackupLevel || (diffListItemLocator != null && diffListItemLocator.ChangeType == DifferentialChangeType.DeletedInThisBackupLevel))
                        {
                            Logger.Instance.Verbose(string.Format("List item {0} was deleted in the differential backup; delete this list item now", listItemLocator.WebRelativeUrl));
                            spListItem.Delete();
                            itemsExistHash.Remove(listItemLocator.WebRelativeUrl);
                            continue;
                        }
                        else if (diffListItemLocator != null && diffListItemLocator.ChangeType == DifferentialChangeType.NewOrUpdated)
                        {
                            Logger.Instance.Verbose(string.Format("List item {0} was updated in the differential backup; not updating this object now", listItemLocator.WebRelativeUrl));
                            continue;
                        }
                        InternalPBListItem internalPBListItem = internalPBList.GetInternalPBListItemObject(listItemLocator);
                        if (restoreEngine.RestoreConfig.HasRelatedDifferential)
                        {
                            if (!string.IsNullOrEmpty(internalPBListItem.WebRelativeFolderUrl) && deletedFoldersList.ContainsKey(internalPBListItem.WebRelativeFolderUrl))
                            {
                                // Item is in a folder that was deleted in the differential backup
                                Logger.Instance.Verbose(string.Format("List item {0} was deleted in the differential backup; not updating this object now", internalPBListItem.WebRelativeUrl));
                                continue;

                            }
                        }
                        if (spListItem.File == null || internalPBList.IsSlideLibrary)
                        {
                            // it isn't a file, we just want to "update fields" with it
                            PopulateSPListItem(spList, spListItem, internalPBList, internalPBListItem, pbWeb, overwrite, listItemTable);
                        }
                        if (internalPBList.IsSlideLibrary && spListItem.File != null)
                        {
                            // We need to update the contents of the file, and that's it...
                            InternalPBFile internalPBfile = internalPBList.GetInternalPBFileObject(internalPBListItem.WebRelativeUrl);
                            this.PopulateSPFile(spListItem.File, internalPBfile, internalPBList.FileDataStream, overwrite);
                        }
                        // add to list item remapping table
                        if (!listItemTable.ContainsGuid(internalPBListItem.Id))
                        {
                            Guid listItemGuid = Guid.Empty;
                            try
                            {
                                listItemGuid = spListItem.UniqueId;
                            }
                            catch { }
                            if (listItemGuid != Guid.Empty)
                            {
                                ListItemRemappingEntry entry =
                                    new ListItemRemappingEntry(internalPBList.Id, internalPBListItem.OrdinalId, spListItem.ID, internalPBListItem.Id, spListItem.UniqueId, false);
                                listItemTable.Add(entry);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    string s = string.Format(ErrorMessages._1320072, listItemLocator.Name, internalPBList.Title, e.Message);
                    Logger.Instance.Debug(s);
                    this.OperationMessages.Add(new OperationMessage(1320072, s, OperationMessageLevel.Error));
                }
            }

            // Release memory:
            itemsExistHash.Clear();
            
            // Move folders that were previously renamed the proper place:
            foreach (KeyValuePair<string, InternalPBListItemLocator> preservedItem in preseveredItemsList)
            {
                // When an item is moved or copied, its expected folder location in the source backup data might fall into an
                // item's pre-moved position.
                // We will only attempt this rename if there's no existing match:
                String folderUrl = preservedItem.Key;
                InternalPBListItemLocator folderLocator = preservedItem.Value;
                ListItemRemappingEntry renamedListItem = listItemTable.FindEntry(folderLocator.Id);
                if (renamedListItem != null)
                {
                    SPListItem spListItemToMove = null;
                    try
                    {
                        spListItemToMove = spList.GetItemByUniqueId(renamedListItem.NewGuid);
                    }
                    catch { }
                    
                    if ((spListItemToMove != null) && (spListItemToMove.Folder != null))
                    {
                        if (filesExistHash.ContainsKey(folderUrl))
                        {
                            string s = string.Format(ErrorMessages._1320073, folderUrl, folderLocator.WebRelativeUrl);
                            Logger.Instance.Debug(s);
                            this.OperationMessages.Add(new OperationMessage(1320073, s, OperationMessageLevel.Error));
                        }
                        else
                        {
                            spListItemToMove.Folder.MoveTo(folderUrl);
                        }
                    }
                }
            }
        }

        internal SPListItem TryToCreateSPListItem(SPList spList, InternalPBList internalPBList, InternalPBListItem internalPBListItem)
        {
            if (internalPBList.IsDocumentLibrary)
            {
                if (internalPBList.IsSlideLibrary)
                {
                    if (internalPBListItem.FileSystemObjectType == SPFileSystemObjectType.Folder)
                    {
                        return null; //folders are not recreated in a slide library
                    }
                    SPFolder tempFolder = spList.ParentWeb.GetFolder(internalPBListItem.WebRelativeFolderUrl);
                    InternalPBFile internalPBfile = internalPBList.GetInternalPBFileObject(internalPBListItem.WebRelativeUrl);
                    if (spList.RootFolder.Url.Equals(tempFolder.Url))
                    {
                        SPFile file = this.CreateSPFile(tempFolder, internalPBfile, internalPBList.FileDataStream);
                        if (file != null)
                        {
                            if (file.Item != null)
                            {
                                return file.Item;
                            }
                        }
                        return null;
                    }
                    return null; //slide library not in root folder
                }
                if (!restoreEngine.RestoreConfig.HasRelatedDifferential)
                {
                    Logger.Instance.Verbose(string.Format("Cannot do direct add of list item {0} ({1}) into list; list {2} is a document library.", internalPBListItem.Name, internalPBListItem.WebRelativeUrl, internalPBList.Title));
                }
                return null; //not slide library
            }
            // Task items that belong to a workflow are not added directly
            if (spList.BaseTemplate == SPListTemplateType.Tasks
                && internalPBListItem.FieldValues.ContainsKey(SPBuiltInFieldId.WorkflowItemId)
                && internalPBListItem.FieldValues[SPBuiltInFieldId.WorkflowItemId] != null)
            {
                return null;
            }
            return CreateSPListItem(spList, internalPBListItem);
        }

        private SPListItem CreateSPListItem(SPList spList, InternalPBListItem internalPBListItem)
        {
            SPListItem addedListItem;
            // Populate Minimal Object:
            // NOTE: We could create a folder object here and move legacy restores into a folder, but that would bloat the URL
            string combinedListItemUrl = SPObjectHelper.GenerateServerRelativeListItemFolderUrl(internalPBListItem);
            string strLeafname;
            if (!string.IsNullOrEmpty(internalPBListItem.Name))
            {
                strLeafname = internalPBListItem.Name;
            }
            else
            {
                strLeafname = internalPBListItem.DisplayName;
            }
            if (internalPBListItem.FileSystemObjectType == SPFileSystemObjectType.File)
            {
                SPQuery queryZeroItems = new SPQuery();
                queryZeroItems.RowLimit = 0;
                addedListItem = spList.GetItems(queryZeroItems).Add(combinedListItemUrl, SPFileSystemObjectType.File, strLeafname);
            }
            else
            {
                addedListItem = spList.Folders.Add(combinedListItemUrl, SPFileSystemObjectType.Folder, strLeafname);
                try
                {
                    // Slide libraries (template 2100) only get a plain update.
                    if ((int)spList.BaseTemplate == 2100)
                    {
                        addedListItem.Update();
                    }
                    else
                    {
                        ListItemUpdateOverwriteVersion(addedListItem, internalPBListItem.Id, internalPBListItem.OrdinalId);
                    }
                }
                catch (Exception e)
                {
                    string s = string.Format(ErrorMessages._1320074, addedListItem.Name, spList.Title, e.Message);
                    this.OperationMessages.Add(new OperationMessage(1320074, s, OperationMessageLevel.Error));
#pragma warning disable 618, 612
                    Logger.Instance.Debug(s, e);
#pragma warning restore 618, 612
                    return null;	// Not the most elegant but prevents crashing...
                }
            }
            return addedListItem;
        }

        // std:: only used for list items to make sure we don't add deleted list items back into the web...
        private static bool ShouldCreateListItem(InternalPBListItemLocator internalPBListItemLocator, InternalPBListItemLocator diffItemLocator, InternalPBList internalPBList, Dictionary<string, InternalPBListItemLocator> deletedListItemFolders, PartialRestoreEngine restoreEngine)
        {
            if (internalPBListItemLocator.ChangeType == DifferentialChangeType.DeletedInThisBackupLevel
                || 
                (diffItemLocator != null && diffItemLocator.ChangeType == DifferentialChangeType.DeletedInThisBackupLevel))
            {
                Logger.Instance.Verbose(string.Format("List item {0} was deleted in the differential backup; not recreating this object now", internalPBListItemLocator.WebRelativeUrl));
                return false;
            }
            if (diffItemLocator != null && diffItemLocator.ChangeType == DifferentialChangeType.NewOrUpdated)
            {
                Logger.Instance.Verbose(string.Format("List item {0} was updated in the differential backup; not recreating this object now", internalPBListItemLocator.WebRelativeUrl));
                return false;
            }
            InternalPBListItem internalPBListItem = internalPBList.GetInternalPBListItemObject(internalPBListItemLocator);
            if (restoreEngine.RestoreConfig.HasRelatedDifferential && !string.IsNullOrEmpty(internalPBListItem.WebRelativeFolderUrl) && deletedListItemFolders.ContainsKey(internalPBListItem.WebRelativeFolderUrl))
            {
                // Item is in a folder that was deleted in the differential backup
                Logger.Instance.Verbose(string.Format("List item {0} was deleted in the differential backup; not recreating this object now", internalPBListItem.WebRelativeUrl));
                return false;
            }
            // Task items that belong to a workflow instance are skipped
            if (internalPBList.BaseTemplate == SPListTemplateType.Tasks
                && internalPBListItem.FieldValues.ContainsKey(SPBuiltInFieldId.WorkflowInstanceID)
                && internalPBListItem.FieldValues[SPBuiltInFieldId.WorkflowInstanceID] != null)
            {
                return false;
            }
            return true;
        }
    }
}
