/*
 * Restores backed-up SharePoint site collections, webs, lists and folders into their original
 * locations, creating any that no longer exist and otherwise updating them according to
 * RestoreConfig.Overwrite. Each entry point reads the object's catalog file from the backup set
 * directory and passes it to an SPObjectBuilder. The spSite and spWeb fields are shared between
 * calls and methods. RestoreSiteCollection leaves spSite open while it restores the root web, and
 * RestoreWebSite calls itself for each child web. Every SPObjectBuilder is created per call and
 * disposed when that call ends.
 */
using System;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Melretro.Dorvetro.Service.Backup.Partial.Restore
{
    internal sealed class InPlaceRestore : RestoreTypeBase
    {
        internal InPlaceRestore(PartialRestoreEngine restoreEngine) : base(restoreEngine)
        { }

        internal override void RestoreSiteCollection(BackupSetPBSite pbSite)
        {
            // The full catalog for the site collection is read before the live site is looked up,
            // so a new site can be built from it if needed.
            InternalPBSite internalSPSite = (InternalPBSite)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, RestoreConfig.BackupSetDirectory, pbSite.Id);
            using (spSite = SPObjectFinder.GetSPSite(pbSite.Id, pbSite.Url))
            {
                using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
                {
                    // A site whose root web does not exist is treated the same as a missing site.
                    if (spSite == null || !spSite.RootWeb.Exists)
                    { // site collection does not exist
                        SPWebApplication webApplication;
                        webApplication = SPObjectFinder.GetSPWebApplication(pbSite.WebApplicationId);
                        // The new site is created in the web application recorded in the backup
                        // and populated with overwrite true, because no existing content needs
                        // protecting.
                        spSite = SPObjectBuilder.CreateSPSite(webApplication, internalSPSite);
                        spBuilder.PopulateSPSite(spSite, internalSPSite, true);
                    }
                    else
                    { // site collection exists
                        // For an existing site, the user's Overwrite setting decides whether
                        // current properties are replaced.
                        spBuilder.PopulateSPSite(spSite, internalSPSite, RestoreConfig.Overwrite);                    
                    }
                }
                // This runs after the builder is disposed but inside the using, so RestoreWebSite
                // finds spSite already set and reuses it instead of looking the site up again.
                RestoreWebSite(pbSite.RootWeb);
            }
        }

        internal override void RestoreWebSite(Guid pbWebId)
        {
            using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
            {
                InternalPBWeb internalSPWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbWebId);
                // When called directly rather than from RestoreSiteCollection, spSite is opened by
                // the site id stored in the web's catalog, and the restore fails if that site is
                // gone.
                if (spSite == null)
                {
                    spSite = SPObjectFinder.GetSPSite(internalSPWeb.Site);
                    if (spSite == null)
                        throw new PBException(string.Format(BackupServiceResources.Exception_SiteCollectionDoesNotExist, internalSPWeb.Site));
                }

                // Any web still held from an earlier call is released before spWeb is reassigned.
                DisposeSPWeb();

                spWeb = spSite.OpenWeb(internalSPWeb.ServerRelativeUrl);
                // The result is kept because it later decides whether default navigation nodes
                // must be cleared.
                bool webSiteDoesNotExist = spWeb == null || !spWeb.Exists;
                if (webSiteDoesNotExist)
                { // web site does not exist
                    // A missing web can only be created under an existing parent, so the parent
                    // URL is opened first and the restore fails if the parent is absent.
                    using (SPWeb parentWeb = spSite.OpenWeb(internalSPWeb.GetParentUrl()))
                    {
                        if (parentWeb == null || !parentWeb.Exists)
                        {
                            throw new PBException(string.Format(BackupServiceResources.Exception_WebSiteDoesNotExist, internalSPWeb.GetParentUrl()));
                        }
                        using (spWeb = SPObjectBuilder.CreateSPWeb(parentWeb, internalSPWeb))
                        {
                            // A newly created web is always populated with overwrite true, and the
                            // shared listItemTable is passed on to the builder.
                            spBuilder.PopulateSPWeb(spWeb, internalSPWeb, true, listItemTable);
                            foreach (Guid subPBWebId in internalSPWeb.Webs)
                            {
                                // Child webs are restored depth-first. Each recursive call
                                // reassigns spWeb, so after this loop the field no longer refers
                                // to this web.
                                RestoreWebSite(subPBWebId);
                            }
                        }
                    }
                }
                else
                { // site web exist
                    using (spWeb)
                    {
                        // An existing web follows the Overwrite setting, and its children are
                        // restored the same way as for a new web.
                        spBuilder.PopulateSPWeb(spWeb, internalSPWeb, RestoreConfig.Overwrite, listItemTable);
                        foreach (Guid subPBWebId in internalSPWeb.Webs)
                        {
                            RestoreWebSite(subPBWebId);
                        }
                    }                    
                }
                // The field is reopened after the children have replaced it, and the navigation
                // fixes below work on the object opened here.
                DisposeSPWeb();
                // reopen spWeb to reflect the changes
                spWeb = spSite.OpenWeb(internalSPWeb.ServerRelativeUrl);

                // fix the navigation nodes
                if (webSiteDoesNotExist)
                { // newly created WebSite
                    // delete the quick launch and top navigation nodes before restoring the node collections
                    if (spWeb.Navigation.QuickLaunch != null)
                    {
                        // Index 0 is deleted until the count reaches zero, because every deletion
                        // shifts the remaining nodes down. The default nodes of a new web are
                        // removed so they do not sit beside the restored ones.
                        while (spWeb.Navigation.QuickLaunch.Count > 0)
                        {
                            spWeb.Navigation.QuickLaunch.Delete(spWeb.Navigation.QuickLaunch[0]);
                        }
                    }

                    if (spWeb.Navigation.TopNavigationBar != null)
                    {
                        while (spWeb.Navigation.TopNavigationBar.Count > 0)
                        {
                            spWeb.Navigation.TopNavigationBar.Delete(spWeb.Navigation.TopNavigationBar[0]);
                        }
                    }
                }

                // UseShared is set before the collections are populated because it controls
                // whether this web keeps its own top navigation bar.
                spWeb.Navigation.UseShared = internalSPWeb.Navigation.UseShared;

                // Home and the quick launch are always restored, whether or not the top bar is
                // shared.
                spBuilder.PopulateSPNavigationNode(spWeb.Navigation.Home, internalSPWeb.Navigation.Home);
                spBuilder.PopulateSPNavigationNodeCollection(spWeb.Navigation.QuickLaunch, internalSPWeb.Navigation.QuickLaunch);
                if (!internalSPWeb.Navigation.UseShared)
                {
                    // The top navigation bar is restored only when the web does not use the
                    // parent's shared bar.
                    spBuilder.PopulateSPNavigationNodeCollection(spWeb.Navigation.TopNavigationBar, internalSPWeb.Navigation.TopNavigationBar);
                }
            }
        }

        /// <summary>
        /// Only selected objects inside an existing web are restored here. GetTargetSPWeb throws if
        /// the web is missing instead of creating it, and the walk itself is done by
        /// RecurseWebSiteObjects.
        /// </summary>
        internal override void RecurseWebSite(BackupSetPBWeb pbWeb)
        {
            using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
            {           
                InternalPBWeb internalPBWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbWeb.Id);
                GetTargetSPWeb(internalPBWeb);

                // recursively restore Web Site object tree
                RecurseWebSiteObjects(spBuilder, pbWeb, internalPBWeb);
            }
        }

        internal override void RestoreList(Guid pbListId)
        {
            using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
            {
                // Both the list catalog and its parent web catalog are read, because list
                // population needs the web's data as well.
                InternalPBList pbList = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbListId);
                InternalPBWeb internalParentWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbList.ParentWeb);
                GetTargetSPWeb(internalParentWeb);

                // restore list to existing Web Site
                SPList spList;
                bool overwrite;

                // The live list is looked up in the web that GetTargetSPWeb just opened.
                spList = SPObjectFinder.GetSPList(spWeb, pbList);
                if (spList == null)
                {
                    // list does not exist
                    spList = SPObjectBuilder.CreateSPList(spWeb, pbList);
                    // If list creation yields null, the method returns without restoring the list
                    // or its dependent objects.
                    if (spList == null)
                        return;

                    // A freshly created list always takes every restored property.
                    overwrite = true;               
                    spBuilder.PopulateSPList(spList, pbList, internalParentWeb, overwrite);
                }
                else
                {    // list already exists
                    if (spList.Hidden)
                    {
                        // Existing hidden lists are logged and skipped entirely, including their
                        // dependent objects.
                        Logger.Instance.Debug(string.Format("Cannot restore hidden list {0}; skipping this list", spList.Title));
                        return;
                    }                  
                    overwrite = RestoreConfig.Overwrite;
                    // configure list properties
                    spBuilder.PopulateSPList(spList, pbList, internalParentWeb, overwrite); 
                }
                // Dependent objects are restored with the same overwrite flag chosen for the list:
                // true for a new list, otherwise the Overwrite setting.
                spBuilder.PopulateSPListDependentObjects(spList, pbList, internalParentWeb, overwrite, listItemTable);               
            }
        }

        internal override void RecurseList(BackupSetPBList pbList)
        {
            using (SPObjectBuilder spBuilder = new SPObjectBuilder(RestoreEngine))
            {
                InternalPBList internalPBList = (InternalPBList)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, pbList.Id);
                InternalPBWeb internalSPWeb = (InternalPBWeb)PartialBackupSetHelper.ReadFullCatalogFile(RestoreEngine, spBuilder, RestoreConfig.BackupSetDirectory, internalPBList.ParentWeb);

                GetTargetSPWeb(internalSPWeb);

                // recursively restore list objects
                RecurseListObjects(spBuilder, pbList, internalSPWeb, internalPBList);
            }
        }

        /// <summary>
        /// Selected files are restored into spFolder, and selected subfolders are restored whole
        /// through RestoreFolder.
        /// </summary>
        protected override void RecurseFolder(SPObjectBuilder spBuilder, SPFolder spFolder, BackupSetPBFolder pbFolder, InternalPBWeb internalPBWeb, InternalPBList internalPBList, InternalPBFolder internalPBFolder)
        {
            foreach (BackupSetPBFile pbFile in pbFolder.Files)
            {
                if (pbFile.Selected == true)
                {
                    InternalPBFile internalPBFile = internalPBFolder.GetInternalPBFileObject(pbFile.Id);
                    RestoreFile(spBuilder, spFolder, internalPBFile, internalPBFolder.FileDataStream);
                }
            }

            foreach (BackupSetPBFolder subPBFolder in pbFolder.SubFolders)
            {
                InternalPBFolder internalSubPBFolder = internalPBFolder.SubFolders[subPBFolder.Id];
                if (subPBFolder.Selected == true)
                {
                    RestoreFolder(spBuilder, spFolder, internalSubPBFolder);
                }
                else
                {
                    // An unselected subfolder is only descended into if it already exists live.
                    // When it is absent, any selected items below it are skipped.
                    SPFolder spSubFolder = SPObjectFinder.GetSPFolder(spFolder, internalSubPBFolder);                    
                    if (spSubFolder == null)
                        continue;

                    RecurseFolder(spBuilder, spSubFolder, subPBFolder, internalPBWeb, internalPBList, internalSubPBFolder);
                }
            }            
        }

        /// <summary>
        /// spSite is opened lazily from the web's site id and absolute URL and then reused. spWeb
        /// is always replaced, and a missing web raises PBException rather than being created.
        /// </summary>
        private void GetTargetSPWeb (InternalPBWeb pbWeb)
        {
            if (spSite == null)
            {
                spSite = SPObjectFinder.GetSPSite(pbWeb.Site, pbWeb.AbsoluteUrl);
                if (spSite == null)
                    throw new PBException (string.Format (BackupServiceResources.Exception_SiteCollectionDoesNotExist, pbWeb.Site));
            }

            DisposeSPWeb();
            spWeb = spSite.OpenWeb(pbWeb.ServerRelativeUrl);   
            if (spWeb == null || !spWeb.Exists)
                throw new PBException(string.Format(BackupServiceResources.Exception_WebSiteDoesNotExist, pbWeb.Name));                          
        }

        /// <summary>
        /// Unlike RestoreList, this method never creates a list and throws PBException if the list
        /// is not found.
        /// </summary>
        protected override SPList GetTargetSPList(BackupSetPBList pbList)
        {
            SPList spList  = SPObjectFinder.GetSPList(spWeb, pbList);
            if (spList == null)
                throw new PBException(string.Format(BackupServiceResources.Exception_ListDoesNotExist, pbList.Name));
            return spList;
        }
    }
}
