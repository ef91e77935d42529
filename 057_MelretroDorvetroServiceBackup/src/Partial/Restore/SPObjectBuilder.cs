/*
 * Rebuilds SharePoint objects from backup catalog objects during a partial restore: site
 * collection settings, webs, lists, folders, files with their versions, list items, content types,
 * groups, role assignments, views, navigation and alerts. PopulateSPWeb is the widest entry point.
 * It sets web-level settings, restores the web's root folder tree, reads every list's catalog,
 * creates and populates all lists, and only then restores each list's dependent objects and items,
 * followed by alerts. A caller-supplied listItemTable maps backup list item ids to the UniqueIds
 * of the restored items, so lookup values and item alerts can be re-pointed once the items exist.
 * Lists whose forced checkout is switched off along the way are recorded and switched back on in
 * Dispose. Most failures are caught, added to the engine's OperationMessages and logged, so the
 * restore continues past a single bad object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Xml;
using Melretro.Dorvetro.Service.Backup.Metabase;
using Melretro.Dorvetro.Service.Backup.Partial.Build;
using Melretro.Dorvetro.Service.Backup.Partial.Compression;
using Melretro.Dorvetro.Service.Backup.Partial.Prepare;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Melretro.Dorvetro.Service.Backup.Partial.Search.Lucene.Net.Document;
using Melretro.Dorvetro.Service.Backup.Partial.Search.Lucene.Net.Index;
using Melretro.Dorvetro.Service.ServiceHost;
using Melretro.Dorvetro.Service.Backup.SharePointObjects;
using Melretro.Dorvetro.Service.Backup.Storage.Offline.Configuration;
using Melretro.Dorvetro.Service.Backup.Storage.Offline.Manager;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Meetings;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using SPList=Microsoft.SharePoint.SPList;
using SPSecurableObject=Microsoft.SharePoint.SPSecurableObject;
using SPSite=Microsoft.SharePoint.SPSite;
using SPView=Microsoft.SharePoint.SPView;
using SPViewCollection=Microsoft.SharePoint.SPViewCollection;
using SPWeb=Microsoft.SharePoint.SPWeb;
using SPWebApplication=Microsoft.SharePoint.Administration.SPWebApplication;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    /// <summary>
    /// One builder serves one restore engine. Its two lists fill up while Populate and Create calls
    /// run, and they are only acted on in Dispose, so Dispose must be called after the last restore
    /// step for forced checkout to be switched back on and the folder-parent streams to be closed.
    /// </summary>
    internal sealed class SPObjectBuilder : IDisposable
    {
        #region Private Data Members

        /// <summary>
        /// Supplies the shared OperationMessages list. PopulateSPWeb also uses its
        /// RestoreConfig.BackupSetDirectory to read each list's full catalog file.
        /// </summary>
        private readonly PartialRestoreEngine restoreEngine;

        /// <summary>
        /// Every list for which SPObjectHelper.DisableForceCheckoutOnList returned true, so Dispose
        /// can switch forced checkout back on. Entries are added without a duplicate check. A list
        /// that PopulateSPList sets back to ForceCheckout and that is then disabled again by a
        /// later folder or item step is recorded again.
        /// </summary>
        private readonly List<SPList> spListsToReEnableForceCheckout = new List<SPList>();

        /// <summary>
        /// Nothing in this class adds to this list; callers add to it through FolderParents. Each
        /// entry's FileObjectStream and FileDataStream are disposed in Dispose, so the builder owns
        /// those streams once they are registered.
        /// </summary>
        private readonly List<InternalPBFolderParent> folderParents = new List<InternalPBFolderParent>();

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns the engine's own list rather than a copy, so every message added anywhere in
        /// this class is visible to the engine when the restore finishes.
        /// </summary>
        internal IList<string> OperationMessages
        {
            get { return restoreEngine.OperationMessages; }
        }

        /// <summary>
        /// Returns the live list, so a caller that adds an entry hands ownership of that entry's
        /// two streams to this builder.
        /// </summary>
        internal List<InternalPBFolderParent> FolderParents
        {
            get { return folderParents; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Stores the engine without checking it. A null engine only fails later, when a message is
        /// added or a list catalog is read.
        /// </summary>
        internal SPObjectBuilder(PartialRestoreEngine restoreEngine)
        {
            this.restoreEngine = restoreEngine;
        }

        #endregion

        #region Dispose Methods

        /// <summary>
        /// Runs the cleanup once. GC.SuppressFinalize then keeps the finalizer from calling
        /// Dispose(false) afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guards the cleanup. It is set on both the disposing and the finalizer path, so neither
        /// path can repeat the cleanup.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// With disposing false (finalizer path), nothing is touched: the SPList objects and
        /// streams are managed objects that may already be finalized. Forced checkout therefore
        /// comes back only when Dispose() is called explicitly.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Lists are handled in the order their forced checkout was disabled. A list
                    // recorded twice gets the re-enable call twice.
                    foreach (SPList spList in this.spListsToReEnableForceCheckout)
                    {
                        SPObjectHelper.ReEnableForceCheckoutOnList(spList);
                    }
                	// Both streams of each registered folder parent are disposed here. This is the
                	// only place in this class where they are closed.
                	foreach (InternalPBFolderParent folderParent in FolderParents)
                    {
                        folderParent.FileObjectStream.Dispose();
                        folderParent.FileDataStream.Dispose();
                    }
                }
            }
            // Set outside the inner check, so even a finalizer run marks the object as disposed.
            disposed = true;
        }

        /// <summary>
        /// Only reached if Dispose() was never called. It does no SharePoint or stream work, for
        /// the reason given on Dispose(bool).
        /// </summary>
        ~SPObjectBuilder()
        {
            this.Dispose(false);
        }

        #endregion

        #region File Methods

        /// <summary>
        /// Builds the file URL relative to the folder's web. For example, folder Url "Shared
        /// Documents/Sub" with file name "a.docx" gives "Shared Documents/Sub/a.docx". A web root
        /// folder has an empty Url, so the same file becomes just "a.docx".
        /// </summary>
        internal static string GenerateFileUrl(SPFolder spFolder, InternalPBFile internalPBFile)
        {
            string fileUrl;
            if (!string.IsNullOrEmpty(spFolder.Url))
            {
                fileUrl = spFolder.Url + "/" + internalPBFile.Name;
            }
            else
            {
                fileUrl = internalPBFile.Name;
            }
            return fileUrl;
        }

        /// <summary>
        /// Replays the file's history by adding each stored version at the same URL in catalog
        /// order, with overwrite on. It then adds the current content with its full property bag.
        /// After each add, Created and Modified are reset to the stored timestamp. Returns the
        /// SPFile from the last add that succeeded, or null if none did; FindOrCreateSPListItem
        /// relies on that null. A failing version is recorded and skipped, and the loop continues
        /// with the next one.
        /// </summary>
        internal SPFile CreateSPFile(SPFolder spFolder, InternalPBFile internalPBFile, DecompressionInputStream fileDataStream)
        {
            SPFile spFile = null;
            
            // determine the target file url
            string targetFileUrl = GenerateFileUrl(spFolder, internalPBFile);
            Logger.Instance.Debug(string.Format(@"Creating file {0} ({1}) in folder {2}", internalPBFile.Name, targetFileUrl, spFolder.Name));
            
            // Null until the first file is added successfully. It is then computed once from that
            // file's list, and the result is reused for every later version and for the current
            // file.
            bool? updateMinorVersion = null;

            // Guid.Empty means the folder is not inside a list, such as a web's root folder. In
            // that case there is no list whose forced checkout could block the adds.
            if (spFolder.ParentListId != Guid.Empty)
            {
                SPList spList = spFolder.ParentWeb.Lists[spFolder.ParentListId];
                // If forced checkout were left on, every Files.Add below would need a checkout
                // first. It is switched off for the restore and recorded so that Dispose turns it
                // back on.
                if (spList.ForceCheckout)
                {
                    if (SPObjectHelper.DisableForceCheckoutOnList(spList))
                    {
                        spListsToReEnableForceCheckout.Add(spList);    
                    }
                }
            }
            
            // loop over the versions
            foreach (InternalPBFileVersion internalFileVersion in internalPBFile.Versions)
            {
                try
                {
                    // Each version's content is read out of the shared decompression stream. The
                    // using block disposes the version stream before the next version is read.
                    using (Stream fileBinaryStream = internalFileVersion.GetFileBinaryStream(fileDataStream))
                    {
                        // Overwrite is true, so each later version replaces the earlier one at the
                        // same URL. The stored check-in comment goes with each version. The last
                        // argument is false, so required fields are not checked.
                        spFile = spFolder.Files.Add(
                                    targetFileUrl,
                                    fileBinaryStream,
                                    true,
                                    internalFileVersion.CheckInComment,
                                    false);
                    }

                    // The stored last-modified time must be a boxed DateTime. If the property is
                    // missing, the unboxing throws, and the catch below records the failure for
                    // this version only.
                    DateTime versionTimeStamp = ((DateTime)internalFileVersion.Properties["vti_timelastmodified"]).ToLocalTime();

                    // Item is null for files outside a document library. UpdateOverwriteVersion
                    // writes the restored Created and Modified values without adding yet another
                    // version.
                    if (spFile.InDocumentLibrary && spFile.Item != null)
                    {
                        spFile.Item["Created"] = versionTimeStamp;
                        spFile.Item["Modified"] = versionTimeStamp;
                        spFile.Item.UpdateOverwriteVersion();
                    }
                    if (!updateMinorVersion.HasValue)
                    {
                        updateMinorVersion = (spFile.InDocumentLibrary && spFile.Item != null && spFile.Item.ParentList.EnableMinorVersions);
                    }
                    // Only major versions are published. For labels 1.0, 1.1 and 2.0, versions 1.0
                    // and 2.0 are published after being added, and 1.1 stays a draft. Nothing is
                    // published when the list has minor versions turned off.
                    if (updateMinorVersion.Value && internalFileVersion.VersionLabel.EndsWith(".0"))
                    {
                        spFile.Publish(internalFileVersion.CheckInComment);
                    }
                }
                
                catch (Exception ex)
                {
                    // The message names the failing version label. The loop goes on with the next
                    // version, so one bad version does not stop later ones from being restored.
                    string opMsg = string.Format(@"Cannot create file {0} ({1}) (version {2}) because of: {3}",
                                                 internalPBFile.Name, internalPBFile.WebRelativeUrl, internalFileVersion.VersionLabel, ex.Message);
                    OperationMessages.Add(opMsg);
                    Logger.Instance.Debug(opMsg, ex);
                }
            }

            // create the file
            try
            {
                // The current content goes in last, together with internalPBFile.Properties. A
                // missing or zero-length stream is added as an empty byte array instead of the
                // stream.
                using (Stream fileBinaryStream = internalPBFile.GetFileBinaryStream(fileDataStream))
                {
                    if (fileBinaryStream == null || fileBinaryStream.Length == 0)
                    {
                        spFile = spFolder.Files.Add(
                                    targetFileUrl,
                                    new byte[] { },
                                    internalPBFile.Properties,
                                    true);
                    }
                    else
                    {
                        spFile = spFolder.Files.Add(
                                    targetFileUrl,
                                    fileBinaryStream,
                                    internalPBFile.Properties,
                                    true);
                    }
                }

                // The checkout and overwrite check-in attach the stored check-in comment to the
                // current version without creating a further version. A missing comment becomes an
                // empty string.
                spFile.CheckOut();
                spFile.CheckIn(
                    (string)internalPBFile.Properties["vti_sourcecontrolcheckincomment"] ?? string.Empty,
                    SPCheckinType.OverwriteCheckIn);

                // The same timestamp rule as for each version: a missing vti_timelastmodified
                // throws into the catch below, after the content has already been added.
                DateTime fileTimeStamp = ((DateTime)internalPBFile.Properties["vti_timelastmodified"]).ToLocalTime();
                if (spFile.InDocumentLibrary && spFile.Item != null)
                {
                    spFile.Item["Created"] = fileTimeStamp;
                    spFile.Item["Modified"] = fileTimeStamp;
                    spFile.Item.UpdateOverwriteVersion();
                }
                if (!updateMinorVersion.HasValue)
                {
                    updateMinorVersion = (spFile.InDocumentLibrary && spFile.Item != null && spFile.Item.ParentList.EnableMinorVersions);
                }
                // The current file's own VersionLabel decides publishing. For example, a current
                // label of "3.0" in a library with minor versions enabled leads to a Publish with
                // the stored check-in comment.
                if (updateMinorVersion.Value && internalPBFile.VersionLabel.EndsWith(".0"))
                {
                    spFile.Publish((string)internalPBFile.Properties["vti_sourcecontrolcheckincomment"] ?? string.Empty);
                }
            }
            
            catch (Exception ex)
            {
                // A failure here is recorded but does not undo the versions already added, so the
                // URL may hold history without the current content.
                string opMsg = string.Format(@"Cannot create file {0} ({1}) because of: {2}",
                                             internalPBFile.Name, internalPBFile.WebRelativeUrl, ex.Message);
                OperationMessages.Add(opMsg);
                Logger.Instance.Debug(opMsg, ex);
            }
            
            // Holds the result of the last successful Files.Add, or null when every add failed.
            return spFile;
        }

        /// <summary>
        /// Acts only when the file exists and overwrite is true; otherwise the call changes
        /// nothing. When it acts, it replaces the content, attaches event receivers and saves with
        /// Update. The version history of the existing file is not replayed here.
        /// </summary>
        internal void PopulateSPFile(SPFile spFile, InternalPBFile internalPBFile, 
            DecompressionInputStream fileDataStream, bool overwrite)
        {
            if (spFile.Exists)
            {
                if (overwrite)
                {
                    // Forced checkout is only handled for files that have a list item. Files
                    // outside a document library keep whatever setting applies to them.
                    if (spFile.InDocumentLibrary && spFile.Item != null)
                    {
                        SPList spList = spFile.Item.ParentList;
                        if (spList.ForceCheckout)
                        {
                            if (SPObjectHelper.DisableForceCheckoutOnList(spList))
                            {
                                spListsToReEnableForceCheckout.Add(spList);
                            }
                        }
                    }

                    // save file content
                    try
                    {
                        // if length is zero, cannot save binary because of memory mapping issue
                        if (internalPBFile.Length > 0)
                        {
                            Logger.Instance.Debug(String.Format(@"Saving file binary data for file {0} ({1}) in folder {2}", spFile.Name, spFile.Url, spFile.ParentFolder.Name));
                            using (Stream fileBinaryStream = internalPBFile.GetFileBinaryStream(fileDataStream))
                            {
                                // Both the catalog length checked above and the decompressed
                                // stream length must be above zero. Otherwise the file's existing
                                // content is left as it is.
                                if (fileBinaryStream.Length > 0)
                                {
                                    spFile.SaveBinary(fileBinaryStream);
                                }
                            }
                        }
                        // A receiver whose Id exists among the parent web's receivers is attached
                        // by Id. Otherwise, every web receiver with the same Name is attached. If
                        // neither matches, the receiver is skipped silently.
                        if (internalPBFile.EventReceivers != null)
                        {
                            foreach (InternalPBEventReceiverDefinition definition in internalPBFile.EventReceivers)
                            {
                                if (spFile.ParentFolder.ParentWeb.EventReceivers.EventReceiverDefinitionExist(definition.Id))
                                {
                                    spFile.EventReceivers.Add(definition.Id);
                                }
                                else
                                {
                                    foreach (SPEventReceiverDefinition eventReceiver in spFile.ParentFolder.ParentWeb.EventReceivers)
                                    {
                                        if (eventReceiver.Name.Equals(definition.Name))
                                        {
                                            spFile.EventReceivers.Add(eventReceiver.Id);
                                        }    
                                    }
                                }
                            }
                        }
                        // Saves the content and receiver changes together. A failure in any step
                        // inside this try lands in the catch and is recorded, and the file keeps
                        // whatever was saved before the failure.
                        spFile.Update();
                    }
                    catch (Exception ex)
                    {
                        string opMsg = String.Format(@"Could not populate data for file {0} ({1}) because of: {2}", 
                            spFile.Name, spFile.Url, ex.Message);
                        OperationMessages.Add(opMsg);
                        Logger.Instance.Debug(opMsg, ex);
                    }
                }
            }
        }

        #endregion

        #region Folder Methods

        /// <summary>
        /// Adds the subfolder by name only. No other folder setting is copied here;
        /// PopulateSPFolder does that afterwards. Exceptions from the add are not caught and go to
        /// the caller.
        /// </summary>
        internal static SPFolder CreateSPFolder(SPFolder spParentFolder, InternalPBFolder internalPBFolder)
        {
            Logger.Instance.Debug(String.Format(@"Creating folder {0} ({1})", internalPBFolder.Name, internalPBFolder.WebRelativeUrl));
            return spParentFolder.SubFolders.Add(internalPBFolder.Name);
        }

        /// <summary>
        /// Restores one folder and then everything below it, recursing into subfolders. With
        /// overwrite, the welcome page is set first. Forced checkout on the owning list is switched
        /// off, and the unique content type order is applied. Each file is then created or
        /// populated, subfolders are found or created and recursed into, and the folder is saved
        /// last so its own changes are committed after its children.
        /// </summary>
        internal void PopulateSPFolder(SPFolder spFolder, InternalPBFolder internalPBFolder, bool overwrite)
        {
            if (overwrite)
            {
                Logger.Instance.Debug(String.Format(@"Populating folder {0} ({1})", internalPBFolder.Name, internalPBFolder.WebRelativeUrl));
                spFolder.WelcomePage = internalPBFolder.WelcomePage;
            }

            SPList spList = null;
            // The indexer throws for Guid.Empty or a list that cannot be found. The exception is
            // swallowed, so spList stays null for folders that do not belong to a list, and the
            // list-specific steps below are skipped.
            try { spList = spFolder.ParentWeb.Lists[spFolder.ParentListId]; } catch { }
            if (spList != null)
            {
                if (spList.ForceCheckout)
                {
                    if (SPObjectHelper.DisableForceCheckoutOnList(spList))
                    {
                        spListsToReEnableForceCheckout.Add(spList);
                    }
                }

                // Each name is resolved against the list's content types, with the lookup also
                // allowed to use the parent web. Names that cannot be resolved are logged and
                // dropped. For example, an order of ["Doc", "Memo"] where only "Doc" resolves
                // becomes an order of just ["Doc"].
                if (internalPBFolder.UniqueContentTypeOrder.Count > 0)
                {
                    List<SPContentType> spContentTypes = new List<SPContentType>();
                    foreach (string contentTypeName in internalPBFolder.UniqueContentTypeOrder)
                    {
                        SPContentType spContentType = SPObjectFinder.GetSPContentTypeByName(spList.ContentTypes, contentTypeName, true, spList.ParentWeb);
                        if (spContentType == null)
                        {
                            Logger.Instance.Debug(String.Format(@"Could not find content type {0} to add for unique content type order on list {1}.", contentTypeName, spList.Title));
                            continue;
                        }
                        spContentTypes.Add(spContentType);
                    }
                    if (spContentTypes.Count > 0)
                    {
                        try
                        {
                            // The whole list is assigned at once. Failures whose message contains
                            // SharePoint's localized CannotModifyCollection text are ignored
                            // silently. Comparing against the resource string lets the check match
                            // the message in any server language.
                            spFolder.UniqueContentTypeOrder = spContentTypes;
                        }
                        catch (Exception ex)
                        {
                            if (!ex.Message.Contains(SPResource.GetString(@"CannotModifyCollection")))
                            {
                                string opMsg = String.Format(@"Unable to add UniqueContentTypeOrder to folder {0} because of: {1}",
                                                             internalPBFolder.Name, ex.Message);
                                OperationMessages.Add(opMsg);
                                Logger.Instance.Debug(opMsg, ex);
                            }
                        }
                    }
                }
            }

            // create each file
            foreach (InternalPBFileLocator internalPBFileLocator in internalPBFolder.FileLocators)
            {
                // File objects are loaded one at a time through their locator from the folder's
                // catalog. An existing file is populated and a missing one is created. The created
                // SPFile is not used here.
                InternalPBFile internalPBFile = internalPBFolder.GetInternalPBFileObject(internalPBFileLocator);

                SPFile spFile = SPObjectFinder.GetSPFile(spFolder, internalPBFile);

                if (spFile == null)
                {
                    CreateSPFile(spFolder, internalPBFile, internalPBFolder.FileDataStream);
                }
                else
                {
                    PopulateSPFile(spFile, internalPBFile, internalPBFolder.FileDataStream, overwrite);
                }
            }

            // Subfolders are walked only for folders outside any list, and for document libraries
            // other than template type 2100. For other lists, folder items are rebuilt by
            // AddSPListItemsToList through the list's Folders collection. For template 2100
            // libraries, folders and files are rebuilt through FindOrCreateSPListItem.
            if ((spList == null) || (spList is SPDocumentLibrary && spList.BaseTemplate != (SPListTemplateType)2100))
            {
                foreach (InternalPBFolder internalSubfolder in internalPBFolder.SubFolders)
                {
                    SPFolder subfolder = SPObjectFinder.GetSPFolder(spFolder, internalSubfolder);
                    if (subfolder == null)
                    {
                        // A missing subfolder is created by name and then populated like an
                        // existing one, so overwrite still decides whether its welcome page is
                        // set.
                        subfolder = CreateSPFolder(spFolder, internalSubfolder);
                    }
                    PopulateSPFolder(subfolder, internalSubfolder, overwrite);
                }
            }

            // Saved after all children, so the welcome page and the content type order set above
            // are committed. An exception from this save is not caught here.
            spFolder.Update();
        }

        #endregion
            
        #region List Methods

        /// <summary>
        /// Creates the list only if the web offers a list template with the same template type.
        /// Only the type is compared. Returns null after logging when no such template exists, and
        /// callers skip the list in that case.
        /// </summary>
        internal static SPList CreateSPList(SPWeb spWeb, InternalPBList internalPBList)
        {
            Logger.Instance.Debug(String.Format(@"Creating list {0} in web site {1}", internalPBList.Name, spWeb.Name));

            bool templateFoundInWeb = false;
            foreach (SPListTemplate spListTemplate in spWeb.ListTemplates)
            {
                if (spListTemplate.Type == internalPBList.BaseTemplate)
                {
                    templateFoundInWeb = true;
                    break;
                }
            }
            if (!templateFoundInWeb)
            {
                Logger.Instance.Debug(String.Format(BackupServiceResources.Exception_ListTemplateNotFound, internalPBList.BaseTemplate));
                return null;
            }

            // The list is created with the stored title, description, root folder URL, template
            // feature id and template type. Lists.Add returns only the new list's id.
            Guid spListId = spWeb.Lists.Add(
                                        internalPBList.Title,
                                        internalPBList.Description,
                                        internalPBList.RootFolderWebRelativeUrl,
                                        internalPBList.TemplateFeatureId.ToString(),
                                        (int)internalPBList.BaseTemplate,
                                        @"100");
            
            // Fetches the new list by the returned id so callers get a full SPList to populate.
            return spWeb.Lists[spListId];
        }
        
        /// <summary>
        /// With overwrite, copies the list settings, adds missing field definitions and saves the
        /// list. In every case it then restores the root folder tree with files and, where allowed,
        /// subfolders. Content types, workflows, permissions, views and list items are left to
        /// PopulateSPListDependentObjects. PopulateSPWeb calls that only after every list of the
        /// web has gone through this method.
        /// </summary>
        internal void PopulateSPList(SPList spList, InternalPBList internalPBList, InternalPBWeb internalPBWeb, bool overwrite)
        {
            // common properties to set
            if (overwrite)
            {
                Logger.Instance.Debug(String.Format(@"Populating existing list {0} in web site {1}", internalPBList.Name, spList.ParentWeb.Name));

                // properties
                spList.AllowDeletion = internalPBList.AllowDeletion;
                spList.AllowEveryoneViewItems = internalPBList.AllowEveryoneViewItems;
                spList.AllowMultiResponses = internalPBList.AllowMultiResponses;
                spList.ContentTypesEnabled = internalPBList.ContentTypesEnabled;
                spList.DefaultItemOpen = internalPBList.DefaultItemOpen;
                spList.Description = internalPBList.Description;
                spList.Direction = internalPBList.Direction;
                spList.DraftVersionVisibility = internalPBList.DraftVersionVisibility;
                spList.EnableAssignToEmail = internalPBList.EnableAssignToEmail;
                spList.EnableAttachments = internalPBList.EnableAttachments;
                spList.EnableDeployingList = internalPBList.EnableDeployingList;
                spList.EnableDeployWithDependentList = internalPBList.EnableDeployWithDependentList;
                spList.EnableMinorVersions = internalPBList.EnableMinorVersions;
                spList.EnableModeration = internalPBList.EnableModeration;
                spList.EnableSchemaCaching = internalPBList.EnableSchemaCaching;
                spList.EnableSyndication = internalPBList.EnableSyndication;
                // Unlike most settings here, this one is written only when it differs from the
                // current value.
                if (spList.EnableFolderCreation != internalPBList.EnableFolderCreation)
                {
                    spList.EnableFolderCreation = internalPBList.EnableFolderCreation;
                }
                // Versioning is not touched for survey lists; they keep whatever versioning the
                // new or existing list already has.
                if (internalPBList.BaseType != SPBaseType.Survey)
                {
                    spList.EnableVersioning = internalPBList.EnableVersioning;
                }
                if (!string.IsNullOrEmpty(internalPBList.EventSinkAssembly))
                {
                    spList.EventSinkAssembly = internalPBList.EventSinkAssembly;
                }
                if (!string.IsNullOrEmpty(internalPBList.EventSinkClass))
                {
                    spList.EventSinkClass = internalPBList.EventSinkClass;
                }
                if (!string.IsNullOrEmpty(internalPBList.EventSinkData))
                {
                    spList.EventSinkData = internalPBList.EventSinkData;
                }
                spList.ForceCheckout = internalPBList.ForceCheckout;
                spList.Hidden = internalPBList.Hidden;
                spList.IrmEnabled = internalPBList.IrmEnabled;
                spList.IrmExpire = internalPBList.IrmExpire;
                spList.IrmReject = internalPBList.IrmReject;
                // MultipleDataList is only copied when the parent web is a meeting workspace; on
                // other webs the stored value is ignored.
                if (SPMeeting.IsMeetingWorkspaceWeb(spList.ParentWeb))
                {
                    spList.MultipleDataList = internalPBList.MultipleDataList;
                }
                spList.NoCrawl = internalPBList.NoCrawl;
                spList.OnQuickLaunch = internalPBList.OnQuickLaunch;
                // Ordered is copied only for base types other than document library, survey,
                // discussion board and issue. Those four keep their current setting.
                if (internalPBList.BaseType != SPBaseType.DocumentLibrary && internalPBList.BaseType != SPBaseType.Survey &&
                    internalPBList.BaseType != SPBaseType.DiscussionBoard && internalPBList.BaseType != SPBaseType.Issue)
                {
                    spList.Ordered = internalPBList.Ordered;
                }

                spList.ReadSecurity = internalPBList.ReadSecurity;
                spList.SendToLocationName = internalPBList.SendToLocationName;
                spList.SendToLocationUrl = internalPBList.SendToLocationUrl;
                spList.ShowUser = internalPBList.ShowUser;
                spList.Title = internalPBList.Title;
                spList.WriteSecurity = internalPBList.WriteSecurity;

                // These limits read the EnableVersioning, EnableMinorVersions and EnableModeration
                // values assigned just above. Moving them before those assignments would test the
                // list's old settings instead of the restored ones.
                if (spList.EnableVersioning)
                {
                    spList.MajorVersionLimit = internalPBList.MajorVersionLimit;
                }
                if (spList.EnableMinorVersions || spList.EnableModeration)
                {
                    spList.MajorWithMinorVersionsLimit = internalPBList.MajorWithMinorVersionsLimit;
                }
                // A default content approval workflow is only set when the restored list has both
                // minor versions and moderation on. A failure is recorded and the remaining
                // settings still apply.
                if (spList.EnableMinorVersions && spList.EnableModeration)
                {
                    try
                    {
                        spList.DefaultContentApprovalWorkflowId = internalPBList.DefaultContentApprovalWorkflowId;
                    }
                    catch (Exception ex)
                    {
                        string opMsg = String.Format(@"Could not set default content approval workflow on list {0} because of: {1}", spList.Title, ex.Message);
                        OperationMessages.Add(opMsg);
                        Logger.Instance.Debug(opMsg, ex);
                    }
                }

                // add each field definition
                foreach (InternalPBField field in internalPBList.Fields)
                {
                    // A field is added only if the list lacks it by internal name, or by a
                    // non-empty display name, and the web lacks it in the same way. For example, a
                    // field "Budget" with display name "Budget Total" is added when neither the
                    // list nor the web has a field called "Budget Total".
                    if (!spList.Fields.ContainsField(field.InternalName) ||
                            (!string.IsNullOrEmpty(field.DisplayName) && !spList.Fields.ContainsField(field.DisplayName)))
                    {
                        if (!spList.ParentWeb.Fields.ContainsField(field.InternalName) ||
                                (!string.IsNullOrEmpty(field.DisplayName) && !spList.ParentWeb.Fields.ContainsField(field.DisplayName)))
                        {
                            try
                            {
                                // Adds the stored schema XML without adding it to the default
                                // view. AddFieldInternalNameHint asks SharePoint to keep the
                                // internal name from the schema. A failing field is recorded and
                                // the next one is tried.
                                spList.Fields.AddFieldAsXml(field.SchemaXml, false, SPAddFieldOptions.AddFieldInternalNameHint);
                            }
                            catch (Exception ex)
                            {
                                string opMsg = String.Format(@"Could not add field {0} to list {1} because of: {2}", field.DisplayName, spList.Title, ex.Message);
                                OperationMessages.Add(opMsg);
                                Logger.Instance.Debug(opMsg, ex);
                            }
                        }
                    }
                }
                
                try
                {
                    // A failed save is recorded, not thrown, so the root folder restore below
                    // still runs against the list.
                    spList.Update();
                }
                catch (Exception ex)
                {
                    // Swallow List Field 'Status' is read-only when trying to modify status field. Probably because of approval or content approval enabled.
                    // SPException: List Field 'Status' is read-only.
                    string opMsg = string.Format(@"Could not update list {0} because of {1}; this does not necessarily indicate a problem", spList.Title, ex.Message);
                    OperationMessages.Add(opMsg);
                    Logger.Instance.Debug(opMsg, ex);
                }

            }
            
            // create root folder, which will create all sub folders and files too
            this.PopulateSPFolder(spList.RootFolder, internalPBList.RootFolder, overwrite);
        }
        
        /// <summary>
        /// Restores everything that depends on other lists or on the list's own settings. The order
        /// is content types, workflow associations, unique permissions, event receivers, views,
        /// document template, a save, the list items with lookup remapping, and a final save.
        /// Content types, workflows, permissions, receivers and views are restored whether or not
        /// overwrite is set. overwrite only controls how existing list items are treated.
        /// </summary>
        internal void PopulateSPListDependentObjects(SPList spList, InternalPBList internalPBList, InternalPBWeb internalPBWeb, bool overwrite, Dictionary<Guid, Guid> listItemTable)
        {
            // populate content types
            internalPBList.ContentTypes.SortIntoHierarchicalOrder();
            // After sorting, parents come before the types derived from them. CreateSPContentType
            // can only create a type whose parent it finds by name, so an unsorted order would
            // drop children listed before their parents.
            foreach (InternalPBContentType internalPBContentType in internalPBList.ContentTypes)
            {
                Logger.Instance.Debug(string.Format(@"Restore: Content type {0} for list {1}", internalPBContentType.Name, internalPBList.Name));
                // This lookup searches only the list's own content types. Finding a type here
                // means it is populated instead of created.
                SPContentType spContentType = SPObjectFinder.GetSPContentTypeByName(spList.ContentTypes, internalPBContentType.Name, false, null);
                if (spContentType == null)
                {
                    spContentType = CreateSPContentType(spList.ContentTypes, internalPBContentType, spList.ParentWeb);
                }
                if (spContentType != null)
                {
                    try
                    {
                        PopulateSPContentType(spContentType, internalPBContentType);
                    }
                    catch (Exception ex)
                    {
                        // Failures carrying SharePoint's localized CannotModifyCollection text are
                        // ignored. Every other failure is recorded, and the next content type is
                        // still processed.
                        if(!ex.Message.Contains(SPResource.GetString("CannotModifyCollection")))
                        { 
                            string opMsg = string.Format(@"Could not populate content type {0} for list {1} because of: {2}", internalPBContentType.Name, internalPBList.Name, ex.Message);
                            OperationMessages.Add(opMsg);
                            Logger.Instance.Debug(opMsg, ex);
                        }
                    }
                }
            }

            // populate workflow associations
            foreach (InternalPBWorkflowAssociation internalPBWorkflowAssociation in internalPBList.WorkflowAssociations)
            {
                try
                {
                    // Associations are matched by name using the web's locale. A missing one is
                    // built from the web's workflow template with the stored base template id,
                    // with task and history lists found by title. If the template or either list
                    // is missing, the indexer throws and the catch records the failure.
                    SPWorkflowAssociation spWorkflowAssociation = spList.WorkflowAssociations.GetAssociationByName(
                        internalPBWorkflowAssociation.Name,
                        spList.ParentWeb.Locale);
                    if (spWorkflowAssociation == null)
                    {
                        SPWorkflowTemplate baseTemplate = spList.ParentWeb.WorkflowTemplates[internalPBWorkflowAssociation.BaseTemplateGuid];
                        SPList taskList = spList.ParentWeb.Lists[internalPBWorkflowAssociation.TaskListTitle];
                        SPList historyList = spList.ParentWeb.Lists[internalPBWorkflowAssociation.HistoryListTitle];
                        spWorkflowAssociation = SPWorkflowAssociation.CreateListAssociation(
                            baseTemplate,
                            internalPBWorkflowAssociation.Name,
                            taskList,
                            historyList);
                        // The association returned by AddWorkflowAssociation is the list's own
                        // copy. That copy is the one that is populated and saved, not the object
                        // created above.
                        spWorkflowAssociation = spList.AddWorkflowAssociation(spWorkflowAssociation);
                    }
                    if (spWorkflowAssociation != null)
                    {
                        PopulateSPWorkflowAssociation(spWorkflowAssociation, internalPBWorkflowAssociation);
                        spList.UpdateWorkflowAssociation(spWorkflowAssociation);
                    }
                }
                catch (Exception ex)
                {
                    string opMsg = string.Format(@"Could not create workflow association {0} for list {1} because of: {2}",
                        internalPBWorkflowAssociation.Name, internalPBList.Name, ex.Message);
                    OperationMessages.Add(opMsg);
                    Logger.Instance.Debug(opMsg, ex);
                }
            }
            // BreakRoleInheritance(true) first copies the inherited assignments onto the list.
            // Backup assignments are then added only for principals that do not already have one,
            // see PopulateRoleAssignments. Inherited entries that are not in the backup therefore
            // stay on the list.
            if (internalPBList.HasUniqueRoleAssignments)
            {
                spList.BreakRoleInheritance(true);
                spList.AnonymousPermMask64 = internalPBList.AnonymousPermMask64;
                // The email alias is skipped for generic lists, and when no alias was stored.
                if (internalPBList.EmailAlias != null && internalPBList.BaseType != SPBaseType.GenericList)
                {
                    spList.EmailAlias = internalPBList.EmailAlias;
                }
                try
                {
                    spList.RequestAccessEnabled = internalPBList.RequestAccessEnabled;
                }
                catch
                {
                    //swallow exception
                }

                // populate role assignments
                foreach (InternalPBRoleAssignment internalPBRoleAssignment in internalPBList.RoleAssignments)
                {
                    PopulateRoleAssignments(spList, spList.ParentWeb, internalPBRoleAssignment);
                }
            }

            // Receivers are attached the same way as for files: by Id when the web has that
            // definition, otherwise every web receiver with the same Name. This loop has no try
            // block of its own, so an exception here leaves the rest of this method undone.
            foreach (InternalPBEventReceiverDefinition eventReceiverDefinition in internalPBList.EventReceivers)
            {
                if (spList.ParentWeb.EventReceivers.EventReceiverDefinitionExist(eventReceiverDefinition.Id))
                {
                    spList.EventReceivers.Add(eventReceiverDefinition.Id);
                }
                else
                {
                    foreach (SPEventReceiverDefinition eventReceiver in spList.ParentWeb.EventReceivers)
                    {
                        if (eventReceiver.Name.Equals(eventReceiverDefinition.Name))
                        {
                            spList.EventReceivers.Add(eventReceiver.Id);
                        }    
                    }
                }
            }
            
            // Views are matched by title. The indexer throws for an unknown title, and that throw
            // leads to a new view being added by the stored name, with no fields or query yet.
            // PopulateSPView then fills in the rest. Views with an empty title are skipped
            // entirely.
            foreach (InternalPBView internalPBView in internalPBList.Views)
            {
                if (!string.IsNullOrEmpty(internalPBView.Title))
                {
                    SPView spView;
                    try
                    {
                        spView = spList.Views[internalPBView.Title];
                    }
                    catch
                    {
                        spView = spList.Views.Add(internalPBView.Name, null, null, 0, false, false, SPViewCollection.StringToSPViewType(internalPBView.ViewType), internalPBView.PersonalView);
                    }
                    PopulateSPView(spView, internalPBView);
                }
            }

            // The document template URL only applies when the target list is a document library;
            // for other lists a stored URL is ignored.
            if (!string.IsNullOrEmpty(internalPBList.DocumentTemplateUrl))
            {
                SPDocumentLibrary spDocumentLibrary = spList as SPDocumentLibrary;
                if (spDocumentLibrary != null)
                {
                    spDocumentLibrary.DocumentTemplateUrl = internalPBList.DocumentTemplateUrl;
                }
            }

            // update the list
            try
            {
                // This save commits the content types, views and other settings before items are
                // added, so items can use them.
                spList.Update();
            }
            catch (Exception ex)
            {
                // Swallow List Field 'Status' is read-only when trying to modify status field. Probably because of approval or content approval enabled.
                // SPException: List Field 'Status' is read-only.
                string opMsg = String.Format(@"Could not update list {0} because of {1}; this does not necessarily indicate a problem", spList.Title, ex.Message);
                OperationMessages.Add(opMsg);
                Logger.Instance.Debug(opMsg, ex);
            }
            
            // build list items
            AddSPListItemsToList(spList, internalPBWeb, internalPBList, overwrite, listItemTable);

            // update list again
            try
            {
                // A second save after the items are in place. Like the first, a failure is only
                // recorded.
                spList.Update();
            }
            catch (Exception ex)
            {
                // Swallow List Field 'Status' is read-only when trying to modify status field. Probably because of approval or content approval enabled.
                // SPException: List Field 'Status' is read-only.
                string opMsg = String.Format(@"Could not update list {0} because of {1}; this does not necessarily indicate a problem", spList.Title, ex.Message);
                OperationMessages.Add(opMsg);
                Logger.Instance.Debug(opMsg, ex);
            }
        }

        /// <summary>
        /// Rebuilds list items in three passes: folder items first, then ordinary items, then
        /// lookup values. Folders come first so items stored under a folder find it. Lookups come
        /// last because a lookup can point at any item in the list. Each pass matches items to
        /// existing ones by URL through urlTable and records backup id to new UniqueId in
        /// listItemTable. The first mapping recorded for an id is kept.
        /// </summary>
        internal void AddSPListItemsToList(SPList spList, InternalPBWeb internalPBWeb, InternalPBList internalPBList, bool overwrite, Dictionary<Guid, Guid> listItemTable)
        {
            Logger.Instance.Debug(String.Format(@"Adding items to list {0} in web site {1}", internalPBList.Name, spList.ParentWeb.Name));

            // add folder list items - can't add items directly to document library, 
            // so different mechanism is used for the restore
            SPListItemCollection spListItemCollection = spList.Folders;
            // Maps each existing folder item's URL to its UniqueId, so FindOrCreateSPListItem can
            // reuse folders that already exist instead of creating them twice.
            Dictionary<string, Guid> urlTable = new Dictionary<string, Guid>(spListItemCollection.Count);
            foreach (SPListItem spListItem in spListItemCollection)
            {
                urlTable.Add(spListItem.Url, spListItem.UniqueId);
            }
            foreach (InternalPBListItemLocator internalPBListItemLocator in internalPBList.ListItemFolderLocators)
            {
                InternalPBListItem internalPBListItem = internalPBList.GetInternalPBListItemObject(internalPBListItemLocator);

                bool isNewItem;
                SPListItem spListItem = FindOrCreateSPListItem(spList, internalPBList, urlTable, internalPBListItem, internalPBWeb, out isNewItem);
                
                if (spListItem != null) 
                {
                    // Newly created items are always fully populated. Items that already existed
                    // are only overwritten when overwrite is true, although attachments missing on
                    // them are still added.
                    if(isNewItem)
                    {
                        PopulateSPListItem(spListItem, internalPBWeb, internalPBList, internalPBListItem, true);
                    }
                    else
                    { 
                        PopulateSPListItem(spListItem, internalPBWeb, internalPBList, internalPBListItem, overwrite);
                    }
                    
                    // An id already in the table keeps its first mapping, so items restored
                    // earlier in this web are not re-pointed.
                    if (!listItemTable.ContainsKey(internalPBListItem.Id))
                    {
                        listItemTable.Add(internalPBListItem.Id, spListItem.UniqueId);
                    }
                }
            }

            // add list items
            urlTable.Clear();
            SPListItemCollection spItemCollection = spList.Items;
            // Rebuilt from the list's current Items after the folder pass, so this second pass
            // sees what the list holds now.
            urlTable = new Dictionary<string, Guid>(spList.ItemCount);
            foreach (SPListItem spItem in spItemCollection)
            {
                urlTable.Add(spItem.Url, spItem.UniqueId);
            }
            foreach (InternalPBListItemLocator internalPBListItemLocator in internalPBList.ListItemLocators)
            {
                bool isNewItem;
                InternalPBListItem internalPBListItem = internalPBList.GetInternalPBListItemObject(internalPBListItemLocator);
                SPListItem spListItem = FindOrCreateSPListItem(spList, internalPBList, urlTable, internalPBListItem, internalPBWeb, out isNewItem);

                if (spListItem != null)
                {
                    if(isNewItem)
                    {
                        PopulateSPListItem(spListItem, internalPBWeb, internalPBList, internalPBListItem, true);
                    }
                    else
                    { 
                        PopulateSPListItem(spListItem, internalPBWeb, internalPBList, internalPBListItem, overwrite);
                    }
                    
                    if (!listItemTable.ContainsKey(internalPBListItem.Id))
                    {
                        // UniqueId can throw for some items, see the comment below. Only ids that
                        // were read successfully are entered into the table, so lookups to such
                        // items are later dropped.
                        Guid uniqueId = Guid.Empty;
                        try
                        {
                            uniqueId = spListItem.UniqueId;
                        }
                        catch
                        {
                            //made it here because uniqueId could not be found - this is normal for attachment folders of a dataform library                            
                        }
                        
                        if (uniqueId!=Guid.Empty)
                            listItemTable.Add(internalPBListItem.Id, spListItem.UniqueId);
                    }
                }
            }

            // remap lookup fields
            foreach (InternalPBListItemLocator internalPBListItemLocator in internalPBList.ListItemLocators)
            {
                // Runs after both passes, so every item of this list that was restored has its new
                // UniqueId in listItemTable. Lookup targets restored later in the same pass are
                // therefore found as well.
                SPListItem spListItem = FindRemappedSPListItem(spList, listItemTable, internalPBListItemLocator.Id);
                if (spListItem != null)
                {
                    InternalPBListItem pbListItem = internalPBList.GetInternalPBListItemObject(internalPBListItemLocator);
                    RemapLookupFields(spListItem, pbListItem, internalPBList, listItemTable);
                    
                    try
                    {
                        // SystemUpdate(false) saves the remapped lookups without creating a new
                        // item version, so the restored version history and timestamps are not
                        // disturbed by this pass.
                        spListItem.SystemUpdate(false);
                    }
                    catch (Exception ex)
                    {
                        // Swallow List Field 'Status' is read-only when trying to modify status field. Probably because of approval or content approval enabled.
                        string opMsg = string.Format(@"Unable to remap lookup fields for item {0} because of: {1}", spListItem.Name, ex.Message);
                        OperationMessages.Add(opMsg);
                        Logger.Instance.Debug(opMsg, ex);
                    }
                }
            }

            // cleanup
            urlTable.Clear();
        }

        /// <summary>
        /// Replaces stored lookup values with values that point at the restored items. A stored
        /// lookup value is a dictionary from backup item id to display text. Each id found in
        /// listItemTable becomes "ID;#text" for the item in the lookup's target list; ids without a
        /// mapping are dropped. For example, {A: "Paris"} with A mapped to an item whose ID is 7
        /// becomes "7;#Paris". The new collection is always assigned, even when empty.
        /// </summary>
        internal void RemapLookupFields(SPListItem spListItem, InternalPBListItem pbListItem, InternalPBList internalPBList, Dictionary<Guid, Guid> listItemTable)
        {
            foreach (DictionaryEntry entry in pbListItem.FieldValues)
            {
                Guid uniqueId = (Guid)entry.Key;
                object objectValue = entry.Value;

                SPField spField = SPObjectFinder.GetSPFieldInListItem(spListItem, pbListItem, internalPBList.Fields, uniqueId);

                if (spField != null)
                {
                    if (spField.Type == SPFieldType.Lookup && objectValue != null && objectValue is Dictionary<Guid, string>)
                    {
                        try
                        {
                            Dictionary<Guid, string> objectDictionary = (Dictionary<Guid, string>) objectValue;
                            SPFieldLookupValueCollection newLookupValueCollection = new SPFieldLookupValueCollection();
                            SPList lookupList = null;
                            foreach (KeyValuePair<Guid, string> keyValuePair in objectDictionary)
                            {
                                // key: InternalPBListItem.id; value: InternalPBListItem.Name
                                if (listItemTable.ContainsKey(keyValuePair.Key))
                                {
                                    // The lookup's target list is resolved once, on the first
                                    // mapped key, from the LookupList id string on the field.
                                    if (lookupList == null)
                                        lookupList = spListItem.ParentList.ParentWeb.Lists[new Guid(((SPFieldLookup)spField).LookupList)];
                                    SPListItem spMappedListItem = lookupList.GetItemByUniqueId(listItemTable[keyValuePair.Key]);
                                    newLookupValueCollection.Add(new SPFieldLookupValue(string.Format(@"{0};#{1}", spMappedListItem.ID, keyValuePair.Value)));
                                }
                            }
                            spListItem[spField.Id] = newLookupValueCollection;
                        }
                        catch (Exception ex)
                        {
                            string opMsg = String.Format(@"Unable to remap lookup fields for list item {0} because of: ", pbListItem.Name);
                            OperationMessages.Add(opMsg);
                            Logger.Instance.Debug(opMsg, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the restored item for a backup id, or null when the id has no mapping or
        /// GetItemByUniqueId throws, for example when the mapped item is not in this list.
        /// </summary>
        internal static SPListItem FindRemappedSPListItem(SPList spList, Dictionary<Guid, Guid> listItemTable, Guid internalPBListItemId)
        {
            if (listItemTable.ContainsKey(internalPBListItemId))
            {
                try
                {
                    return spList.GetItemByUniqueId(listItemTable[internalPBListItemId]);
                }
                catch
                {
                    //swallow exception
                }
            }
            return null;
        }

        /// <summary>
        /// An item whose web-relative URL is already in urlTable is returned as existing, with
        /// isNewItem false. Otherwise isNewItem is true, even when null is returned. Document
        /// libraries of template type 2100 get folders as list items and files through
        /// CreateSPFile. Other document libraries return null, because their files are restored
        /// through the folder tree. All other lists get a new item from CreateSPListItem.
        /// </summary>
        internal SPListItem FindOrCreateSPListItem(SPList spList, InternalPBList internalPBList, Dictionary<string, Guid> urlTable, InternalPBListItem internalPBListItem, InternalPBWeb internalPBWeb, out bool isNewItem)
        {
            if (urlTable.ContainsKey(internalPBListItem.WebRelativeUrl))
            {
                SPListItem spListItem = spList.GetItemByUniqueId(urlTable[internalPBListItem.WebRelativeUrl]);

                isNewItem = false;
                return spListItem;
            }
            
            isNewItem = true;
            
            SPDocumentLibrary spDocumentLibrary = spList as SPDocumentLibrary;
            if (spDocumentLibrary != null)
            {
                if (((SPList)spDocumentLibrary).BaseTemplate == (SPListTemplateType)2100)
                {
                    if (internalPBListItem.FileSystemObjectType == SPFileSystemObjectType.Folder) 
                    {
                        return CreateSPListItem(spList, internalPBListItem);
                    }
                    
                    // The folder is fetched by its web-relative URL and the file by the item's URL
                    // from the list catalog. The item of the created file stands in for a directly
                    // added list item.
                    SPFolder spFolder = spList.ParentWeb.GetFolder(internalPBListItem.WebRelativeFolderUrl);
                    InternalPBFile internalPBFile = internalPBList.GetInternalPBFileObject(internalPBListItem.WebRelativeUrl);
                    SPFile spFile = CreateSPFile(spFolder, internalPBFile, internalPBList.FileDataStream);
                    if (spFile != null && spFile.Item != null)
                    {
                        return spFile.Item;
                    }
                    
                    return null;
                }
                Logger.Instance.Debug(String.Format(@"Cannot do direct add of list item {0} ({1}) into list; list {2} is a document library", internalPBListItem.Name, internalPBListItem.WebRelativeUrl, spDocumentLibrary.Title));
                return null;
            }
            
            return CreateSPListItem(spList, internalPBListItem);
        }
        
        /// <summary>
        /// Adds an item in the folder whose server-relative URL the helper builds from the web and
        /// the backup item. A file-type item is only added in memory; PopulateSPListItem's final
        /// save commits it. A folder is saved at once with SystemUpdate(false), so it exists before
        /// the items placed under it are added.
        /// </summary>
        private SPListItem CreateSPListItem(SPList spList, InternalPBListItem internalPBListItem)
        {
            SPListItem spListItem;
            string tempServerRelativeFolderUrl = SPObjectHelper.GenerateServerRelativeListItemFolderUrl(spList.ParentWeb, internalPBListItem);
            if (internalPBListItem.FileSystemObjectType == SPFileSystemObjectType.File) 
            {
                spListItem = spList.Items.Add(tempServerRelativeFolderUrl, SPFileSystemObjectType.File, internalPBListItem.Name);
            }
            else 
            {
                spListItem = spList.Folders.Add(tempServerRelativeFolderUrl, SPFileSystemObjectType.Folder, internalPBListItem.Name);
                try
                {
                    spListItem.SystemUpdate(false);
                }
                catch (Exception ex)
                {
                    // Swallow List Field 'Status' is read-only when trying to modify status field. Probably because of approval or content approval enabled.
                    string opMsg = String.Format(@"Could not update list item {0} in list {1} because of {2}; this does not necessarily indicate a problem", spListItem.Name, spList.Title, ex.Message);
                    OperationMessages.Add(opMsg);
                    Logger.Instance.Debug(opMsg, ex);
                }
            }
            return spListItem;
        }
        
        /// <summary>
        /// Fills one restored or existing item. Forced checkout on its list is switched off first.
        /// With overwrite, it adds missing property bag entries, copies field values (except
        /// lookups), restores unique permissions and moderation status. Attachments are handled
        /// whatever overwrite is. The item is saved last with SystemUpdate(false) when its content
        /// type value was "Document", otherwise with Update.
        /// </summary>
        internal void PopulateSPListItem(SPListItem spListItem, InternalPBWeb internalPBWeb, InternalPBList internalPBList, InternalPBListItem pbListItem, bool overwrite)
        {
            SPList spList = spListItem.ParentList;
            bool updateNow = false;
            
            if (spList.ForceCheckout)
            {
                if (SPObjectHelper.DisableForceCheckoutOnList(spList))
                {
                    spListsToReEnableForceCheckout.Add(spList);
                }
            }

            if (overwrite)
            {
                Logger.Instance.Debug(String.Format(@"Populating list item {0} in list {1}", pbListItem.Name, internalPBList.Name));
                
                // set item properties
                foreach (DictionaryEntry entry in pbListItem.Properties)
                {
                    // Existing property bag entries keep their current values; only keys the item
                    // does not have yet are added from the backup.
                    if (!spListItem.Properties.ContainsKey(entry.Key))
                        spListItem.Properties.Add(entry.Key, entry.Value);
                }

                // set field values
                foreach (DictionaryEntry entry in pbListItem.FieldValues)
                {
                    SPField spField = null;
                    try
                    {
                        Guid fieldGuid = (Guid)entry.Key;
                        object objectValue = entry.Value;

                        // The stored field id is resolved against the item's fields with help from
                        // the list catalog's field definitions. A field that cannot be resolved is
                        // skipped without a message.
                        spField = SPObjectFinder.GetSPFieldInListItem(spListItem, pbListItem, internalPBList.Fields, fieldGuid);
                        if (spField == null)
                        {
                            continue;
                        }
                        // A ContentType value of "Document", in any letter case, switches the
                        // final save to SystemUpdate(false) instead of Update.
                        if (objectValue != null && fieldGuid.Equals(SPBuiltInFieldId.ContentType) && String.Compare(objectValue.ToString(), @"Document", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            updateNow = true;
                        }
                        // When the resolved field has a different id than the stored key, and the
                        // backup also holds a value under the resolved field's id, that value is
                        // used. For example, key G1 resolving to list field G2 takes
                        // FieldValues[G2] when that entry exists.
                        if (fieldGuid != spField.Id && pbListItem.FieldValues.ContainsKey(spField.Id))
                        {
                            objectValue = pbListItem.FieldValues[spField.Id];
                        }
                        // User field values are stored as a list of principals. Groups are found
                        // by name in the web's groups, and users are made sure to exist with
                        // EnsureUser. Each resolved principal becomes "id;#name", and the pairs
                        // are joined with ";#". For example, user 12 "Ann" and group 5 "Owners"
                        // give "12;#Ann;#5;#Owners". Principals that cannot be resolved are logged
                        // and left out, and if none resolve the field is cleared.
                        if (spField.Type == SPFieldType.User && objectValue != null)
                        {
                            List<InternalPBFieldUserValue> objectList = (List<InternalPBFieldUserValue>)objectValue;
                            List<string> principals = new List<string>(objectList.Count);
                            foreach (InternalPBFieldUserValue pbPrincipal in objectList)
                            {
                                if (pbPrincipal.PrincipalName != null)
                                {
                                    try
                                    {
                                        if (pbPrincipal.IsGroup)
                                        {
                                            SPGroup group = spList.ParentWeb.Groups[pbPrincipal.PrincipalName];
                                            principals.Add(String.Format(@"{0};#{1}", group.ID, group.Name));
                                        }
                                        else
                                        {
                                            SPUser spUser = spList.ParentWeb.EnsureUser(pbPrincipal.PrincipalName);
                                            principals.Add(String.Format(@"{0};#{1}", spUser.ID, spUser.Name));
                                        }
                                    }
                                    catch
                                    {
                                        Logger.Instance.Debug(string.Format(@"Could not resolve User field principal name {0} to a valid {1}.  Setting to null instead.", pbPrincipal.PrincipalName, pbPrincipal.IsGroup ? "group" : "user"));    
                                    }
                                    
                                }
                            }
                            if (principals.Count > 0)
                            {
                                spListItem[spField.Id] = String.Join(@";#", principals.ToArray());
                            }
                            else
                            {
                                spListItem[spField.Id] = null;
                            }
                        }
                        else
                        {
                            // Lookup values stay untouched here. RemapLookupFields sets them after
                            // AddSPListItemsToList has built the complete id table.
                            if (spField.Type == SPFieldType.Lookup && objectValue != null && objectValue is Dictionary<Guid, string>)
                            {
                                // Handling of lookup fields requires an item table to be completely built, so this must be handled later in AddSPListItemsToList
                                continue; 
                            }
                            // Nothing is written when both the current and the stored value are
                            // null. Because both sides are typed object, the next check compares
                            // references, so an equal value held in a different object is still
                            // assigned.
                            if (spListItem[spField.Id] != null || objectValue != null)
                            {
                                if (spListItem[spField.Id] != objectValue)
                                {
                                    spListItem[spField.Id] = objectValue;
                                }
                            }
                        }    
                    }
                    catch (Exception ex)
                    {
                        // The message names the field by title when it was resolved. One failing
                        // field does not stop the remaining fields of the item.
                        string opMsg; 
                        if (spField != null)
                        {
                            opMsg = String.Format(@"Can't set field {0} for list item {1} in list {2} because of: {3}",
                                spField.Title, spListItem.Name, spList.Title, ex.Message);
                        }
                        else
                        {
                            opMsg = String.Format(@"Cannot set unknown field for list item {0} in list {1} because of: {2}",
                                spListItem.Name, spList.Title, ex.Message);
                        }
                        OperationMessages.Add(opMsg);
                        Logger.Instance.Debug(opMsg, ex);
                    }
                }
                
                // Inheritance is broken with copying, then each backup assignment is added for
                // principals that lack one on this item.
                if (pbListItem.HasUniqueRoleAssignments)
                {
                    spListItem.BreakRoleInheritance(true);
                    foreach (InternalPBRoleAssignment internalPBRoleAssignment in pbListItem.RoleAssignments)
                    {
                        PopulateRoleAssignments(spListItem, spListItem.ParentList.ParentWeb, internalPBRoleAssignment);
                    }
                }
                // The item is saved first, then the stored moderation comment and status are set.
                // They are saved by the final Update or SystemUpdate at the end of this method.
                if (pbListItem.ModerationInformation != null)
                {
                    try
                    {
                        spListItem.SystemUpdate(false);
                    }
                    catch (Exception ex)
                    {
                        // Swallow List Field 'Status' is read-only when trying to modify status field. Probably because of approval or content approval enabled.
                        Logger.Instance.Debug(String.Format(@"Could not update list item {0} in list {1} because of {2}; this does not necessarily indicate a problem", spListItem.Name, spList.Title, ex.Message));
                    }
                    spListItem.ModerationInformation.Comment = pbListItem.ModerationInformation.Comment;
                    spListItem.ModerationInformation.Status = pbListItem.ModerationInformation.Status;
                }
            }
            
            // add attachment files
            if (internalPBList.EnableAttachments && pbListItem.Attachments != null && pbListItem.Attachments.Count > 0)
            {   
                foreach (string filePath in pbListItem.Attachments)
                {
                    InternalPBFile pbFile = internalPBList.GetInternalPBFileObject(filePath);
                    
                    bool fileExists = false;
                    // Existing attachments are matched by file name. With overwrite, the existing
                    // one is deleted and the stored content added under the same name; without
                    // overwrite, it is left as is.
                    foreach (string spFileName in spListItem.Attachments)
                    {
                        if (!string.IsNullOrEmpty(spFileName) && spFileName.Equals(pbFile.Name))
                        {
                            // update
                            fileExists = true;
                            if (overwrite)
                            {
                                spListItem.Attachments.Delete(spFileName);
                                Logger.Instance.Debug(String.Format(@"Adding attachment {0} to list item {1}", pbFile.Name, pbListItem.Name));
                                try
                                {
                                    using (Stream fileStream = pbFile.GetFileBinaryStream(internalPBList.FileDataStream))
                                    {
                                        // The whole attachment is read into one array sized by the
                                        // stream's Length, because Attachments.Add takes bytes
                                        // rather than a stream.
                                        byte[] fileBytes = new byte[fileStream.Length];
                                        fileStream.Read(fileBytes, 0, fileBytes.Length);
                                        spListItem.Attachments.Add(pbFile.Name, fileBytes);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    string opMsg = String.Format(@"Cannot add attachment {0} to list item {1} in list {2} because of: {3}", pbFile.Name, pbListItem.Name, spList.Title, ex.Message);
                                    OperationMessages.Add(opMsg);
                                    Logger.Instance.Debug(opMsg, ex);
                                }
                            }
                            break;
                        }
                    }
                    
                    // Attachments missing on the item are added whatever overwrite is, so existing
                    // items can still gain attachments.
                    if (!fileExists)
                    {
                        // create
                        Logger.Instance.Debug(String.Format(@"Adding attachment {0} to list item {1}", pbFile.Name, pbListItem.Name));
                        using (Stream fileStream = pbFile.GetFileBinaryStream(internalPBList.FileDataStream))
                        {
                            try
                            {
                                byte[] fileBytes = new byte[fileStream.Length];
                                fileStream.Read(fileBytes, 0, fileBytes.Length);
                                spListItem.Attachments.Add(pbFile.Name, fileBytes);
                            }
                            catch (Exception ex)
                            {
                                string opMsg = String.Format(@"Cannot add attachment {0} to list item {1} in list {2} because of: {3}", pbFile.Name, pbListItem.Name, spList.Title, ex.Message);
                                OperationMessages.Add(opMsg);
                                Logger.Instance.Debug(opMsg, ex);
                            }
                        }
                    }
                }
            }
            
            // update the item
            try
            {
                // updateNow, set above for items of content type "Document", selects
                // SystemUpdate(false). That save keeps the item's version and editor fields,
                // whereas Update records a normal edit.
                if(updateNow == true)
                {
                    spListItem.SystemUpdate(false);
                }
                else
                {
                    spListItem.Update();
                }
            }
            catch (SPException ex)
            {
                // Swallow List Field 'Status' is read-only when trying to modify status field. Probably because of approval or content approval enabled.
                // SPException: List Field 'Status' is read-only.
                string opMsg = String.Format(@"Could not update list item {0} in list {1} because of {2}", pbListItem.Name, internalPBList.Name, ex.Message);
                OperationMessages.Add(opMsg);
                Logger.Instance.Debug(opMsg, ex);
            }
        }
        
        
        #endregion

        #region Group Methods

        /// <summary>
        /// Makes sure a site group with the stored name exists and contains the stored users.
        /// Returns true on success. Returns false after recording a message when any step throws. A
        /// new group needs an owner. A user owner must already be a site user. A self-owned group
        /// is created with the first site group, or else the first site user, as a temporary owner
        /// and is then made its own owner. Any other owner group is found, or created first through
        /// a recursive call.
        /// </summary>
        private bool AddOrUpdateSPGroup(InternalPBGroup group, SPWeb spWeb)
        {
            Logger.Instance.Debug(String.Format(@"Attempting to add group {0} to web site {1}", group.Name, spWeb.Name));
            try
            {
                SPGroup spGroup = null;
                SPMember spOwner = null;
                try
                {
                    // The indexer throws for an unknown name. The throw is swallowed so that
                    // spGroup stays null and the group is created below.
                    spGroup = spWeb.SiteGroups[group.Name];
                }
                catch
                {
                    //swallow exception
                }

                if (spGroup == null)
                {
                    bool isSelfOwned = false;
                    if (group.Owner is InternalPBUser)
                    {
                        InternalPBUser ownerUser = (InternalPBUser)group.Owner;
                        try
                        {
                            spOwner = spWeb.SiteUsers[ownerUser.LoginName];
                        }
                        catch
                        {
                            //swallow exception
                        }
                        if (spOwner == null)
                        {
                            throw new PBException(String.Format(@"Group owner, user {0}, does not exist in the web site.", ownerUser.LoginName));
                        }
                    }
                    else if (group.Owner is InternalPBGroup)
                    {
                        InternalPBGroup ownerGroup = (InternalPBGroup)group.Owner;
                        // A group counts as self-owned when its owner group has the same name.
                        // Example: group "Owners" owned by "Owners".
                        isSelfOwned = ownerGroup.Name == group.Name;
                        if (isSelfOwned)
                        {
                            // a self-owned group gets any existing member as a temporary owner
                            foreach (SPGroup siteGroup in spWeb.SiteGroups)
                            {
                                spOwner = siteGroup;
                                break;
                            }
                            if (spOwner == null)
                            {
                                foreach (SPUser siteUser in spWeb.SiteUsers)
                                {
                                    spOwner = siteUser;
                                    break;
                                }
                                if (spOwner == null)
                                {
                                    throw new PBException(String.Format(@"Could not find any valid members to temporarily own self-owned group {0}", group.Name));
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                spOwner = spWeb.SiteGroups[ownerGroup.Name];
                            }
                            catch
                            {
                                //swallow exception
                            }
                            if (spOwner == null)
                            {
                                // The owner group is created through this same method and then
                                // looked up again. If it still cannot be found, the PBException
                                // below ends this group's restore.
                                AddOrUpdateSPGroup(ownerGroup, spWeb);
                                try
                                {
                                    spOwner = spWeb.SiteGroups[ownerGroup.Name];
                                }
                                catch
                                {
                                    //swallow exception
                                }
                            }
                            if (spOwner == null)
                            {
                                throw new PBException(String.Format(@"Owner group {0} does not exist and could not be added to the web site", ownerGroup.Name));
                            }
                        }
                    }
                    else
                    {
                        throw new PBException(@"Group owner is not user or another group");
                    }

                    // Created with the chosen owner, no default user, and the stored description,
                    // then fetched again by name to get the saved group.
                    spWeb.SiteGroups.Add(group.Name, spOwner, null, group.Description);
                    spGroup = spWeb.SiteGroups[group.Name];
                    if (isSelfOwned)
                    {
                        // The temporary owner chosen above is replaced by the group itself. The
                        // change is saved by spGroup.Update further down.
                        spGroup.Owner = spGroup;
                    }
                }

                // add the group users
                foreach (InternalPBUser user in group.Users)
                {
                    try
                    {
                        // Each member must already be a site user. PopulateSPWeb restores users
                        // before groups for that reason. A member that cannot be added is
                        // recorded, and the others are still added.
                        spGroup.AddUser(spWeb.SiteUsers[user.LoginName]);
                    }
                    catch (Exception ex)
                    {
                        string opMsg = String.Format(@"Could not add user {0} to group {1} because of: {2}", user.Id, group.Name, ex.Message);
                        OperationMessages.Add(opMsg);
                        Logger.Instance.Debug(opMsg, ex);
                    }
                }
                // Saves the owner change and the new members. An exception here is caught by the
                // outer catch, and the method returns false.
                spGroup.Update();
                Logger.Instance.Debug(String.Format(@"Successfully added group {0} to web site {1}", group.Name, spWeb.Name));
                return true;
            }
            catch (Exception ex)
            {
                string opMsg = String.Format(@"Group {0} could not be added to web because of: {1}", group.Name, ex.Message);
                OperationMessages.Add(opMsg);
                Logger.Instance.Debug(opMsg, ex);
                return false;
            }
        }

        #endregion

        #region Content Type Methods

        /// <summary>
        /// Creates a content type as a child of the content type named in the backup. The parent is
        /// searched in the target collection, with the lookup also allowed to use parentWeb.
        /// Returns null after logging when the parent is missing, or after recording a message when
        /// the add fails. PopulateSPListDependentObjects and PopulateSPWeb sort types by hierarchy
        /// first, so parents that come from the backup exist by then.
        /// </summary>
        internal SPContentType CreateSPContentType(SPContentTypeCollection contentTypes, InternalPBContentType pbContentType, SPWeb parentWeb)
        {
            SPContentType parentContentType = SPObjectFinder.GetSPContentTypeByName(contentTypes, pbContentType.ParentContentTypeName, true, parentWeb);
            if (parentContentType == null)
            {
                Logger.Instance.Debug(String.Format(BackupServiceResources.Exception_ParentContentTypeNotFound, pbContentType.Name, pbContentType.ParentContentTypeName));
                return null;
            }
            try
            {
                // The new type is built against the same collection it is then added to, and the
                // added object is returned for PopulateSPContentType.
                SPContentType spContentType = new SPContentType(parentContentType, contentTypes, pbContentType.Name);
                contentTypes.Add(spContentType);
                return spContentType;
            }
            catch (Exception ex)
            {
                string opMsg = String.Format(@"Could not add new content type {0} from parent content type {1} because of: {2}", pbContentType.Name, parentContentType.Name, ex.Message);
                OperationMessages.Add(opMsg);
                Logger.Instance.Debug(opMsg, ex);
                return null;
            }
        }

        /// <summary>
        /// Copies settings, event receivers, field links, workflow associations and XML documents
        /// onto a content type that is neither sealed nor read-only; otherwise nothing changes.
        /// Exceptions other than the ones caught inside, such as a missing workflow template or
        /// invalid XML, leave this method. Both callers catch them.
        /// </summary>
        internal static void PopulateSPContentType(SPContentType spContentType, InternalPBContentType pbContentType)
        {
            if (!spContentType.Sealed && !spContentType.ReadOnly)
            {
                // properties
                spContentType.Description = pbContentType.Description;
                spContentType.DisplayFormTemplateName = pbContentType.DisplayFormTemplateName;
                spContentType.DisplayFormUrl = pbContentType.DisplayFormUrl;
                spContentType.EditFormTemplateName = pbContentType.EditFormTemplateName;
                spContentType.EditFormUrl = pbContentType.EditFormUrl;
                spContentType.Group = pbContentType.Group;
                spContentType.Hidden = pbContentType.Hidden;
                spContentType.NewDocumentControl = pbContentType.NewDocumentControl;
                spContentType.NewFormTemplateName = pbContentType.NewFormTemplateName;
                spContentType.NewFormUrl = pbContentType.NewFormUrl;
                spContentType.ReadOnly = pbContentType.ReadOnly;
                spContentType.RequireClientRenderingOnNew = pbContentType.RequireClientRenderingOnNew;
                spContentType.Sealed = pbContentType.Sealed;
                try
                {
                    // A document template that cannot be set is skipped, and the remaining
                    // settings are still applied.
                    spContentType.DocumentTemplate = pbContentType.DocumentTemplate;
                }
                catch
                {
                    //swallow exception
                }

                // event receivers
                if (pbContentType.EventReceivers != null)
                {
                    foreach (InternalPBEventReceiverDefinition definition in pbContentType.EventReceivers)
                    {
                        // Receivers are matched by id on the content type itself. A new definition
                        // is added and filled from the backup only when no definition with that id
                        // is there.
                        if (!spContentType.EventReceivers.EventReceiverDefinitionExist(definition.Id))
                        {
                            PopulateSPEventReceiverDefinition(spContentType.EventReceivers.Add(), definition);
                        }
                    }
                }

                // field links
                foreach (InternalPBField field in pbContentType.Fields)
                {
                    // The link is looked up first by field id, then by field name. If neither is
                    // found, a link is built from the field found in the parent list, or else in
                    // the parent web. A field found in neither place gets no link, and its link
                    // settings are skipped.
                    SPFieldLink spFieldLink = spContentType.FieldLinks[field.Id];
                    if (spFieldLink == null)
                    {
                        spFieldLink = spContentType.FieldLinks[field.Name];
                    }
                    if (spFieldLink == null)
                    {
                        SPField spField = null;
                        if (spContentType.ParentList != null)
                        {
                            try
                            {
                                spField = spContentType.ParentList.Fields[field.Id];
                            }
                            catch
                            {
                                //swallow exception
                            }
                        }
                        if (spField == null)
                        {
                            try
                            {
                                spField = spContentType.ParentWeb.Fields[field.Id];
                            }
                            catch
                            {
                                //swallow exception
                            }
                        }
                        if (spField != null)
                        {
                            spFieldLink = new SPFieldLink(spField);
                            spContentType.FieldLinks.Add(spFieldLink);
                        }
                    }

                    // Stored link settings are also looked up by field id first and then by field
                    // name, and they are only applied when both the stored and the actual link
                    // exist.
                    InternalPBFieldLink pbFieldLink = null;
                    if (pbContentType.FieldLinks.ContainsKey(field.Id))
                    {
                        pbFieldLink = pbContentType.FieldLinks[field.Id];
                    }
                    else if (pbContentType.FieldLinks.ContainsKey(field.Name))
                    {
                        pbFieldLink = pbContentType.FieldLinks[field.Name];
                    }
                    if (pbFieldLink != null && spFieldLink != null)
                    {
                        PopulateSPFieldLink(spFieldLink, pbFieldLink);
                    }
                }

                // workflow associations
                foreach (InternalPBWorkflowAssociation pbWorkflowAssociation in pbContentType.WorkflowAssociations)
                {
                    // Associations are matched by name in the web's locale. A missing workflow
                    // template ends this content type's restore with a PBException. Site content
                    // types (no parent list) associate by task and history list titles. List
                    // content types need both lists to be found, or no association is made.
                    SPWorkflowAssociation spWorkflowAssociation = spContentType.WorkflowAssociations.GetAssociationByName(pbWorkflowAssociation.Name, spContentType.ParentWeb.Locale);
                    if (spWorkflowAssociation == null)
                    {
                        SPWorkflowTemplate baseTemplate;
                        try
                        {
                            baseTemplate = spContentType.ParentWeb.WorkflowTemplates[pbWorkflowAssociation.BaseTemplateGuid];
                        }
                        catch
                        {
                            throw new PBException(String.Format(BackupServiceResources.Exception_WorkflowTemplateNotFound, pbWorkflowAssociation.BaseTemplateName, pbWorkflowAssociation.BaseTemplateGuid));
                        }
                        if (spContentType.ParentList == null)
                        {
                            spWorkflowAssociation = SPWorkflowAssociation.CreateSiteContentTypeAssociation(
                                baseTemplate,
                                pbWorkflowAssociation.Name,
                                pbWorkflowAssociation.TaskListTitle,
                                pbWorkflowAssociation.HistoryListTitle);
                        }
                        else
                        {
                            SPList taskList = SPObjectFinder.GetSPList(spContentType.ParentWeb, null, Guid.Empty, pbWorkflowAssociation.TaskListTitle);
                            SPList historyList = SPObjectFinder.GetSPList(spContentType.ParentWeb, null, Guid.Empty, pbWorkflowAssociation.HistoryListTitle);
                            if (taskList != null && historyList != null)
                            {
                                spWorkflowAssociation = SPWorkflowAssociation.CreateListContentTypeAssociation(
                                    baseTemplate,
                                    pbWorkflowAssociation.Name,
                                    taskList,
                                    historyList);
                            }
                        }
                        if (spWorkflowAssociation != null)
                        {
                            // The object returned by AddWorkflowAssociation is the content type's
                            // own copy. That copy is populated and saved below.
                            spWorkflowAssociation = spContentType.AddWorkflowAssociation(spWorkflowAssociation);
                        }
                    }
                    if (spWorkflowAssociation != null)
                    {
                        PopulateSPWorkflowAssociation(spWorkflowAssociation, pbWorkflowAssociation);
                        spContentType.UpdateWorkflowAssociation(spWorkflowAssociation);
                    }
                }

                // xml documents
                foreach (string xmlDocumentText in pbContentType.XmlDocuments)
                {
                    // Each stored document replaces the one registered under the namespace URI of
                    // its first node. For example, a stored document whose first node is in
                    // namespace N replaces the existing document for N. Invalid XML throws out of
                    // this method.
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(xmlDocumentText);
                    if (spContentType.XmlDocuments[xmlDocument.FirstChild.NamespaceURI] != null)
                    {
                        spContentType.XmlDocuments.Delete(xmlDocument.FirstChild.NamespaceURI);
                    }
                    spContentType.XmlDocuments.Add(xmlDocument);
                }

                // Saves without pushing the changes down to content types derived from this one,
                // and without throwing for sealed or read-only children.
                spContentType.Update(false, false);
            }
        }

        /// <summary>
        /// Copies only what differs. String settings that are null in the backup leave the current
        /// value. The booleans Hidden, ReadOnly and Required are copied whenever they differ.
        /// </summary>
        private static void PopulateSPFieldLink(SPFieldLink spFieldLink, InternalPBFieldLink pbFieldLink)
        {
            if (pbFieldLink.AggregationFunction != null && spFieldLink.AggregationFunction != pbFieldLink.AggregationFunction)
            {
                spFieldLink.AggregationFunction = pbFieldLink.AggregationFunction;
            }
            if (pbFieldLink.Customization != null && spFieldLink.Customization != pbFieldLink.Customization)
            {
                spFieldLink.Customization = pbFieldLink.Customization;
            }
            if (spFieldLink.Hidden != pbFieldLink.Hidden)
            {
                spFieldLink.Hidden = pbFieldLink.Hidden;
            }
            if (pbFieldLink.PIAttribute != null && spFieldLink.PIAttribute != pbFieldLink.PIAttribute)
            {
                spFieldLink.PIAttribute = pbFieldLink.PIAttribute;
            }
            if (pbFieldLink.PITarget != null && spFieldLink.PITarget != pbFieldLink.PITarget)
            {
                spFieldLink.PITarget = pbFieldLink.PITarget;
            }
            if (pbFieldLink.PrimaryPIAttribute != null && spFieldLink.PrimaryPIAttribute != pbFieldLink.PrimaryPIAttribute)
            {
                spFieldLink.PrimaryPIAttribute = pbFieldLink.PrimaryPIAttribute;
            }
            if (pbFieldLink.PrimaryPITarget != null && spFieldLink.PrimaryPITarget != pbFieldLink.PrimaryPITarget)
            {
                spFieldLink.PrimaryPITarget = pbFieldLink.PrimaryPITarget;
            }
            if (spFieldLink.ReadOnly != pbFieldLink.ReadOnly)
            {
                spFieldLink.ReadOnly = pbFieldLink.ReadOnly;
            }
            if (spFieldLink.Required != pbFieldLink.Required)
            {
                spFieldLink.Required = pbFieldLink.Required;
            }
            if (pbFieldLink.XPath != null && spFieldLink.XPath != pbFieldLink.XPath)
            {
                spFieldLink.XPath = pbFieldLink.XPath;
            }
        }

        #endregion

        #region Event Receiver and Workflow Methods

        /// <summary>
        /// Copies every stored setting onto a definition just added to a collection. The backup's
        /// EventClass maps to Class and EventType maps to Type.
        /// </summary>
        private static void PopulateSPEventReceiverDefinition(SPEventReceiverDefinition spEventReceiverDefinition, InternalPBEventReceiverDefinition pbEventReceiverDefinition)
        {
            spEventReceiverDefinition.Assembly = pbEventReceiverDefinition.Assembly;
            spEventReceiverDefinition.Class = pbEventReceiverDefinition.EventClass;
            spEventReceiverDefinition.ContextCollectionId = pbEventReceiverDefinition.ContextCollectionId;
            spEventReceiverDefinition.ContextEventType = pbEventReceiverDefinition.ContextEventType;
            spEventReceiverDefinition.ContextId = pbEventReceiverDefinition.ContextId;
            spEventReceiverDefinition.ContextItemId = pbEventReceiverDefinition.ContextItemId;
            spEventReceiverDefinition.ContextItemUrl = pbEventReceiverDefinition.ContextItemUrl;
            spEventReceiverDefinition.ContextObjectId = pbEventReceiverDefinition.ContextObjectId;
            spEventReceiverDefinition.ContextType = pbEventReceiverDefinition.ContextType;
            spEventReceiverDefinition.Credential = pbEventReceiverDefinition.Credential;
            spEventReceiverDefinition.Data = pbEventReceiverDefinition.Data;
            spEventReceiverDefinition.Filter = pbEventReceiverDefinition.Filter;
            spEventReceiverDefinition.HostId = pbEventReceiverDefinition.HostId;
            spEventReceiverDefinition.HostType = pbEventReceiverDefinition.HostType;
            spEventReceiverDefinition.Name = pbEventReceiverDefinition.Name;
            spEventReceiverDefinition.ParentHostId = pbEventReceiverDefinition.ParentHostId;
            spEventReceiverDefinition.ParentHostType = pbEventReceiverDefinition.ParentHostType;
            spEventReceiverDefinition.SequenceNumber = pbEventReceiverDefinition.SequenceNumber;
            spEventReceiverDefinition.Type = pbEventReceiverDefinition.EventType;
        }

        /// <summary>
        /// Copies association settings. AssociationData is only replaced when the backup holds
        /// some. The stored manual-start permissions are cast to SPBasePermissions. Callers save
        /// the association with UpdateWorkflowAssociation afterwards.
        /// </summary>
        internal static void PopulateSPWorkflowAssociation(SPWorkflowAssociation spWorkflowAssociation, InternalPBWorkflowAssociation pbWorkflowAssociation)
        {
            spWorkflowAssociation.AllowAsyncManualStart = pbWorkflowAssociation.AllowAsyncManualStart;
            spWorkflowAssociation.AllowManual = pbWorkflowAssociation.AllowManual;
            if (pbWorkflowAssociation.AssociationData != null)
            {
                spWorkflowAssociation.AssociationData = pbWorkflowAssociation.AssociationData;
            }
            spWorkflowAssociation.AutoCleanupDays = pbWorkflowAssociation.AutoCleanupDays;
            spWorkflowAssociation.AutoStartChange = pbWorkflowAssociation.AutoStartChange;
            spWorkflowAssociation.AutoStartCreate = pbWorkflowAssociation.AutoStartCreate;
            spWorkflowAssociation.Description = pbWorkflowAssociation.Description;
            spWorkflowAssociation.HistoryListTitle = pbWorkflowAssociation.HistoryListTitle;
            spWorkflowAssociation.LockItem = pbWorkflowAssociation.LockItem;
            spWorkflowAssociation.MarkedForDelete = pbWorkflowAssociation.MarkedForDelete;
            spWorkflowAssociation.PermissionsManual = (SPBasePermissions)pbWorkflowAssociation.PermissionsManual;
            spWorkflowAssociation.TaskListTitle = pbWorkflowAssociation.TaskListTitle;
            spWorkflowAssociation.Enabled = pbWorkflowAssociation.Enabled;
        }

        #endregion

        #region Security Methods

        /// <summary>
        /// Adds one backup role assignment to a list, item or web. Nothing happens for a null
        /// member. A group member is found by name, or created through AddOrUpdateSPGroup. A user
        /// member must already be a site user, or the assignment is skipped. A principal that
        /// already has an assignment keeps it unchanged; the backup bindings are not merged into
        /// it.
        /// </summary>
        private void PopulateRoleAssignments(ISecurableObject spSecurableObject, SPWeb spWeb, InternalPBRoleAssignment pbRoleAssignment)
        {
            if (pbRoleAssignment.Member == null)
            {
                return;
            }

            SPPrincipal spPrincipal;
            if (pbRoleAssignment.Member is InternalPBGroup)
            {
                InternalPBGroup pbGroup = (InternalPBGroup)pbRoleAssignment.Member;
                try
                {
                    spPrincipal = spWeb.SiteGroups[pbGroup.Name];
                }
                catch
                {
                    if (AddOrUpdateSPGroup(pbGroup, spWeb))
                    {
                        spPrincipal = spWeb.SiteGroups[pbGroup.Name];
                    }
                    else
                    {
                        return;
                    }
                }
            }
            else
            {
                InternalPBUser pbUser = (InternalPBUser)pbRoleAssignment.Member;
                try
                {
                    spPrincipal = spWeb.SiteUsers[pbUser.LoginName];
                }
                catch (Exception)
                {
                    return;
                }
            }

            try
            {
                // GetAssignmentByPrincipal throws when the principal has no assignment. That throw
                // is what leads to the new assignment being built in the catch.
                spSecurableObject.RoleAssignments.GetAssignmentByPrincipal(spPrincipal);
            }
            catch (Exception)
            {
                // the principal has no assignment yet
                SPRoleAssignment spRoleAssignment = new SPRoleAssignment(spPrincipal);
                // Only role definitions that can be found on the web are bound, and binding
                // failures are ignored. For example, a backup assignment to "Contribute" and
                // "Custom" where only "Contribute" exists binds just that one.
                foreach (InternalPBRoleDefinition pbRoleDefinition in pbRoleAssignment.RoleDefinitionBindings)
                {
                    SPRoleDefinition spRoleDefinition = SPObjectFinder.GetSPRoleDefinition(spWeb, pbRoleDefinition);
                    if (spRoleDefinition != null)
                    {
                        try
                        {
                            spRoleAssignment.RoleDefinitionBindings.Add(spRoleDefinition);
                        }
                        catch
                        {
                            //swallow exception
                        }
                    }
                }
                // An assignment with no bindings left is not added, because it would grant
                // nothing.
                if (spRoleAssignment.RoleDefinitionBindings.Count > 0)
                {
                    spSecurableObject.RoleAssignments.Add(spRoleAssignment);
                }
            }
        }

        #endregion

        #region View Methods

        /// <summary>
        /// Copies the stored view settings and saves the view. Failures setting the mobile and
        /// paging options are ignored. A non-numeric StyleId makes int.Parse throw out of this
        /// method. View fields are only ever added, never removed. The content type is applied only
        /// when a type of that name exists on the list.
        /// </summary>
        private void PopulateSPView(SPView spView, InternalPBView internalPBView)
        {
            spView.Aggregations = internalPBView.Aggregations;
            if (!string.IsNullOrEmpty(internalPBView.AggregationStatus))
            {
                spView.AggregationsStatus = internalPBView.AggregationStatus;
            }
            spView.DefaultView = internalPBView.DefaultView;
            spView.DefaultViewForContentType = internalPBView.DefaultViewForContentType;
            spView.EditorModified = internalPBView.EditorModified;
            spView.Formats = internalPBView.Formats;
            spView.GroupByFooter = internalPBView.GroupByFooter;
            spView.GroupByHeader = internalPBView.GroupByHeader;
            spView.Hidden = internalPBView.Hidden;
            spView.IncludeRootFolder = internalPBView.IncludeRootFolder;
            spView.OpenApplicationExtension = internalPBView.OpenApplicationExtension;
            spView.Query = internalPBView.Query;
            spView.RowLimit = internalPBView.RowLimit;
            spView.RowLimitExceeded = internalPBView.RowLimitExceeded;
            spView.Scope = internalPBView.Scope;
            spView.Title = internalPBView.Title;
            spView.Toolbar = internalPBView.Toolbar;
            spView.ViewBody = internalPBView.ViewBody;
            spView.ViewData = internalPBView.ViewData;
            spView.ViewEmpty = internalPBView.ViewEmpty;
            spView.ViewFooter = internalPBView.ViewFooter;
            spView.ViewHeader = internalPBView.ViewHeader;
            try
            {
                spView.MobileView = internalPBView.MobileView;
                if (internalPBView.MobileView)
                {
                    // The mobile default flag is only copied when the view itself is a mobile
                    // view.
                    spView.MobileDefaultView = internalPBView.MobileDefaultView;
                }
            }
            catch
            {
                //swallow exception
            }
            try
            {
                spView.Paged = internalPBView.Paged;
            }
            catch
            {
                //swallow exception
            }
            if (internalPBView.StyleId != null)
            {
                SPViewStyleCollection spViewStyles = spView.ParentList.ParentWeb.ViewStyles;
                spView.ApplyStyle(spViewStyles.StyleByID(int.Parse(internalPBView.StyleId)));
            }

            // view fields
            foreach (string viewField in internalPBView.ViewFields)
            {
                // Empty names and fields already in the view are skipped, so running the restore
                // again adds nothing twice.
                if (!string.IsNullOrEmpty(viewField) && !spView.ViewFields.Exists(viewField))
                {
                    try
                    {
                        spView.ViewFields.Add(viewField);
                    }
                    catch (Exception ex)
                    {
                        string opMsg = String.Format(@"Could not add view field {0} to view {1} in list {2} because of: {3}", viewField, spView.Title, spView.ParentList.Title, ex);
                        OperationMessages.Add(opMsg);
                        Logger.Instance.Debug(opMsg, ex);
                    }
                }
            }

            if (internalPBView.ContentType != null)
            {
                SPContentType spContentType = SPObjectFinder.GetSPContentTypeByName(spView.ParentList.ContentTypes, internalPBView.ContentType.Name, false, null);
                if (spContentType != null)
                {
                    spView.ContentTypeId = spContentType.Id;
                }
            }

            spView.Update();
        }

        #endregion

        #region Navigation Methods

        /// <summary>
        /// Matches each stored node to an existing node with the same Url. Missing nodes are
        /// created right after the previous restored node, or first in the collection when there is
        /// none yet, so the stored order is kept. A node that fails to be created is skipped, and
        /// the next node is placed after the last one that worked.
        /// </summary>
        internal void PopulateSPNavigationNodeCollection(SPNavigationNodeCollection nodes, InternalPBNavigationNodeCollection internalPBNavigationNodes)
        {
            SPNavigationNode previousNode = null;
            foreach (InternalPBNavigationNode internalPBNavigationNode in internalPBNavigationNodes)
            {
                SPNavigationNode node = null;
                foreach (SPNavigationNode existingNode in nodes)
                {
                    if (existingNode.Url == internalPBNavigationNode.Url)
                    {
                        node = existingNode;
                        break;
                    }
                }
                if (node == null)
                {
                    node = CreateSPNavigationNode(internalPBNavigationNode, previousNode, nodes);
                }
                if (node != null)
                {
                    PopulateSPNavigationNode(node, internalPBNavigationNode);
                    previousNode = node;
                }
            }
        }

        /// <summary>
        /// Builds the node URL and inserts the node. A server-relative RelativeUrl is joined to the
        /// web's ServerRelativeUrl, and double slashes are collapsed. For example, "/sites/a/" +
        /// "/Lists/Tasks" gives "/sites/a/Lists/Tasks", and "/" + "/Pages" gives "/Pages". Returns
        /// null after recording a message when the insert fails.
        /// </summary>
        internal SPNavigationNode CreateSPNavigationNode(InternalPBNavigationNode internalPBNavigationNode, SPNavigationNode previousNode, SPNavigationNodeCollection nodes)
        {
            string nodeUrl;
            if (string.IsNullOrEmpty(internalPBNavigationNode.RelativeUrl))
            {
                nodeUrl = internalPBNavigationNode.Url;
            }
            else
            {
                nodeUrl = (nodes.Navigation.Web.ServerRelativeUrl + internalPBNavigationNode.RelativeUrl).Replace("//", "/");
            }
            SPNavigationNode node = new SPNavigationNode(internalPBNavigationNode.Title, nodeUrl, internalPBNavigationNode.IsExternal);
            try
            {
                if (previousNode == null)
                {
                    return nodes.AddAsFirst(node);
                }
                return nodes.Add(node, previousNode);
            }
            catch (Exception ex)
            {
                string opMsg = String.Format(@"Unable to create navigation node {0} ({1}) to node collection {2} ({3}) because of: {4}", node.Title, node.Url, nodes.Parent.Title, nodes.Parent.Url, ex.Message);
                OperationMessages.Add(opMsg);
                Logger.Instance.Debug(opMsg, ex);
                return null;
            }
        }

        /// <summary>
        /// Refreshes title, URL and visibility, then recurses into the children with
        /// PopulateSPNavigationNodeCollection. Visibility is only set when the backup holds a
        /// value. A failure is recorded, and the node's children are then not restored.
        /// </summary>
        internal void PopulateSPNavigationNode(SPNavigationNode node, InternalPBNavigationNode internalPBNavigationNode)
        {
            if (internalPBNavigationNode != null)
            {
                try
                {
                    node.Title = internalPBNavigationNode.Title;
                    if (string.IsNullOrEmpty(internalPBNavigationNode.RelativeUrl))
                    {
                        node.Url = internalPBNavigationNode.Url;
                    }
                    else
                    {
                        node.Url = (node.Navigation.Web.ServerRelativeUrl + internalPBNavigationNode.RelativeUrl).Replace("//", "/");
                    }
                    if (internalPBNavigationNode.IsVisible.HasValue)
                    {
                        node.IsVisible = internalPBNavigationNode.IsVisible.Value;
                    }
                    PopulateSPNavigationNodeCollection(node.Children, internalPBNavigationNode.Children);
                }
                catch (Exception ex)
                {
                    string opMsg = String.Format(@"Unable to populate navigation node {0} ({1}) to node collection {2} ({3}) because of: {4}", node.Title, node.Url, node.Parent.Title, node.Parent.Url, ex.Message);
                    OperationMessages.Add(opMsg);
                    Logger.Instance.Debug(opMsg, ex);
                }
            }
        }

        #endregion
                
        #region Site Methods

        internal static SPSite CreateSPSite(SPWebApplication spWebApp, InternalPBSite internalPBSite)
        {
            return null;
        }
        
        /// <summary>
        /// Only acts with overwrite. It activates stored features the site collection does not have
        /// yet, copies the portal and syndication settings, and applies the stored quota.
        /// </summary>
        internal void PopulateSPSite(SPSite spSite, InternalPBSite pbSite, bool overwrite)
        {
            if (overwrite)
            {
                Logger.Instance.Debug(String.Format(@"Populating site collection {0}", pbSite.Name));

                // enable site collection features
                foreach (InternalPBFeature feature in pbSite.Features)
                {
                    // Features already active are left alone. An activation that fails is
                    // recorded, and the other features are still tried.
                    if (spSite.Features[feature.Id] == null)
                    {
                        try
                        {
                            spSite.Features.Add(feature.Id);
                        }
                        catch (Exception ex)
                        {
                            string opMsg = String.Format(@"Could not activate feature {0} on site collection {1} because of: {2}", feature.DisplayName, pbSite.Name, ex.Message);
                            OperationMessages.Add(opMsg);
                            Logger.Instance.Debug(opMsg, ex);
                        }
                    }
                }

                // properties
                spSite.PortalName = pbSite.PortalName;
                spSite.PortalUrl = pbSite.PortalUrl;
                spSite.SyndicationEnabled = pbSite.SyndicationEnabled;

                // metric settings
                if (pbSite.Quota.QuotaId != 0)
                {
                    SPQuotaTemplate spQuotaTemplate = SPWebService.ContentService.QuotaTemplates[pbSite.Quota.QuotaTemplateName];
                    bool isNewQuotaTemplate = spQuotaTemplate == null;
                    if (isNewQuotaTemplate)
                    {
                        spQuotaTemplate = new SPQuotaTemplate();
                        spQuotaTemplate.Name = pbSite.Quota.QuotaTemplateName;
                    }
                    spQuotaTemplate.InvitedUserMaximumLevel = pbSite.Quota.InvitedUserMaximumLevel;
                    spQuotaTemplate.StorageMaximumLevel = pbSite.Quota.StorageMaximumLevel;
                    spQuotaTemplate.StorageWarningLevel = pbSite.Quota.StorageWarningLevel;
                    if (isNewQuotaTemplate)
                    {
                        // Only a newly created template is added to the content service. An
                        // existing template is changed in place and then assigned to the site.
                        SPWebService.ContentService.QuotaTemplates.Add(spQuotaTemplate);
                    }
                    spSite.Quota = spQuotaTemplate;
                }
                else
                {
                    SPQuota spQuota = spSite.Quota;
                    spQuota.InvitedUserMaximumLevel = pbSite.Quota.InvitedUserMaximumLevel;
                    spQuota.StorageMaximumLevel = pbSite.Quota.StorageMaximumLevel;
                    spQuota.StorageWarningLevel = pbSite.Quota.StorageWarningLevel;
                    spSite.Quota = spQuota;
                }
            }
        }

        #endregion

        #region Web Methods

        /// <summary>
        /// Creates a subweb under the given parent with the stored URL, title, description, locale
        /// and web template, without unique permissions. The using block disposes spParentWeb when
        /// this method returns, so callers must not use that parent web afterwards.
        /// </summary>
        internal static SPWeb CreateSPWeb(SPWeb spParentWeb, InternalPBWeb internalPBWeb)
        {
            Logger.Instance.Debug(String.Format(@"Creating web site {0}...", internalPBWeb.Name));
            using (spParentWeb)
            {
                return spParentWeb.Webs.Add(
                                internalPBWeb.GetSubwebUrl(),
                                internalPBWeb.Title,
                                internalPBWeb.Description,
                                (uint)internalPBWeb.Locale.LCID,
                                internalPBWeb.WebTemplateName,
                                false,
                                false);
            }
        }

        /// <summary>
        /// Restores one web. With overwrite, it first restores the web's settings and security:
        /// properties, regional settings, features, fields, users, groups, role definitions and
        /// assignments, event receivers and content types. It then always restores the root folder
        /// and all lists, in two phases. With overwrite, alerts and the theme follow. listItemTable
        /// collects backup item ids across all lists of the web, and item alerts read it at the
        /// end.
        /// </summary>
        internal void PopulateSPWeb(SPWeb spWeb, InternalPBWeb internalPBWeb, bool overwrite, Dictionary<Guid, Guid> listItemTable)
        {
            if (overwrite)
            {
                Logger.Instance.Debug(String.Format(@"Populating web site {0}", internalPBWeb.Name));

                // set web properties
                spWeb.AllowAutomaticASPXPageIndexing = internalPBWeb.AllowAutomaticASPXPageIndexing;
                // Only property bag keys the web lacks are added; existing values are kept.
                foreach (DictionaryEntry entry in internalPBWeb.AllProperties)
                {
                    if (!spWeb.AllProperties.ContainsKey(entry.Key))
                        spWeb.AllProperties.Add(entry.Key, entry.Value);
                }
                spWeb.AlternateCssUrl = internalPBWeb.AlternateCssUrl;
                spWeb.AlternateHeader = internalPBWeb.AlternateHeader;
                spWeb.ASPXPageIndexMode = internalPBWeb.AspxPageIndexMode;
                spWeb.CacheAllSchema = internalPBWeb.CacheAllSchema;
                spWeb.CurrencyLocaleID = internalPBWeb.CurrencyLocaleId;
                spWeb.Description = internalPBWeb.Description;
                spWeb.IncludeSupportingFolders = internalPBWeb.IncludeSupportingFolders;
                spWeb.NoCrawl = internalPBWeb.NoCrawl;
                spWeb.ParserEnabled = internalPBWeb.ParserEnabled;
                spWeb.PresenceEnabled = internalPBWeb.PresenceEnabled;
                spWeb.QuickLaunchEnabled = internalPBWeb.QuickLaunchEnabled;
                spWeb.SiteLogoDescription = internalPBWeb.SiteLogoDescription;
                spWeb.SyndicationEnabled = internalPBWeb.SyndicationEnabled;
                spWeb.Title = internalPBWeb.Title;
                spWeb.TreeViewEnabled = internalPBWeb.TreeViewEnabled;
                spWeb.SiteLogoUrl = internalPBWeb.SiteLogoUrl;
                

                // regional settings
                if (internalPBWeb.RegionalSettings != null)
                {
                    // A new regional settings object is filled from the backup, assigned to the
                    // web and saved at once with spWeb.Update.
                    SPRegionalSettings spRegionalSettings = new SPRegionalSettings(spWeb);
                    spRegionalSettings.LocaleId = internalPBWeb.RegionalSettings.LocaleId;
                    spRegionalSettings.AdjustHijriDays = internalPBWeb.RegionalSettings.AdjustHijriDays;
                    spRegionalSettings.CalendarType = internalPBWeb.RegionalSettings.CalendarType;
                    spRegionalSettings.AlternateCalendarType = internalPBWeb.RegionalSettings.AlternateCalendarType;
                    spRegionalSettings.Collation = internalPBWeb.RegionalSettings.Collation;
                    spRegionalSettings.FirstDayOfWeek = internalPBWeb.RegionalSettings.FirstDayOfWeek;
                    spRegionalSettings.FirstWeekOfYear = internalPBWeb.RegionalSettings.FirstWeekOfYear;
                    spRegionalSettings.ShowWeeks = internalPBWeb.RegionalSettings.ShowWeeks;
                    spRegionalSettings.Time24 = internalPBWeb.RegionalSettings.Time24;
                    spRegionalSettings.WorkDays = internalPBWeb.RegionalSettings.WorkDays;
                    spRegionalSettings.WorkDayEndHour = internalPBWeb.RegionalSettings.WorkDayEndHour;
                    spRegionalSettings.WorkDayStartHour = internalPBWeb.RegionalSettings.WorkDayStartHour;
                    spWeb.RegionalSettings = spRegionalSettings;
                    spWeb.Update();
                }
                

                // enable web features
                if (!spWeb.IsRootWeb)
                {
                    // Web features are only activated on subwebs. For the root web, this loop is
                    // skipped.
                    foreach (InternalPBFeature feature in internalPBWeb.Features)
                    {
                        if (spWeb.Features[feature.Id] == null)
                        {
                            try
                            {
                                spWeb.Features.Add(feature.Id);
                            }
                            catch (Exception ex)
                            {
                                string opMsg = String.Format(@"Could not activate feature {0} on web site {1} because of: {2}", feature.DisplayName, internalPBWeb.Name, ex.Message);
                                OperationMessages.Add(opMsg);
                                Logger.Instance.Debug(opMsg, ex);
                            }
                        }
                    }
                }
                
                // create each field in the web if it doesn't exist
                foreach (InternalPBField field in internalPBWeb.Fields)
                {
                    // Web fields are checked by internal name only, unlike list fields, which are
                    // also checked by display name.
                    if (!spWeb.Fields.ContainsField(field.InternalName))
                    {
                        try
                        {
                            spWeb.Fields.AddFieldAsXml(field.SchemaXml, false, SPAddFieldOptions.AddFieldInternalNameHint);
                        }
                        catch (Exception ex)
                        {
                            string opMsg = String.Format(@"Could not create field {0} in web site {1} because of: {2}", field.DisplayName, internalPBWeb.Name, ex.Message);
                            OperationMessages.Add(opMsg);
                            Logger.Instance.Debug(opMsg, ex);
                        }
                    }
                }
                
                // create each site user
                foreach (InternalPBUser pbUser in internalPBWeb.Users)
                {
                    // The system account login is skipped. Every other stored user is made sure to
                    // exist and given the stored email, name and notes.
                    if (!pbUser.LoginName.Equals(@"SHAREPOINT\system"))
                    {
                        try
                        {
                            SPUser spUser = spWeb.EnsureUser(pbUser.LoginName);
                            spUser.Email = pbUser.Email;
                            spUser.Name = pbUser.Name;
                            spUser.Notes = pbUser.Notes;

                            // only site collection root webs can have a site admin
                            if (spWeb.IsRootWeb)
                            {
                                spUser.IsSiteAdmin = pbUser.IsSiteAdmin;
                            }
                            spUser.Update();
                        }
                        catch (Exception ex)
                        {
                            string opMsg = String.Format(@"Could not add user {0} with login name {1} to web site {2} because of: ", pbUser.Name, pbUser.LoginName, spWeb.Name);
                            OperationMessages.Add(opMsg);
                            Logger.Instance.Debug(opMsg, ex);
                        }
                    }
                }
                
                // create each site group
                foreach (InternalPBGroup internalPBGroup in internalPBWeb.Groups)
                {
                    // Groups come after users because AddOrUpdateSPGroup adds members from the
                    // site users, which must exist by now.
                    AddOrUpdateSPGroup(internalPBGroup, spWeb);
                }
                
                // associate each (previously created) site group
                foreach (InternalPBGroup internalPBGroup in internalPBWeb.AssociatedGroups)
                {
                    // A group already associated with the web, matched by name, is skipped.
                    // Otherwise the site group is associated, and created first through
                    // AddOrUpdateSPGroup when the lookup throws.
                    bool found = false;
                    foreach (SPGroup spGroup in spWeb.AssociatedGroups)
                    {
                        if (spGroup.Name == internalPBGroup.Name)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        SPGroup spGroup;
                        try
                        {
                            spGroup = spWeb.SiteGroups[internalPBGroup.Name];
                            spWeb.AssociatedGroups.Add(spGroup);
                        }
                        catch
                        {
                            if (AddOrUpdateSPGroup(internalPBGroup, spWeb))
                            {
                                spGroup = spWeb.SiteGroups[internalPBGroup.Name];
                                spWeb.AssociatedGroups.Add(spGroup);
                            }
                        }
                    }
                }
                
                // create any unique role definitions
                if (internalPBWeb.HasUniqueRoleDefinitions)
                {
                    // Subwebs stop inheriting before their own role definitions are added; the
                    // root web already has its own. Definitions are created only when
                    // GetSPRoleDefinition finds none, so existing definitions keep their
                    // permissions. This runs before role assignments because those bind to
                    // definitions by lookup.
                    if (!spWeb.IsRootWeb)
                    {
                        spWeb.BreakRoleInheritance(true);
                    }
                    foreach (InternalPBRoleDefinition internalPBRoleDefinition in internalPBWeb.RoleDefinitions)
                    {
                        SPRoleDefinition spRoleDefinition = SPObjectFinder.GetSPRoleDefinition(spWeb, internalPBRoleDefinition);
                        if (spRoleDefinition == null)
                        {
                            spRoleDefinition = new SPRoleDefinition();
                            spRoleDefinition.BasePermissions = internalPBRoleDefinition.BasePermissions;
                            spRoleDefinition.Name = internalPBRoleDefinition.Name;
                            spRoleDefinition.Description = internalPBRoleDefinition.Description;
                            spRoleDefinition.Order = internalPBRoleDefinition.Order;
                            spWeb.RoleDefinitions.Add(spRoleDefinition);
                        }
                    }
                }
                
                // populate any role assignments
                if (internalPBWeb.HasUniqueRoleAssignments)
                {
                    // Unique assignments again need broken inheritance for subwebs. The anonymous
                    // state is copied, and a request access email that cannot be set is ignored.
                    if (!spWeb.IsRootWeb)
                    {
                        spWeb.BreakRoleInheritance(true);
                    }
                    spWeb.AnonymousState = internalPBWeb.AnonymousState;
                    try
                    {
                        spWeb.RequestAccessEmail = internalPBWeb.RequestAccessEmail;
                    }
                    catch
                    {
                        //swallow exception
                    }

                    // populate role assignments
                    foreach (InternalPBRoleAssignment internalPBRoleAssignment in internalPBWeb.RoleAssignments)
                    {
                        PopulateRoleAssignments(spWeb, spWeb, internalPBRoleAssignment);
                    }
                }

                foreach (InternalPBEventReceiverDefinition definition in internalPBWeb.EventReceivers)
                {
                    // Web event receivers are added only when no definition with the same id
                    // exists, and are filled from the backup.
                    if (!spWeb.EventReceivers.EventReceiverDefinitionExist(definition.Id))
                    {
                        PopulateSPEventReceiverDefinition(spWeb.EventReceivers.Add(), definition);
                    }
                }

                // restore web-level content types
                internalPBWeb.ContentTypes.SortIntoHierarchicalOrder();
                foreach (InternalPBContentType internalPBContentType in internalPBWeb.ContentTypes)
                {
                    Logger.Instance.Debug(string.Format(@"Restore: Content type {0} for web {1}", internalPBContentType.Name, internalPBWeb.Name));
                    SPContentType spContentType = SPObjectFinder.GetSPContentTypeByName(spWeb.ContentTypes, internalPBContentType.Name, false, null);
                    if (spContentType == null)
                    {
                        // The parent web is passed so that CreateSPContentType's lookup can also
                        // search there for a parent type that is not in this web's collection.
                        spContentType = CreateSPContentType(spWeb.ContentTypes, internalPBContentType, spWeb.ParentWeb);
                    }
                    if (spContentType != null)
                    {
                        try
                        {
                            PopulateSPContentType(spContentType, internalPBContentType);
                        }
                        catch (Exception ex)
                        {
                            string opMsg = string.Format(@"Could not populate content type {0} for web {1} because of: {2}", internalPBContentType.Name, internalPBWeb.Name, ex.Message);
                            OperationMessages.Add(opMsg);
                            Logger.Instance.Debug(opMsg, ex);
                        }
                    }
                }
            }

            // The root folder is restored after content types, so folders can use restored types
            // in their content type order.
            PopulateSPFolder(spWeb.RootFolder, internalPBWeb.RootFolder, overwrite);

            // restore foldered item structure from the web's root folder - differs for each list!
            Dictionary<Guid, InternalPBList> pbListsDictionary = new Dictionary<Guid, InternalPBList>(internalPBWeb.Lists.Count);
            foreach (Guid pbListGuid in internalPBWeb.Lists)
            {
                // Every list catalog is read up front and kept, because the second list phase and
                // the alert restore below both need them.
                InternalPBList pbList = (InternalPBList) PartialBackupSetHelper.ReadFullCatalogFile(restoreEngine, this, restoreEngine.RestoreConfig.BackupSetDirectory, pbListGuid);
                pbListsDictionary.Add(pbListGuid, pbList);
            }
            Dictionary<Guid, Guid> spListToPBList = new Dictionary<Guid, Guid>(internalPBWeb.Lists.Count);
            foreach (Guid pbListGuid in internalPBWeb.Lists)
            {
                InternalPBList pbList = pbListsDictionary[pbListGuid];
                // First phase: every list is found or created, then populated. A list that
                // CreateSPList cannot create is left out of the second phase. Finishing all lists
                // first means a workflow association can find its task and history lists by title
                // regardless of list order.
                SPList spList = SPObjectFinder.GetSPList(spWeb, pbList);
                if (spList == null)
                {
                    spList = CreateSPList(spWeb, pbList);
                }
                if (spList != null)
                {
                    PopulateSPList(spList, pbList, internalPBWeb, overwrite);
                    spListToPBList.Add(spList.ID, pbList.Id);
                }
            }
            // Second phase: dependent objects and items are restored for each list handled above.
            // The list is fetched again from the web by its catalog object.
            foreach (KeyValuePair<Guid, Guid> keyValuePair in spListToPBList)
            {
                Guid pbListGuid = keyValuePair.Value;
                InternalPBList pbList = pbListsDictionary[pbListGuid];
                SPList spList = SPObjectFinder.GetSPList(spWeb, pbList);
                PopulateSPListDependentObjects(spList, pbList, internalPBWeb, overwrite, listItemTable);
            }

            // update the web
            spWeb.Update();

            // restore alerts after all data is in place to assign them to
            if (overwrite)
            {
                // Alerts come last so their lists and items exist. An alert already present under
                // the stored id is left unchanged. Only a lookup that throws SPException leads to
                // a new alert being built from the backup.
                foreach (InternalPBAlert internalPBAlert in internalPBWeb.Alerts)
                {
                    try
                    {
                        SPAlert spAlert = spWeb.Alerts[internalPBAlert.Id];
                    }
                    catch (SPException)
                    {
                        SPAlert spAlert = spWeb.Alerts.Add();
                        spAlert.AlertType = internalPBAlert.AlertType;
                        if (internalPBAlert.AlertType == SPAlertType.List ||
                            internalPBAlert.AlertType == SPAlertType.Item)
                        {
                            // List and item alerts need their list's catalog from this web. When
                            // the list itself cannot be found, this alert is abandoned without
                            // being saved.
                            InternalPBList pbAlertList = pbListsDictionary[internalPBAlert.ListId];
                            SPList spAlertList = SPObjectFinder.GetSPList(spWeb, pbAlertList);
                            if (spAlertList == null)
                            {
                                Logger.Instance.Debug(string.Format(@"Could not find list {0} to associate with alert {1}", pbAlertList.Name, internalPBAlert.Name));
                                continue;
                            }
                            if (internalPBAlert.AlertType == SPAlertType.List)
                            {
                                spAlert.List = spAlertList;
                                spAlert.AlertTemplate = spAlertList.AlertTemplate;
                            }
                            else if (internalPBAlert.AlertType == SPAlertType.Item)
                            {
                                // Item alerts are re-pointed through listItemTable. An item
                                // without a mapping is logged, and the alert is still saved
                                // without an item.
                                InternalPBListItem pbAlertListItem = pbAlertList.GetInternalPBListItemObject(internalPBAlert.ItemId, false);
                                try
                                {
                                    if (listItemTable.ContainsKey(pbAlertListItem.Id))
                                    {
                                        SPListItem spAlertListItem = spAlertList.GetItemByUniqueId(listItemTable[pbAlertListItem.Id]);
                                        spAlert.Item = spAlertListItem;
                                    }
                                    else
                                    {
                                        Logger.Instance.Debug(string.Format(@"Could not add alert {0} because item {1} could not be found in the list item remapping table.", internalPBAlert.Name, internalPBAlert.Id));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Instance.Debug(string.Format(@"Could not associate item {0} with alert {1} because of: {2}", pbAlertListItem.Name, internalPBAlert.Name, ex.Message), ex);
                                }
                            }
                        }
                        else if (internalPBAlert.AlertType == SPAlertType.Custom)
                        {
                            spAlert.MatchId = internalPBAlert.MatchId;
                        }
                        spAlert.AlertFrequency = internalPBAlert.AlertFrequency;
                        // The alert time is only copied for alerts that are not immediate.
                        if (internalPBAlert.AlertFrequency != SPAlertFrequency.Immediate)
                        {
                            spAlert.AlertTime = internalPBAlert.AlertTime;
                        }
                        spAlert.AlwaysNotify = internalPBAlert.AlwaysNotify;
                        spAlert.DynamicRecipient = internalPBAlert.DynamicRecipient;
                        spAlert.EventType = internalPBAlert.EventType;
                        spAlert.EventTypeBitmask = internalPBAlert.EventTypeBitmask;
                        spAlert.Filter = internalPBAlert.Filter;
                        spAlert.Status = internalPBAlert.Status;
                        spAlert.Title = internalPBAlert.Title;
                        try
                        {
                            // The alert's user must appear among the web's backup users as a user,
                            // not a group. Either failure is thrown and caught right away, so the
                            // alert is still saved, just without the stored user.
                            if (!internalPBWeb.Users.ContainsKey(internalPBAlert.UserId))
                            {
                                throw new PBException(string.Format(@"User with id of {0} not found within the backup set users collection.", internalPBAlert.UserId));
                            }
                            InternalPBUser pbUser = internalPBWeb.Users[internalPBAlert.UserId] as InternalPBUser;
                            if (pbUser == null)
                            {
                                throw new PBException(string.Format(@"User with id of {0} is of invalid type {1}", internalPBAlert.UserId, internalPBWeb.Users[internalPBAlert.UserId].GetType().Name));
                            }
                            spAlert.User = spWeb.SiteUsers[pbUser.LoginName];
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Debug(string.Format(@"Could not set user on alert {0} on web site {1} because of: ", spAlert.Title, spWeb.Name), ex);
                        }
                        foreach (DictionaryEntry entry in internalPBAlert.Properties)
                        {
                            try
                            {
                                string propertyName = (string)entry.Key;
                                string propertyValue = (string)entry.Value;
                                // Existing alert properties are overwritten and new ones added. A
                                // value that is not a string, or any other failure, is recorded
                                // and skipped.
                                if (spAlert.Properties.ContainsKey(propertyName))
                                {
                                    spAlert.Properties[propertyName] = propertyValue;
                                }
                                else
                                {
                                    spAlert.Properties.Add(propertyName, propertyValue);
                                }
                            }
                            catch (Exception ex)
                            {
                                string opMsg = String.Format(@"Alert property {0} value {1} could not be added to alert {2} because of: {3}", entry.Key, entry.Value, internalPBAlert.Name, ex.Message);
                                OperationMessages.Add(opMsg);
                                Logger.Instance.Debug(opMsg, ex);
                            }
                        }
                        try
                        {
                            spAlert.Update();
                        }
                        catch (Exception ex)
                        {
                            string opMsg = String.Format(@"Could not set alert {0} on web site {1} because of: {2}", internalPBAlert.Name, spWeb.Name, ex.Message);
                            OperationMessages.Add(opMsg);
                            Logger.Instance.Debug(opMsg, ex);
                        }
                    }
                }

                // The theme is applied only with overwrite, after all alerts have been handled.
                spWeb.ApplyTheme(internalPBWeb.Theme);
            }

            // update the web
            spWeb.Update();
            

            // reverts uncheckedout item states left over in the system from the deserialization step
            try
            {
                // Any exception from this call is swallowed, so it cannot undo or interrupt the
                // restore of this web.
                spWeb.RevertAllDocumentContentStreams();
            } catch { }
        }
        
        #endregion
    }
}
