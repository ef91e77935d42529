using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Workflow;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    // Web, list, folder and file restore of SPObjectBuilder: the objects are rebuilt in the current web of
    // SPDisposableObjectWrapper. Where a differential backup set is restored on top of a full one, the
    // differential object (the later state) wins over the full one.
    internal sealed partial class SPObjectBuilder : IDisposable
    {
        #region web

        /// <summary>
        /// Populates the current web (SPDisposableObjectWrapper.Instance.SPWeb) from the backed-up web: its properties,
        /// users, groups, permissions, fields, content types, root folder files, then its lists and alerts.
        /// </summary>
        internal void PopulateSPWeb(InternalPBWeb internalPBWeb, InternalPBWeb diffInternalPBWeb, bool overwrite, ListItemRemappingTable listItemTable)
        {
            SPWeb spWeb = SPDisposableObjectWrapper.Instance.SPWeb;
            InternalPBWeb pbWeb = diffInternalPBWeb ?? internalPBWeb;
            Logger.Instance.Verbose(string.Format("Populating web site {0}", pbWeb.Name));

            if (overwrite)
            {
                PopulateSPWebProperties(spWeb, pbWeb);
                PopulateSPWebSecurity(spWeb, pbWeb);

                foreach (InternalPBField field in pbWeb.Fields)
                {
                    if (spWeb.Fields.ContainsField(field.InternalName)) continue;
                    try
                    {
                        spWeb.Fields.AddFieldAsXml(field.SchemaXml, false, SPAddFieldOptions.AddFieldInternalNameHint);
                    }
                    catch (Exception ex)
                    {
                        AddWarning(string.Format("Could not create field {0} in web site {1} because of: {2}", field.DisplayName, pbWeb.Name, ex.Message), ex);
                    }
                }

                foreach (InternalPBContentType pbContentType in pbWeb.ContentTypes)
                {
                    SPContentType spContentType = SPObjectFinder.GetSPContentTypeByName(spWeb.ContentTypes, pbContentType.Name, false, null)
                        ?? CreateSPContentType(spWeb.ContentTypes, pbContentType, spWeb.ParentWeb);
                    if (spContentType == null) continue;
                    try
                    {
                        PopulateSPContentType(spContentType, pbContentType);
                    }
                    catch (Exception ex)
                    {
                        AddWarning(string.Format("Could not populate content type {0} for web site {1} because of: {2}", pbContentType.Name, pbWeb.Name, ex.Message), ex);
                    }
                }
                spWeb.Update();
            }

            // files and folders of the web itself (folders of lists come with their lists)
            if (internalPBWeb.RootFolder != null)
            {
                PopulateSPFolderNonListItems(spWeb.RootFolder, internalPBWeb.RootFolder,
                    diffInternalPBWeb != null ? diffInternalPBWeb.RootFolder : null, null, overwrite);
            }

            RestoreWebLists(internalPBWeb, diffInternalPBWeb, overwrite, listItemTable);

            if (overwrite && pbWeb.Alerts != null)
            {
                foreach (InternalPBAlert internalPBAlert in pbWeb.Alerts)
                {
                    try
                    {
                        PopulateSPAlert(spWeb.Alerts.Add(), internalPBAlert, internalPBWeb, listItemTable);
                    }
                    catch (Exception ex)
                    {
                        AddWarning(string.Format("Could not restore alert {0} on web site {1} because of: {2}", internalPBAlert.Name, pbWeb.Name, ex.Message), ex);
                    }
                }
            }
            spWeb.Update();
        }

        private static void PopulateSPWebProperties(SPWeb spWeb, InternalPBWeb pbWeb)
        {
            spWeb.Title = pbWeb.Title;
            spWeb.Description = pbWeb.Description;
            spWeb.QuickLaunchEnabled = pbWeb.QuickLaunchEnabled;
            spWeb.TreeViewEnabled = pbWeb.TreeViewEnabled;
            spWeb.SyndicationEnabled = pbWeb.SyndicationEnabled;
            spWeb.NoCrawl = pbWeb.NoCrawl;
            spWeb.PresenceEnabled = pbWeb.PresenceEnabled;
            spWeb.SiteLogoUrl = pbWeb.SiteLogoUrl;
            spWeb.SiteLogoDescription = pbWeb.SiteLogoDescription;
            spWeb.AlternateCssUrl = pbWeb.AlternateCssUrl;
            if (!string.IsNullOrEmpty(pbWeb.MasterUrl)) spWeb.MasterUrl = pbWeb.MasterUrl;
            if (!string.IsNullOrEmpty(pbWeb.CustomMasterUrl)) spWeb.CustomMasterUrl = pbWeb.CustomMasterUrl;
            if (pbWeb.AllProperties != null)
            {
                foreach (DictionaryEntry entry in pbWeb.AllProperties)
                    spWeb.AllProperties[entry.Key] = entry.Value;
            }
        }

        private void PopulateSPWebSecurity(SPWeb spWeb, InternalPBWeb pbWeb)
        {
            foreach (InternalPBUser pbUser in pbWeb.Users)
            {
                if (string.IsNullOrEmpty(pbUser.LoginName) || pbUser.LoginName.Equals(@"SHAREPOINT\system", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    SPUser spUser = spWeb.EnsureUser(pbUser.LoginName);
                    spUser.Email = pbUser.Email;
                    spUser.Name = pbUser.Name;
                    if (spWeb.IsRootWeb) spUser.IsSiteAdmin = pbUser.IsSiteAdmin;
                    spUser.Update();
                }
                catch (Exception ex)
                {
                    invalidUsers.Add(pbUser.LoginName);
                    AddWarning(string.Format("Could not add user {0} ({1}) to web site {2} because of: {3}", pbUser.Name, pbUser.LoginName, pbWeb.Name, ex.Message), ex);
                }
            }

            bool newGroupAdded;
            foreach (InternalPBGroup pbGroup in pbWeb.Groups)
            {
                AddOrUpdateSPGroup(pbGroup, out newGroupAdded);
            }

            if (pbWeb.HasUniqueRoleDefinitions)
            {
                if (!spWeb.IsRootWeb && !spWeb.HasUniqueRoleDefinitions) spWeb.RoleDefinitions.BreakInheritance(true, false);
                foreach (InternalPBRoleDefinition pbRoleDefinition in pbWeb.RoleDefinitions)
                {
                    if (SPObjectFinder.GetSPRoleDefinition(pbRoleDefinition) != null) continue;
                    SPRoleDefinition spRoleDefinition = new SPRoleDefinition();
                    spRoleDefinition.Name = pbRoleDefinition.Name;
                    spRoleDefinition.Description = pbRoleDefinition.Description;
                    spRoleDefinition.BasePermissions = pbRoleDefinition.BasePermissions;
                    spWeb.RoleDefinitions.Add(spRoleDefinition);
                }
            }

            if (pbWeb.HasUniqueRoleAssignments && ShouldUpdatePerformRoleAssignments())
            {
                if (!spWeb.IsRootWeb && !spWeb.HasUniqueRoleAssignments) spWeb.BreakRoleInheritance(true);
                RemoveDeletedRoleAssignments(spWeb.RoleAssignments, pbWeb.RoleAssignments);
                foreach (InternalPBRoleAssignment pbRoleAssignment in pbWeb.RoleAssignments)
                    PopulateRoleAssignments(spWeb, pbRoleAssignment);
            }
        }

        /// <summary>
        /// Creates the backed-up lists of the web that are missing, populates them, and only then populates their items,
        /// so that lookups between the lists of the web find their target lists.
        /// </summary>
        private void RestoreWebLists(InternalPBWeb internalPBWeb, InternalPBWeb diffInternalPBWeb, bool overwrite, ListItemRemappingTable listItemTable)
        {
            string backupSetDirectory = restoreEngine.RestoreConfig.BackupSetDirectory;
            string diffDirectory = restoreEngine.RestoreConfig.RelatedDifferentialBackupSetDirectory;
            var restoredLists = new List<KeyValuePair<SPList, InternalPBList[]>>();
            try
            {
                foreach (Guid pbListId in internalPBWeb.Lists)
                {
                    // a list missing from the differential web was deleted after the full backup
                    if (diffInternalPBWeb != null && !diffInternalPBWeb.Lists.Contains(pbListId)) continue;
                    if (!PartialBackupSetHelper.CatalogFileExists(restoreEngine.StorageSession, backupSetDirectory, pbListId)) continue;

                    var pbList = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(restoreEngine, this, backupSetDirectory, pbListId);
                    InternalPBList diffPBList = null;
                    if (restoreEngine.RestoreConfig.HasRelatedDifferential && PartialBackupSetHelper.CatalogFileExists(restoreEngine.StorageSession, diffDirectory, pbListId))
                    {
                        diffPBList = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(restoreEngine, this, diffDirectory, pbListId);
                    }
                    string title = diffPBList != null ? diffPBList.Title : pbList.Title;
                    bool listOverwrite = overwrite;
                    SPList spList = SPObjectFinder.GetSPList(SPObjectHelper.GenerateServerRelativeListUrl(pbList), pbList.Id, title);
                    if (spList == null)
                    {
                        spList = CreateSPList(pbList, title);
                        listOverwrite = true;
                    }
                    else if (spList.Hidden && spList.BaseTemplate != SPListTemplateType.MasterPageCatalog)
                    {
                        Logger.Instance.Debug("Cannot restore hidden list " + spList.Title + "; skipping this list");
                        spList = null;
                    }
                    if (spList == null)
                    {
                        pbList.Dispose();
                        if (diffPBList != null) diffPBList.Dispose();
                        continue;
                    }
                    PopulateSPList(spList, pbList, diffPBList, listOverwrite);
                    restoredLists.Add(new KeyValuePair<SPList, InternalPBList[]>(spList, new[] { pbList, diffPBList, listOverwrite ? pbList : null }));
                }

                foreach (KeyValuePair<SPList, InternalPBList[]> restored in restoredLists)
                {
                    SPList spList = restored.Key;
                    InternalPBList pbList = restored.Value[0], diffPBList = restored.Value[1];
                    bool listOverwrite = restored.Value[2] != null;
                    PopulateSPListDependentObjects(ref spList, pbList, diffPBList, internalPBWeb, listOverwrite, listItemTable);
                    PopulateSPListItemDependentObjects(ref spList, pbList, listOverwrite, listItemTable, null, internalPBWeb);
                    AddWebPartsToFolderFiles(spList.RootFolder, pbList.RootFolder, pbList, internalPBWeb, listOverwrite);
                }
            }
            finally
            {
                foreach (KeyValuePair<SPList, InternalPBList[]> restored in restoredLists)
                {
                    restored.Value[0].Dispose();
                    if (restored.Value[1] != null) restored.Value[1].Dispose();
                }
            }
        }

        /// <summary>
        /// Rebuilds the navigation of the current web from the backup. A new web first loses the navigation nodes
        /// its site template made, which the backed-up nodes replace.
        /// </summary>
        internal void RecreateNavigationNodes(InternalPBWeb internalPBWeb, bool isNewWeb)
        {
            InternalPBNavigation pbNavigation = internalPBWeb.Navigation;
            SPWeb spWeb = SPDisposableObjectWrapper.Instance.SPWeb;
            if (pbNavigation == null || spWeb == null) return;

            SPNavigation spNavigation = spWeb.Navigation;
            if (isNewWeb)
            {
                DeleteAllNodes(spNavigation.QuickLaunch);
                DeleteAllNodes(spNavigation.TopNavigationBar);
            }
            spNavigation.UseShared = pbNavigation.UseShared;
            if (pbNavigation.Home != null) PopulateSPNavigationNode(spNavigation.Home, pbNavigation.Home, internalPBWeb);
            if (pbNavigation.QuickLaunch != null) PopulateSPNavigationNodeCollection(spNavigation.QuickLaunch, pbNavigation.QuickLaunch, internalPBWeb);
            if (!pbNavigation.UseShared && pbNavigation.TopNavigationBar != null)
                PopulateSPNavigationNodeCollection(spNavigation.TopNavigationBar, pbNavigation.TopNavigationBar, internalPBWeb);
        }

        private static void DeleteAllNodes(SPNavigationNodeCollection nodes)
        {
            if (nodes == null) return;
            while (nodes.Count > 0) nodes.Delete(nodes[0]);
        }

        #endregion web

        #region list

        /// <summary>
        /// Creates the backed-up list in the current web, or returns null when the web has no template for it.
        /// </summary>
        internal SPList CreateSPList(InternalPBList internalPBList, string title)
        {
            SPWeb spWeb = SPDisposableObjectWrapper.Instance.SPWeb;
            Logger.Instance.Verbose(string.Format("Creating list {0} in web site {1}", title, spWeb.Name));

            SPListTemplate spListTemplate = null;
            foreach (SPListTemplate template in spWeb.ListTemplates)
            {
                if (template.Type == internalPBList.BaseTemplate)
                {
                    spListTemplate = template;
                    break;
                }
            }
            if (spListTemplate == null)
            {
                AddWarning(string.Format("Cannot restore list {0}: the web site {1} has no list template of type {2}", title, spWeb.Name, internalPBList.BaseTemplate), null);
                return null;
            }

            string listUrl = string.IsNullOrEmpty(internalPBList.RootFolderWebRelativeUrl) ? title : internalPBList.RootFolderWebRelativeUrl;
            Guid spListId = spWeb.Lists.Add(title, internalPBList.Description, listUrl, internalPBList.TemplateFeatureId.ToString(),
                (int)internalPBList.BaseTemplate, "100");
            return spWeb.Lists[spListId];
        }

        /// <summary>
        /// Sets the properties and field definitions of a list from its backup.
        /// </summary>
        internal void PopulateSPList(SPList spList, InternalPBList internalPBList, InternalPBList diffInternalPBList, bool overwrite)
        {
            if (!overwrite) return;
            InternalPBList pbList = diffInternalPBList ?? internalPBList;
            Logger.Instance.Verbose(string.Format("Populating list {0} in web site {1}", pbList.Title, spList.ParentWeb.Name));

            spList.Title = pbList.Title;
            spList.Description = pbList.Description;
            spList.OnQuickLaunch = pbList.OnQuickLaunch;
            spList.EnableAttachments = pbList.EnableAttachments;
            spList.EnableFolderCreation = pbList.EnableFolderCreation;
            spList.ContentTypesEnabled = pbList.ContentTypesEnabled;
            spList.NoCrawl = pbList.NoCrawl;
            if (pbList.BaseType != SPBaseType.Survey)
            {
                spList.EnableVersioning = pbList.EnableVersioning;
                if (pbList.EnableVersioning) spList.MajorVersionLimit = pbList.MajorVersionLimit;
            }
            spList.EnableMinorVersions = pbList.EnableMinorVersions;
            spList.EnableModeration = pbList.EnableModeration;
            spList.ForceCheckout = pbList.ForceCheckout;
            if (pbList.BaseType == SPBaseType.Survey) spList.AllowMultiResponses = pbList.AllowMultiResponses;

            foreach (InternalPBField field in pbList.Fields)
            {
                if (spList.Fields.ContainsField(field.InternalName)) continue;
                try
                {
                    if (spList.ParentWeb.Fields.ContainsField(field.InternalName))
                        spList.Fields.Add(spList.ParentWeb.Fields.GetFieldByInternalName(field.InternalName));
                    else
                        spList.Fields.AddFieldAsXml(field.SchemaXml, false, SPAddFieldOptions.AddFieldInternalNameHint);
                }
                catch (Exception ex)
                {
                    AddWarning(string.Format("Could not add field {0} to list {1} because of: {2}", field.DisplayName, spList.Title, ex.Message), ex);
                }
            }
            UpdateList(spList);
        }

        /// <summary>
        /// Restores what the list holds: content types, views, permissions, event receivers, workflow associations,
        /// the folders and files of its root folder, and its list items.
        /// </summary>
        internal void PopulateSPListDependentObjects(ref SPList spList, InternalPBList internalPBList, InternalPBList diffInternalPBList,
            InternalPBWeb internalPBWeb, bool overwrite, ListItemRemappingTable listItemTable)
        {
            InternalPBList pbList = diffInternalPBList ?? internalPBList;
            if (overwrite)
            {
                foreach (InternalPBContentType pbContentType in pbList.ContentTypes)
                {
                    SPContentType spContentType = SPObjectFinder.GetSPContentTypeByName(spList.ContentTypes, pbContentType.Name, false, null)
                        ?? CreateSPContentType(spList.ContentTypes, pbContentType, spList.ParentWeb);
                    if (spContentType == null) continue;
                    try
                    {
                        PopulateSPContentType(spContentType, pbContentType);
                    }
                    catch (Exception ex)
                    {
                        AddWarning(string.Format("Could not populate content type {0} for list {1} because of: {2}", pbContentType.Name, pbList.Title, ex.Message), ex);
                    }
                }

                foreach (InternalPBView pbView in pbList.Views)
                {
                    if (string.IsNullOrEmpty(pbView.Title)) continue;
                    SPView spView = null;
                    foreach (SPView existingView in spList.Views)
                    {
                        if (existingView.Title == pbView.Title)
                        {
                            spView = existingView;
                            break;
                        }
                    }
                    try
                    {
                        if (spView == null) spView = spList.Views.Add(pbView.Title, new System.Collections.Specialized.StringCollection(), null, 30, true, false);
                        PopulateSPView(spView, pbView);
                    }
                    catch (Exception ex)
                    {
                        AddWarning(string.Format("Could not restore view {0} of list {1} because of: {2}", pbView.Title, pbList.Title, ex.Message), ex);
                    }
                }

                if (pbList.HasUniqueRoleAssignments && ShouldUpdatePerformRoleAssignments())
                {
                    if (!spList.HasUniqueRoleAssignments) spList.BreakRoleInheritance(true);
                    RemoveDeletedRoleAssignments(spList.RoleAssignments, pbList.RoleAssignments);
                    foreach (InternalPBRoleAssignment pbRoleAssignment in pbList.RoleAssignments)
                        PopulateRoleAssignments(spList, pbRoleAssignment);
                }

                foreach (InternalPBEventReceiverDefinition pbEventReceiver in pbList.EventReceivers)
                {
                    bool exists = false;
                    foreach (SPEventReceiverDefinition spEventReceiver in spList.EventReceivers)
                    {
                        if (spEventReceiver.Id == pbEventReceiver.Id || spEventReceiver.Name == pbEventReceiver.Name)
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists) PopulateSPEventReceiverDefinition(spList.EventReceivers.Add(), pbEventReceiver);
                }

                foreach (InternalPBWorkflowAssociation pbWorkflowAssociation in pbList.WorkflowAssociations)
                    CreateAndPopulateListWorkflowAssociation(ref spList, pbList, pbWorkflowAssociation);
                if (pbList.WorkflowAssociations.Count > 0) BuildWorkflowAssociationRemapTable(pbList, spList);
                UpdateList(spList);
            }

            if (internalPBList.RootFolder != null)
            {
                if (internalPBList.IsDocumentLibrary)
                {
                    PopulateSPFolderDocLibListItems(spList.RootFolder, internalPBList.RootFolder, internalPBList, diffInternalPBList,
                        internalPBWeb, overwrite, listItemTable, false);
                }
                else
                {
                    PopulateSPFolderNonListItems(spList.RootFolder, internalPBList.RootFolder,
                        diffInternalPBList != null ? diffInternalPBList.RootFolder : null, internalPBList, overwrite);
                }
            }

            AddSPListItemsToList(spList, internalPBList, diffInternalPBList, internalPBWeb, overwrite, listItemTable);
            UpdateList(spList);
        }

        /// <summary>
        /// Starts, for a restored list item, the workflows it ran in the backup on the restored workflow associations,
        /// and brings their tasks and history back.
        /// </summary>
        private void ProcessListItemWorkflows(InternalPBListItem internalPBListItem, ref SPListItem spListItem, ref SPList spList)
        {
            if (internalPBListItem.Workflows == null) return;
            foreach (InternalPBWorkflow pbWorkflow in internalPBListItem.Workflows)
            {
                try
                {
                    Dictionary<Guid, Guid> remaps;
                    Guid associationId;
                    if (!workflowAssociationRemaps.TryGetValue(pbWorkflow.BaseTemplateId, out remaps)
                        || !remaps.TryGetValue(pbWorkflow.AssociationId, out associationId))
                    {
                        Logger.Instance.Debug(string.Format("Workflow {0} of list item {1} has no restored workflow association; not restarting it", pbWorkflow.Id, internalPBListItem.Name));
                        continue;
                    }
                    SPWorkflowAssociation spWorkflowAssociation = spList.WorkflowAssociations[associationId];
                    if (spWorkflowAssociation == null) continue;

                    SPWorkflow spWorkflow = spList.ParentWeb.Site.WorkflowManager.StartWorkflow(spListItem, spWorkflowAssociation, spWorkflowAssociation.AssociationData);
                    foreach (InternalPBWorkflowTask pbTask in pbWorkflow.Tasks)
                    {
                        foreach (SPWorkflowTask spTask in spWorkflow.Tasks)
                        {
                            if (spTask.DisplayName == pbTask.Name) ProcessWorkflowTask(pbTask, spTask);
                        }
                    }
                    ProcessWorkflowHistoryItems(pbWorkflow, spWorkflow.InstanceId, spList, spListItem);
                }
                catch (Exception ex)
                {
                    AddWarning(string.Format("Could not restore workflow {0} of list item {1} in list {2} because of: {3}", pbWorkflow.Name, internalPBListItem.Name, spList.Title, ex.Message), ex);
                }
            }
        }

        #endregion list

        #region folder

        internal static SPFolder CreateSPFolder(SPFolder spParentFolder, InternalPBFolder internalPBFolder)
        {
            Logger.Instance.Verbose(string.Format("Creating folder {0} ({1})", internalPBFolder.Name, internalPBFolder.WebRelativeUrl));
            return spParentFolder.SubFolders.Add(SPObjectHelper.GenerateFolderUrl(spParentFolder, internalPBFolder));
        }

        /// <summary>
        /// Restores a folder of a document library: the folder's own list item, its files with their list items, and,
        /// recursively, its subfolders. With populateFieldValues the items also get their field values (lookups
        /// included) at once, for restores that do not run the list-wide item pass afterwards.
        /// </summary>
        internal void PopulateSPFolderDocLibListItems(SPFolder spFolder, InternalPBFolder internalPBFolder, InternalPBList internalPBList,
            InternalPBList diffInternalPBList, InternalPBWeb internalPBWeb, bool overwrite, ListItemRemappingTable listItemTable, bool populateFieldValues)
        {
            PopulateSPFolderProperties(spFolder, internalPBFolder, overwrite);

            Guid folderItemId = internalPBFolder.ListItemUniqueId;
            if (folderItemId != Guid.Empty && spFolder.Item != null && internalPBList.ListItemFolderLocators.ContainsKey(folderItemId))
            {
                InternalPBListItem pbFolderItem = internalPBList.GetInternalPBListItemObject(folderItemId, true);
                SPList spList = spFolder.Item.ParentList;
                SPListItem spFolderItem = spFolder.Item;
                PopulateSPListItem(spList, spFolderItem, internalPBList, pbFolderItem, internalPBWeb, overwrite, listItemTable);
                AddRemappingEntry(listItemTable, internalPBList, pbFolderItem, spFolderItem, overwrite);
                if (populateFieldValues) PopulateSPListItemFieldValues(spFolderItem, pbFolderItem, internalPBList, listItemTable, internalPBWeb, true);
            }

            foreach (InternalPBFileLocator fileLocator in internalPBFolder.FileLocators)
            {
                if (IsDeletedInDifferential(diffInternalPBList, fileLocator.Id)) continue;
                InternalPBFile internalPBFile = internalPBFolder.GetInternalPBFileObject(fileLocator);
                if (IsDeletedInDifferential(diffInternalPBList, internalPBFile.ListItemUniqueId)) continue;

                bool createdSPFile = overwrite;
                SPFile spFile = SPObjectFinder.GetSPFile(spFolder, fileLocator);
                if (spFile == null || !spFile.Exists)
                {
                    createdSPFile = true;
                    spFile = CreateSPFile(spFolder, internalPBFile, internalPBFolder.FileDataStream);
                }
                else
                {
                    PopulateSPFile(spFile, internalPBFile, internalPBFolder.FileDataStream, overwrite);
                }
                if (spFile != null)
                    PopulateAssociatedListItem(spFile, internalPBFile, internalPBList, internalPBWeb, createdSPFile, listItemTable, populateFieldValues);
            }

            foreach (InternalPBFolder internalPBSubFolder in internalPBFolder.SubFolders)
            {
                if (internalPBSubFolder.IsSpecialListsFolder || IsDeletedInDifferential(diffInternalPBList, internalPBSubFolder.ListItemUniqueId)) continue;
                bool createdSPFolder = overwrite;
                SPFolder spSubFolder = SPObjectFinder.GetSPFolder(spFolder, internalPBSubFolder);
                if (spSubFolder == null)
                {
                    createdSPFolder = true;
                    spSubFolder = CreateSPFolder(spFolder, internalPBSubFolder);
                }
                PopulateSPFolderDocLibListItems(spSubFolder, internalPBSubFolder, internalPBList, diffInternalPBList, internalPBWeb,
                    createdSPFolder, listItemTable, populateFieldValues);
            }
        }

        /// <summary>
        /// Restores the files and subfolders of a folder that are not list items (folders of a web or of a non-library
        /// list). A file or folder that the differential backup also holds is restored in its differential state.
        /// </summary>
        internal void PopulateSPFolderNonListItems(SPFolder spFolder, InternalPBFolder internalPBFolder, InternalPBFolder diffInternalPBFolder,
            InternalPBList internalPBList, bool overwrite)
        {
            PopulateSPFolderProperties(spFolder, internalPBFolder, overwrite);

            foreach (InternalPBFileLocator fileLocator in internalPBFolder.FileLocators)
            {
                InternalPBFolder sourceFolder = (diffInternalPBFolder != null && diffInternalPBFolder.FileLocators.ContainsKey(fileLocator.Id))
                    ? diffInternalPBFolder : internalPBFolder;
                InternalPBFile internalPBFile = sourceFolder.GetInternalPBFileObject(fileLocator.Id);
                if (internalPBFile.ListItemUniqueId != Guid.Empty) continue; // a list item: restored with the items of its list
                SPFile spFile = SPObjectFinder.GetSPFile(spFolder, fileLocator);
                if (spFile == null || !spFile.Exists)
                    CreateSPFile(spFolder, internalPBFile, sourceFolder.FileDataStream);
                else
                    PopulateSPFile(spFile, internalPBFile, sourceFolder.FileDataStream, overwrite);
            }

            foreach (InternalPBFolder internalPBSubFolder in internalPBFolder.SubFolders)
            {
                // the folders of lists are restored with their lists, list item folders with the items of their list
                if (internalPBSubFolder.IsSpecialListsFolder || internalPBSubFolder.ListItemUniqueId != Guid.Empty
                    || (internalPBList == null && internalPBSubFolder.ParentListId != Guid.Empty)) continue;
                bool createdSPFolder = overwrite;
                SPFolder spSubFolder = SPObjectFinder.GetSPFolder(spFolder, internalPBSubFolder);
                if (spSubFolder == null)
                {
                    createdSPFolder = true;
                    spSubFolder = CreateSPFolder(spFolder, internalPBSubFolder);
                }
                InternalPBFolder diffSubFolder = (diffInternalPBFolder != null && diffInternalPBFolder.SubFolders.ContainsKey(internalPBSubFolder.Id))
                    ? diffInternalPBFolder.SubFolders[internalPBSubFolder.Id] : null;
                PopulateSPFolderNonListItems(spSubFolder, internalPBSubFolder, diffSubFolder, internalPBList, createdSPFolder);
            }
        }

        private void PopulateSPFolderProperties(SPFolder spFolder, InternalPBFolder internalPBFolder, bool overwrite)
        {
            if (!overwrite) return;
            if (!string.IsNullOrEmpty(internalPBFolder.WelcomePage)) spFolder.WelcomePage = internalPBFolder.WelcomePage;
            if (spFolder.ParentListId != Guid.Empty && internalPBFolder.UniqueContentTypeOrder != null && internalPBFolder.UniqueContentTypeOrder.Count > 0)
            {
                SPList spList = spFolder.ParentWeb.Lists[spFolder.ParentListId];
                var contentTypes = new List<SPContentType>();
                foreach (string contentTypeName in internalPBFolder.UniqueContentTypeOrder)
                {
                    SPContentType spContentType = SPObjectFinder.GetSPContentTypeByName(spList.ContentTypes, contentTypeName, true, spList.ParentWeb);
                    if (spContentType != null) contentTypes.Add(spContentType);
                }
                if (contentTypes.Count > 0) spFolder.UniqueContentTypeOrder = contentTypes;
            }
            spFolder.Update();
        }

        private static bool IsDeletedInDifferential(InternalPBList diffInternalPBList, Guid listItemId)
        {
            if (diffInternalPBList == null || listItemId == Guid.Empty) return false;
            InternalPBListItemLocator locator = null;
            if (diffInternalPBList.ListItemLocators.ContainsKey(listItemId)) locator = diffInternalPBList.ListItemLocators[listItemId];
            else if (diffInternalPBList.ListItemFolderLocators.ContainsKey(listItemId)) locator = diffInternalPBList.ListItemFolderLocators[listItemId];
            return locator != null && locator.ChangeType == DifferentialChangeType.DeletedInThisBackupLevel;
        }

        #endregion folder

        #region file

        /// <summary>
        /// Creates the file in the folder from its backup: each backed-up version in turn, then the current version.
        /// </summary>
        internal SPFile CreateSPFile(SPFolder spFolder, InternalPBFile internalPBFile, DecompressionInputStream fileDataStream)
        {
            string fileUrl = SPObjectHelper.GenerateFileUrl(spFolder, internalPBFile);
            Logger.Instance.Verbose(string.Format("Creating file {0} ({1}) in folder {2}", internalPBFile.Name, fileUrl, spFolder.Name));
            DisableForceCheckout(spFolder);

            SPFile spFile = null;
            if (internalPBFile.Versions != null)
            {
                foreach (InternalPBFileVersion version in internalPBFile.Versions)
                {
                    try
                    {
                        using (Stream versionStream = version.GetFileBinaryStream(fileDataStream))
                        {
                            spFile = spFolder.Files.Add(fileUrl, ReadAll(versionStream), version.Properties, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        AddWarning(string.Format("Cannot create file {0} ({1}) (version {2}) because of: {3}", internalPBFile.Name, internalPBFile.WebRelativeUrl, version.VersionLabel, ex.Message), ex);
                    }
                }
            }

            try
            {
                using (Stream fileStream = internalPBFile.GetFileBinaryStream(fileDataStream))
                {
                    spFile = spFolder.Files.Add(fileUrl, ReadAll(fileStream), internalPBFile.Properties, true);
                }
            }
            catch (Exception ex)
            {
                AddWarning(string.Format("Cannot create file {0} ({1}) because of: {2}", internalPBFile.Name, internalPBFile.WebRelativeUrl, ex.Message), ex);
            }
            return spFile;
        }

        /// <summary>
        /// Overwrites the content of an existing file with the backed-up one (only when overwriting).
        /// </summary>
        internal void PopulateSPFile(SPFile spFile, InternalPBFile internalPBFile, DecompressionInputStream fileDataStream, bool overwrite)
        {
            if (!overwrite || !spFile.Exists) return;
            DisableForceCheckout(spFile.ParentFolder);
            try
            {
                Logger.Instance.Verbose(string.Format("Saving file data of file {0} ({1})", spFile.Name, spFile.Url));
                using (Stream fileStream = internalPBFile.GetFileBinaryStream(fileDataStream))
                {
                    spFile.SaveBinary(ReadAll(fileStream));
                }
                spFile.Update();
            }
            catch (Exception ex)
            {
                AddWarning(string.Format("Could not populate data for file {0} ({1}) because of: {2}", spFile.Name, spFile.Url, ex.Message), ex);
            }
        }

        /// <summary>
        /// Populates the list item of a restored library file from the backed-up list item, and records the pair
        /// in the remapping table. With populateFieldValues the field values (lookups included) are set at once.
        /// </summary>
        internal void PopulateAssociatedListItem(SPFile spFile, InternalPBFile internalPBFile, InternalPBList internalPBList,
            InternalPBWeb internalPBWeb, bool overwrite, ListItemRemappingTable listItemTable, bool populateFieldValues)
        {
            if (internalPBList == null || spFile == null || spFile.Item == null) return;
            Guid listItemId = internalPBFile.ListItemUniqueId;
            if (listItemId == Guid.Empty || !internalPBList.ListItemLocators.ContainsKey(listItemId)) return;

            InternalPBListItem pbListItem = internalPBList.GetInternalPBListItemObject(listItemId, false);
            SPListItem spListItem = spFile.Item;
            SPList spList = spListItem.ParentList;
            PopulateSPListItem(spList, spListItem, internalPBList, pbListItem, internalPBWeb, overwrite, listItemTable);
            AddRemappingEntry(listItemTable, internalPBList, pbListItem, spListItem, overwrite);
            if (populateFieldValues) PopulateSPListItemFieldValues(spListItem, pbListItem, internalPBList, listItemTable, internalPBWeb, true);
        }

        private static void AddRemappingEntry(ListItemRemappingTable listItemTable, InternalPBList internalPBList, InternalPBListItem pbListItem, SPListItem spListItem, bool newlyCreated)
        {
            if (!listItemTable.ContainsGuid(pbListItem.Id))
                listItemTable.Add(new ListItemRemappingEntry(internalPBList.Id, pbListItem.OrdinalId, spListItem.ID, pbListItem.Id, spListItem.UniqueId, newlyCreated));
        }

        private void DisableForceCheckout(SPFolder spFolder)
        {
            if (spFolder == null || spFolder.ParentListId == Guid.Empty) return;
            SPList spList = spFolder.ParentWeb.Lists[spFolder.ParentListId];
            if (spList.ForceCheckout && SPObjectHelper.DisableForceCheckoutOnList(ref spList) && !spListsToReEnableForceCheckout.Contains(spList.ID))
                spListsToReEnableForceCheckout.Add(spList.ID);
        }

        private static byte[] ReadAll(Stream stream)
        {
            if (stream == null) return new byte[0];
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        #endregion file

        #region web parts

        /// <summary>
        /// Adds the backed-up web parts to the web part pages among the files of the folder and its subfolders.
        /// </summary>
        internal void AddWebPartsToFolderFiles(SPFolder spFolder, InternalPBFolder internalPBFolder, InternalPBList internalPBList, InternalPBWeb internalPBWeb, bool overwrite)
        {
            if (spFolder == null || internalPBFolder == null) return;
            foreach (InternalPBFileLocator fileLocator in internalPBFolder.FileLocators)
                AddWebPartsToFile(spFolder, internalPBFolder, internalPBList, fileLocator, internalPBWeb, overwrite);
            foreach (InternalPBFolder internalPBSubFolder in internalPBFolder.SubFolders)
            {
                SPFolder spSubFolder = SPObjectFinder.GetSPFolder(spFolder, internalPBSubFolder);
                if (spSubFolder != null) AddWebPartsToFolderFiles(spSubFolder, internalPBSubFolder, internalPBList, internalPBWeb, overwrite);
            }
        }

        /// <summary>
        /// Adds the web parts the backed-up file held to the restored file. On a file that was not (re)created the web
        /// parts it has are kept; a backed-up web part that is already on the page (same id) is not added again.
        /// </summary>
        internal void AddWebPartsToFile(SPFolder spFolder, InternalPBFolder internalPBFolder, InternalPBList internalPBList,
            InternalPBFileLocator internalPBFileLocator, InternalPBWeb internalPBWeb, bool createdSPFile)
        {
            if (!createdSPFile) return;
            InternalPBFile internalPBFile = internalPBFolder.GetInternalPBFileObject(internalPBFileLocator);
            if (internalPBFile.WebParts == null || internalPBFile.WebParts.Count == 0) return;
            SPFile spFile = SPObjectFinder.GetSPFile(spFolder, internalPBFileLocator);
            if (spFile == null || !spFile.Exists) return;

            internalPBFile.WebParts.SortIntoZoneOrder();
            using (var webPartManager = SPObjectHelper.GetLimitedWebPartManager(spFile, false))
            {
                foreach (InternalPBWebPart pbWebPart in internalPBFile.WebParts)
                {
                    try
                    {
                        if (webPartManager.WebParts[pbWebPart.Id.ToString("B")] != null) continue;
                        string errorMessage;
                        using (var reader = System.Xml.XmlReader.Create(new StringReader(pbWebPart.ExportXml)))
                        {
                            var webPart = webPartManager.ImportWebPart(reader, out errorMessage);
                            if (webPart == null) throw new PBException(errorMessage);
                            webPartManager.AddWebPart(webPart, pbWebPart.ZoneId, pbWebPart.ZoneIndex);
                        }
                    }
                    catch (Exception ex)
                    {
                        AddWarning(string.Format("Could not add web part {0} to file {1} because of: {2}", pbWebPart.Name, spFile.Url, ex.Message), ex);
                    }
                }
            }
        }

        #endregion web parts

        private void AddWarning(string message, Exception ex)
        {
            OperationMessages.Add(new OperationMessage(0, message, OperationMessageLevel.Warning));
            if (ex != null) Logger.Instance.Debug(message, ex);
            else Logger.Instance.Debug(message);
        }
    }
}
