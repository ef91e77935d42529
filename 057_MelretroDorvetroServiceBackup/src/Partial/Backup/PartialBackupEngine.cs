namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;
    using Melretro.Dorvetro.Shared;
    using Melretro.Dorvetro.Shared.Partial;
    using Melretro.Dorvetro.Shared.SPWrappers;
    using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
    using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
    using Melretro.Dorvetro.Shared.SPWrappers.Live;
    using Lucene.Net.Analysis.Standard;
    using Lucene.Net.Index;
    using Service.Backup.Partial.InternalSPWrappers;
    using Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
    using UpgradeObjects.Internal;
    using UpgradeObjects.Lightweight;
    using UpgradeObjects.Service;

    /// <summary>
    /// Provides SharePoint content enumeration and backup to disk as a backup
    /// set.
    /// </summary>
    public sealed class PartialBackupEngine : PartialEngineBase
    {
        #region Instance variables

        /// <summary>
        /// The writer for the search index of the backup set.
        /// </summary>
        private IndexWriter indexWriter;

        /// <summary>
        /// Whether we found any selected objects in the backup request.
        /// </summary>
        private bool selectedObject;

        /// <summary>
        /// The live object trees from the backup selection.  This is where the
        /// content to backup comes from.
        /// </summary>
        public PBSerializedObjectList<LivePBWebApplication> ObjectTrees { get; set; }

        /// <summary>
        /// The catalog id of the backup set we are backing up.
        /// </summary>
        public Guid RequestBackupSetGuid { get; set; }

        /// <summary>
        /// The catalog root of the backup set we are backing up.
        /// </summary>
        public string RequestBackupSetRoot { get; set; }

        /// <summary>
        /// The lightweight catalog that corresponds to our backup set. We copy some
        /// information from here that is not available anywhere else.
        /// </summary>
        public Dictionary<Guid, UpgradePBSerializedObject> LightweightObjects { get; set; }

        /// <summary>
        /// The configured export service.  We use this to grab objects from SharePoint.
        /// </summary>
        public IBackupSetExport ExportService { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PartialBackupEngine"/> class.
        /// </summary>
        /// <param name="requestBackupSetGuid">
        /// The 'id' of the backup set that we are working towards.
        /// </param>
        /// <param name="requestBackupSetRoot">
        /// The 'root' of the backup set that we are working towards.
        /// </param>
        /// <param name="backupSetDirectory">
        /// The set directory.
        /// </param>
        /// <param name="lightweightObjects">
        /// The lightweight objects.
        /// </param>
        /// <param name="webApps">
        /// The web apps.
        /// </param>
        /// <param name="exportService">
        /// The export service.
        /// </param>
        public PartialBackupEngine(
            Guid requestBackupSetGuid,
            string requestBackupSetRoot,
            string backupSetDirectory,
            Dictionary<Guid, UpgradePBSerializedObject> lightweightObjects,
            List<UpgradePBWebApplication> webApps,
            IBackupSetExport exportService)
            : base(Path.Combine(backupSetDirectory, requestBackupSetGuid.ToString()))
        {
            this.ConstructIndex();

            this.RequestBackupSetGuid = requestBackupSetGuid;
            this.RequestBackupSetRoot = requestBackupSetRoot;

            this.LightweightObjects = lightweightObjects;

            // Convert the UpgradePBWebApplication objects into LivePBWebApplication objects
            // and prune them.
            this.ObjectTrees = new PBSerializedObjectList<LivePBWebApplication>(webApps.Count);
            foreach (UpgradePBWebApplication w in webApps)
            {
                LivePBWebApplication webApp = new LivePBWebApplication(w);

                try
                {
                    LivePBObjectHelper.PruneTopLevelObject(webApp);
                }
                catch (Exception)
                {
                    continue;
                }

                this.ObjectTrees.Add(webApp);
            }

            this.ExportService = exportService;
        }

        internal PartialBackupEngine(PartialBackupOperation backupOperation) 
            : base(string.Empty)
        {            
        }
        
        #endregion

        #region Public methods
        
        /// <summary>
        /// This method backs up objects that were selected in the user interface.
        /// </summary>
        public void BackupSelectedObjects()
        {
            try
            {
                foreach (LivePBWebApplication webApp in this.ObjectTrees)
                {
                    foreach (LivePBSite site in webApp.Sites)
                    {
                        if (site.Selected == true)
                        {
                            // Indicates that at least one PBObject was selected -- will be used
                            // to indicate errors
                            this.selectedObject = true;

                            // Fetch the internal and lightweight hierarchies
                            UpgradeInternalPBSite spSite = (UpgradeInternalPBSite)this.ExportService.GetInternalObject(
                                this.RequestBackupSetGuid,
                                this.RequestBackupSetRoot,
                                site.Id);
                            UpgradePBSite upPBSite = (UpgradePBSite)this.LightweightObjects[spSite.Id];

                            // Call backup site collection with the internal and lightweight root objects
                            this.BackupSiteCollection(
                                spSite,
                                upPBSite);
                        }
                        else
                        {
                            // We have to need to look for one or more child webs that are selected to backup
                            this.BackupSelectedWebs(site.RootWeb);
                        }
                    }
                }

                this.indexWriter.Optimize();
            }
            finally
            {
                // Dispose of the index writer
                this.indexWriter.Close();
            }
            
            // Write the backup set metadata file. Must be done after the index writer
            // is closed, because the metadata also includes the file size of the index
            // files. This can only be calculated when no files are open.
            this.WriteBackupSetMetadata();

            if (!this.selectedObject)
            {
                // No selected objects were found in the definition file
                throw new PBException(BackupServiceResources.Exception_NoObjectsSelectedForBackup);
            }
        }

        #endregion

        #region Private/internal methods

        /// <summary>
        /// Constructs the search index database.
        /// </summary>
        internal void ConstructIndex()
        {
            string indexDir = Path.Combine(this.BackupSetDirectory, BackupServiceResources.IndexDirectory);
            this.indexWriter = new IndexWriter(indexDir, new StandardAnalyzer(), true);
        }

        /// <summary>
        /// Archives the web site content.
        /// </summary>
        /// <param name="pbWeb">
        /// A live representation of a web.
        /// </param>
        private void BackupSelectedWebs(LivePBWeb pbWeb)
        {
            // Check if the web is selected with no selected children
            if (pbWeb.Selected == true)
            {
                // Indicates that at least one PBObject was selected -- will be used to 
                // indicate errors
                this.selectedObject = true;

                // Fetch the internal and lightweight hierarchies
                UpgradeInternalPBWeb spWeb = (UpgradeInternalPBWeb)this.ExportService.GetInternalObject(
                    this.RequestBackupSetGuid,
                    this.RequestBackupSetRoot,
                    pbWeb.Id);
                UpgradePBWeb upPBWeb = (UpgradePBWeb)this.LightweightObjects[pbWeb.Id];

                // Call backup web site with the internal and lightweight root objects
                this.BackupWebSite(spWeb, null, upPBWeb);
            }
            else
            {
                // We have to need to look for one or more child webs that are selected to backup
                foreach (LivePBWeb childWeb in pbWeb.Webs)
                {
                    this.BackupSelectedWebs(childWeb);
                }
            }            
        }

        /// <summary>
        /// Backups a SharePoint site Collection (SPSite).
        /// </summary>
        /// <param name="spSite">
        ///    A managed representation of the site.
        /// </param>
        /// <param name="upPBSite">
        ///    A lightweight representation of the site.
        /// </param>
        private void BackupSiteCollection(UpgradeInternalPBSite spSite, UpgradePBSite upPBSite)
        {
            Logger.Instance.Debug(string.Format("Backing up site collection {0}...", spSite.Url));

            Stopwatch watch = new Stopwatch();
            Logger.Instance.Debug(string.Format("Constructing full catalog for site collection {0}...", spSite.Url));
            InternalPBSite pbSite = new InternalPBSite(spSite);
                
            // Write the custom 'full' catalog object to disk
            Logger.Instance.Debug(string.Format("Writing full catalog to disk for site collection {0}...", spSite.Url));
            PartialBackupSetHelper.WriteCatalogFile(this.BackupSetDirectory, pbSite);

            watch.Start();

            Logger.Instance.Debug(string.Format("Constructing lightweight catalog for site collection {0}...", spSite.Url));
            // Construct a BackupSetPBSite object that represents the site and it's child objects
            BackupSetPBSite backupSetSite = BackupSetPBObjectFactory.ConstructBackupSetPBSite(
                spSite, 
                upPBSite.WebApplicationName, 
                upPBSite.SiteAdmins);

            watch.Stop();

            Logger.Instance.Debug(string.Format(
                "Elapsed time constructing lightweight catalog for site collection {0}: {1} ms", 
                spSite.Url, 
                watch.ElapsedMilliseconds));

            watch.Reset();

            watch.Start();
            // Write the lightweight 'catalog' object to disk
            Logger.Instance.Debug(string.Format("Writing lightweight catalog to disk for site collection {0}...", spSite.Url));
            PartialBackupSetHelper.WriteCatalogFile(this.BackupSetDirectory, backupSetSite);
            watch.Stop();

            Logger.Instance.Debug(string.Format(
                "Elapsed time writing lightweight catalog to disk for site collection {0}: {1} ms", 
                spSite.Url, 
                watch.ElapsedMilliseconds));

            watch.Reset();

            watch.Start();
            // Construct the search database.
            Logger.Instance.Debug(string.Format("Building search index for site collection {0}...", spSite.Url));
            backupSetSite.AddIndexDocuments(this.indexWriter, this.RequestBackupSetGuid, null);

            watch.Stop();

            Logger.Instance.Debug(string.Format(
                "Elapsed time building search index for site collection {0}: {1} ms", 
                spSite.Url, 
                watch.ElapsedMilliseconds));

            watch.Reset();

            // Call back to BackupWebSite for the root web
            UpgradeInternalPBWeb rootSpWeb = (UpgradeInternalPBWeb)this.ExportService.GetInternalObject(
                this.RequestBackupSetGuid,
                this.RequestBackupSetRoot,
                spSite.RootWeb);

            this.BackupWebSite(rootSpWeb, null, upPBSite.RootWeb);
        }

        /// <summary>
        /// Backups a SharePoint web.
        /// </summary>
        /// <param name="spWeb">
        /// A managed representation of the site.
        /// </param>
        /// <param name="parentInternalPBWeb">
        /// A handle to the parent internal web.
        /// </param>
        /// <param name="upPBWeb">
        /// A lightweight representation of the site.
        /// </param>
        private void BackupWebSite(UpgradeInternalPBWeb spWeb, InternalPBWeb parentInternalPBWeb, UpgradePBWeb upPBWeb)
        {
            Logger.Instance.Debug(string.Format(
                "Backing up web site {0} ({1})...",
                spWeb.Name,
                spWeb.Id));
            
            // Fill in the sub-web references
            foreach (UpgradePBWeb subWeb in upPBWeb.Webs)
            {
                spWeb.Webs.Add(subWeb.Id);
            }

            Stopwatch watch = new Stopwatch();
            watch.Start();
            Logger.Instance.Debug(string.Format(
                "Constructing full catalog for web site {0} ({1})...",
                spWeb.Name,
                spWeb.Id));
            InternalPBWeb pbWeb = new InternalPBWeb(spWeb);
            watch.Stop();
            Logger.Instance.Debug(string.Format(
                "Elapsed time constructing full catalog for web site {0} ({1}): {2} ms",
                spWeb.Name,
                spWeb.Id,
                watch.ElapsedMilliseconds));

            watch.Reset();

            InternalPBListList spLists = new InternalPBListList(spWeb.Lists.Count);
            foreach (UpgradeInternalPBList spList in spWeb.Lists)
            {
                // Construct the list hierarchy at the list level
                watch.Start();
                Logger.Instance.Debug(string.Format(
                    "Constructing full catalog for list {0} ({1})...",
                    spList.Title,
                    spList.Id));
                InternalPBList pbList = new InternalPBList(spList, pbWeb);
                
                // Add the list to the spLists collection
                spLists.Add(pbList);
                watch.Stop();
                Logger.Instance.Debug(string.Format(
                    "Elapsed time constructing full catalog for list {0} ({1}): {2} ms",
                    spList.Title,
                    spList.Id,
                    watch.ElapsedMilliseconds));

                watch.Reset();
            }

            // Construct the folder/file hierarchy for each list
            watch.Start();
            Logger.Instance.Debug(string.Format(
                "Processing folder/file hierarchy for web site {0} ({1})...",
                spWeb.Name,
                spWeb.Id));
            pbWeb.ProcessFolderHierarchy(this, spWeb, this.OperationMessages);
            watch.Stop();
            Logger.Instance.Debug(string.Format(
                "Elapsed time processing folder/file hierarchy for web site {0} ({1}): {2} ms",
                spWeb.Name,
                spWeb.Id,
                watch.ElapsedMilliseconds));

            watch.Reset();

            // Write the 'full' catalog to disk
            watch.Start();
            Logger.Instance.Debug(string.Format(
                "Writing full catalog for web site {0} ({1})...",
                spWeb.Name,
                spWeb.Id));
            PartialBackupSetHelper.WriteCatalogFile(this.BackupSetDirectory, pbWeb);
            watch.Stop();
            Logger.Instance.Debug(string.Format(
                "Elapsed time writing full catalog to disk for web site {0} ({1}): {2} ms",
                spWeb.Name,
                spWeb.Id,
                watch.ElapsedMilliseconds));

            watch.Reset();

            watch.Start();
            Logger.Instance.Debug(string.Format(
                "Constructing lightweight catalog for web site {0} ({1})...",
                spWeb.Name,
                spWeb.Id));
            // Construct a BackupSetPBWeb object that represents the web and it's child objects
            BackupSetPBWeb backupSetWeb = BackupSetPBObjectFactory.ConstructBackupSetPBWeb(
                spWeb,
                upPBWeb.SiteAdmins,
                upPBWeb.WebAdmins);
            watch.Stop();
            Logger.Instance.Debug(string.Format(
                "Elapsed time constructing lightweight catalog for web site {0} ({1}): {2} ms",
                spWeb.Name,
                spWeb.Id,
                watch.ElapsedMilliseconds));

            watch.Reset();

            watch.Start();
            // Write the lightweight 'catalog' object to disk
            Logger.Instance.Debug(string.Format(
                "Writing lightweight catalog for web site {0} ({1})...",
                spWeb.Name,
                spWeb.Id));
            PartialBackupSetHelper.WriteCatalogFile(this.BackupSetDirectory, backupSetWeb);
            watch.Stop();
            Logger.Instance.Debug(string.Format(
                "Elapsed time writing lightweight catalog to disk for web site {0} ({1}): {2} ms",
                spWeb.Name,
                spWeb.Id,
                watch.ElapsedMilliseconds));

            watch.Reset();

            // Construct the search database
            watch.Start();
            Logger.Instance.Debug(string.Format(
                "Building search index for web site {0} ({1})...",
                spWeb.Name,
                spWeb.Id));
            backupSetWeb.AddIndexDocuments(this.indexWriter, this.RequestBackupSetGuid, null);
            watch.Stop();
            Logger.Instance.Debug(string.Format(
                "Elapsed time building search index for web site {0} ({1}): {2} ms",
                spWeb.Name,
                spWeb.Id,
                watch.ElapsedMilliseconds));

            watch.Reset();

            foreach (UpgradeInternalPBList spList in spWeb.Lists)
            {
                // Check if the list backup setting is selected
                if (!spLists.ContainsKey(spList.Id))
                {
                    // List is not selected
                    continue;
                }

                InternalPBList spPBList = spLists[spList.Id];
                watch.Start();

                Logger.Instance.Debug(string.Format(
                    "Processing folder/file and list item hierarchy for list {0} ({1})...",
                    spList.Title,
                    spList.Id));

                // Find the root folder for the list
                UpgradeInternalPBFolder rootSpFolder = null;

                foreach (UpgradeInternalPBFolder spFolder in spWeb.AllFolders)
                {
                    if (spFolder.Id == spList.RootFolder)
                    {
                        rootSpFolder = spFolder;
                        break;
                    }
                }

                if (rootSpFolder == null)
                {
                    throw new PBException(
                        string.Format(
                        "Could not find root folder for list {0} in web {1}", 
                        spList.Name, 
                        spWeb.Name));
                }

                // Process the folder/file and list item hierarchy for the list
                spPBList.ProcessFolderAndListItemHierarchy(
                    this,
                    spList,
                    rootSpFolder,
                    pbWeb,
                    this.OperationMessages);

                watch.Stop();

                Logger.Instance.Debug(string.Format(
                    "Elapsed time processing folder/file and list item hierarchy for list {0} ({1}): {2} ms",
                    spList.Title,
                    spList.Id,
                    watch.ElapsedMilliseconds));

                watch.Reset();
                watch.Start();
                // Write the 'full' catalog object to disk
                Logger.Instance.Debug(string.Format(
                    "Writing full catalog for list {0} ({1})...",
                    spList.Title,
                    spList.Id));
                PartialBackupSetHelper.WriteCatalogFile(this.BackupSetDirectory, spPBList);
                watch.Stop();

                Logger.Instance.Debug(string.Format(
                    "Elapsed time writing full catalog to disk for list {0} ({1}): {2} ms",
                    spList.Title,
                    spList.Id,
                    watch.ElapsedMilliseconds));

                watch.Reset();
                watch.Start();
                // Construct a BackupSetPBList object that represents the list and it's child objects
                Logger.Instance.Debug(string.Format(
                    "Constructing lightweight catalog for list {0} ({1})...",
                    spList.Title,
                    spList.Id));
                BackupSetPBList pbBackupSetList = BackupSetPBObjectFactory.ConstructBackupSetPBList(spList, rootSpFolder);
                watch.Stop();

                Logger.Instance.Debug(string.Format(
                    "Elapsed time constructing lightweight catalog for list {0} ({1}): {2} ms",
                    spList.Title,
                    spList.Id,
                    watch.ElapsedMilliseconds));

                watch.Reset();
                watch.Start();
                // Write the lightweight 'catalog' object to disk
                Logger.Instance.Debug(string.Format(
                    "Writing lightweight catalog for list {0} ({1})...",
                    spList.Title,
                    spList.Id));
                PartialBackupSetHelper.WriteCatalogFile(this.BackupSetDirectory, pbBackupSetList);
                watch.Stop();

                Logger.Instance.Debug(string.Format(
                    "Elapsed time writing lightweight catalog to disk for list {0} ({1}): {2} ms",
                    spList.Title,
                    spList.Id,
                    watch.ElapsedMilliseconds));

                watch.Reset();
                watch.Start();
                // Construct the search database
                Logger.Instance.Debug(string.Format(
                    "Building search index for list {0} ({1})...",
                    spList.Title,
                    spList.Id));
                pbBackupSetList.AddIndexDocuments(this.indexWriter, this.RequestBackupSetGuid, null);

                watch.Stop();

                Logger.Instance.Debug(string.Format(
                    "Elapsed time building search index for web site {0} ({1}): {2} ms",
                    spWeb.Name,
                    spWeb.Id,
                    watch.ElapsedMilliseconds));

                watch.Reset();
            }

            // Call back to BackupWebSite for any sub-webs
            foreach (Guid subWebID in spWeb.Webs)
            {
                UpgradeInternalPBWeb internalSubWeb = 
                    (UpgradeInternalPBWeb)this.ExportService.GetInternalObject(
                        this.RequestBackupSetGuid, 
                        this.RequestBackupSetRoot, 
                        subWebID);

                // Find the matching sub-web in the lightweight catalog
                bool matched = false;
                foreach (UpgradePBWeb upSubWeb in upPBWeb.Webs)
                {
                    if (upSubWeb.Id == internalSubWeb.Id)
                    {
                        this.BackupWebSite(internalSubWeb, pbWeb, upSubWeb);
                        matched = true;
                        break;
                    }
                }

                if (!matched)
                {
                    throw new Exception(string.Format(
                        "Could not match full subwebsite {0} to a subweb in in the lightweight catalog.",
                        subWebID));                    
                }
            }
        }

        /// <summary>
        /// Serializes a PartialBackupSetMetadata object to the catalog database.
        /// </summary>
        internal void WriteBackupSetMetadata()
        {
            Logger.Instance.Debug("Writing backup set metadata to disk...");

            FileStream fStream = new FileStream(
                Path.Combine(this.BackupSetDirectory, this.RequestBackupSetGuid.ToString()
                    + BackupServiceResources.FileSuffix_BackupSetMetadata),
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);
            PartialBackupSetMetadata md = new PartialBackupSetMetadata(
                this.ExportService.GetBackupSetMetadata(
                    this.RequestBackupSetGuid,
                    this.RequestBackupSetRoot));

            using (fStream)
            {
                BinaryFormatter serializer = new BinaryFormatter();
                serializer.Serialize(fStream, md);
                fStream.Flush();
            }
        }

        #endregion
    }
}
