/*
 * Restores a backup set to this server through the Volume Shadow Copy Service, or restores only
 * service applications when no VSS stage is needed. Restore reads the saved backup components
 * document and checks the selection. It then splits selected components into ones restored here
 * and ones handed to other servers, one config per server. It stops local services, copies files
 * for local writer and then non-writer components, and waits for remote results before
 * PostRestore. A finally block restarts services, restores service applications after a successful
 * run, stops the services recorded as user-stopped and stops the copy engine. The static
 * UserStoppedServices list and the provider's shared StoppedServices list carry state between
 * these steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Alphaleonis.Win32.Vss;
using VssBackupType = Melretro.Dorvetro.Shared.VssBackupType;
using VssRestoreType = Alphaleonis.Win32.Vss.VssRestoreType;
using Melretro.Dorvetro.Service.Backup.VSS.File;
using Melretro.Dorvetro.Service.Backup.VSS.Helpers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;

namespace Melretro.Dorvetro.Service.Backup.VSS.Restore
{
    /// <summary>
    /// Members such as RestoreConfig, LocalSelectedComponents, RemoteOperationConfigs, CopyEngine
    /// and InvalidEncryptionKey are used here but declared in the RestoreEngine base.
    /// </summary>
    sealed class VssRestoreEngine : RestoreEngine
    {
        /// <summary>
        /// Holds (service name, server name) pairs. CheckServicesStoppedbyUser adds them, the
        /// non-differential branch of RestartServices starts them, and StopUserStoppedServices
        /// stops them again and clears the list. Being static, the list is shared by every engine
        /// instance. A pair is added on each StopService call that finds the service down, so the
        /// same pair can appear more than once.
        /// </summary>
        public static List<KeyValuePair<string, string>> UserStoppedServices = new  List<KeyValuePair<string, string>>();
        
        /// <summary>
        /// Set by CheckSelectedComponents when a selected component is a full-farm component. It
        /// also makes SP VSS writer selections tolerate VssObjectNotFoundException, adds W3SVC to
        /// the stopped services and enables the writer restart after copying.
        /// </summary>
        bool fullFarmRestore = false;
        /// <summary>
        /// Set by CheckSelectedComponents when search components are selected. It is only read by
        /// StopServices, where it adds W3SVC to the services that are stopped.
        /// </summary>
        bool searchComponentsRestore = false;
        /// <summary>
        /// Set by SelectVssComponent only during a differential restore of an OSearch writer
        /// component. RestartServices reads it to start the server search service.
        /// </summary>
        private bool restartSPServerSearchServiceBeforeDifferentialRestore = false;
        /// <summary>
        /// Set by SelectVssComponent only during a differential restore of an SPSearch4 writer
        /// component. RestartServices reads it only when the server-search flag above is not set.
        /// </summary>
        private bool restartSPFoundationSearchServiceBeforeDifferentialRestore = false;
        /// <summary>
        /// Names passed to the protection provider by RestoreServiceApplications. An empty list
        /// makes that method return at once.
        /// </summary>
        private List<string> ServiceApplicationsToRestore = new List<string>();
        

        internal VssRestoreEngine(VssRestoreOperation operation)
            : base(operation)
        {
        }

        internal override void Restore()
        {
            // Without a VSS stage, every configured component name is treated as a service
            // application name. CopyEngine must be stopped here because the finally block below is
            // never entered on this path.
            if(!CheckIfVssOperationIsNeeded())
            {
                ServiceApplicationsToRestore.AddRange(OperationConfig.Components.Select(c => c.Name));
                RestoreServiceApplications();
                CopyEngine.Stop();
                return;
            }

            bool restoreApplicationServices = false;

            // Cleared so a flag left over from an earlier run cannot cut the copy loops short. The
            // copy helpers called below can set it again.
            InvalidEncryptionKey = false;

            // The using block disposes the VSS components only after the finally block has run, so
            // FreeWriterMetadata there still has a live object.
            using (IVssBackupComponents vssRestore = VssImplementation.Instance.CreateVssBackupComponents())
            {
                try
                {
                    string backupComponents;
                    string backupComponentsFilename = BackupSetMetadata.BackupComponentsDocumentFilename;

                    // The backup components document saved with the backup set is read into a
                    // single string, because InitializeForRestore takes the document text.
                    using(Stream stream = StorageSession.ConstructReadStream(RestoreConfig, backupComponentsFilename))
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        backupComponents = streamReader.ReadToEnd();
                    }

                    vssRestore.InitializeForRestore(backupComponents);

                    // A by-copy restore tells VSS that files are written back in place by this
                    // requester, not through a writer-specific mechanism.
                    vssRestore.SetRestoreState(VssRestoreType.ByCopy);

                    // Gather as much information as we can before we start the restore
                    VssUtility.GatherWriterMetadata(vssRestore, VssComponentHelper.GetEnabledWriters(RestoreConfig.Components, RestoreConfig.RemoteDependencies));

                    // This must run before any selection, because SelectVssComponent reads
                    // fullFarmRestore. A PBException thrown here aborts the restore before any
                    // services are stopped, but the finally block below still runs.
                    CheckSelectedComponents();

                    // Ok, now we have the list of all components in the backup set
                    // Next step, find out which components will be restored from the local server
                    // And, which components depend on files from remote servers
                    foreach (VssComponent backupSetComponent in RestoreConfig.Components)
                    {
                        // Unselected components are skipped here. Any of them that a selected
                        // component depends on are still reached through the recursive dependency
                        // selection.
                        if (!backupSetComponent.Selected) continue;

                        // A service-application component has no writer of its own. Its name is
                        // queued for RestoreServiceApplications, and only those of its database
                        // and child writer components that have dependencies are routed to a
                        // server. The continue keeps it off the generic path below.
                        if (backupSetComponent is VssAppServiceNonWriterComponent)
                        {
                            var nonWriterComponent = backupSetComponent as VssAppServiceNonWriterComponent;
                            ServiceApplicationsToRestore.Add(nonWriterComponent.ApplicationServiceName);

                            foreach (VssWriterComponent writerComponent in nonWriterComponent.DatabaseComponent)
                            {
                                if (writerComponent.Dependencies.Any()) DetermineSelectedComponentsServers(writerComponent, vssRestore);
                            }
                            foreach (VssWriterComponent writerComponent in nonWriterComponent.ChildComponents)
                            {
                                if (writerComponent.Dependencies.Any()) DetermineSelectedComponentsServers(writerComponent, vssRestore);
                            }
                            continue;
                        }

                        DetermineSelectedComponentsServers(backupSetComponent, vssRestore);
                    }

                    // Selected components from remote dependencies are only added to this class's collections
                    // if the current server is the server being operated on, and not the server initiating the operation
                    // This is to figure out what's needed to be selected with the restore operation on the current server
                    if (RestoreConfig.IsDependentOperation)
                    {
                        // Writer dependencies are looked up in the backup set metadata, selected
                        // in VSS and queued for local copying. Non-writer dependencies are rebuilt
                        // from their name and server by the factory and only queued, because there
                        // is no VSS component to select for them.
                        foreach (VssComponentDependency remoteDependency in RestoreConfig.RemoteDependencies)
                        {
                            VssWriterComponentDependency writerComponentDependency = remoteDependency as VssWriterComponentDependency;
                            if (writerComponentDependency != null)
                            {
                                VssWriterComponent notSelectedComponent = VssBackupSetHelper.FindDependentComponent(BackupSetMetadata, writerComponentDependency);
                                SelectVssComponent(vssRestore, notSelectedComponent);
                                LocalSelectedComponents.Add(notSelectedComponent);
                            }

                            VssNonWriterComponentDependency nonWriterComponentDependency = remoteDependency as VssNonWriterComponentDependency;
                            if (nonWriterComponentDependency != null)
                            {
                                VssNonWriterComponent remoteNotSelectedComponent = VssNonWriterComponentFactory.BuildNonWriterComponent(nonWriterComponentDependency.Name, nonWriterComponentDependency.ServerName);
                                LocalSelectedComponents.Add(remoteNotSelectedComponent);
                            }
                        }
                    }

                    // Adds to the existing total instead of resetting it, so a config reused
                    // across runs keeps growing. The log divides by 1024. For example, 1536 bytes
                    // prints as 1.500 KB.
                    foreach (VssComponent localSelectedComponent in LocalSelectedComponents)
                    {
                        RestoreConfig.TotalUncompressedBytes += localSelectedComponent.TotalFileUncompressedBytes;
                    }

                    Logger.Instance.Debug(string.Format("Total uncompressed bytes for local selected components: {0:0.000} KB",
                        RestoreConfig.TotalUncompressedBytes / 1024.0));

                    // PreRestore comes only after every SetSelectedForRestore call above, so
                    // writers see the complete selection. The status gathered next records how the
                    // writers responded.
                    VssUtility.PreRestore(vssRestore);

                    VssUtility.GatherWriterStatus(vssRestore);

                    // Services are stopped after PreRestore and before any file is written. Each
                    // service that actually stops is recorded in the provider's StoppedServices
                    // list for RestartServices.
                    StopServices();

                    // Sends the per-server configs built during selection to the other servers
                    // before local copying starts. WaitForRemoteOperationsToComplete collects
                    // their results later.
                    SendRemoteOperationConfigs(RestoreConfig);

                    // All done with configuring the restore operation
                    // Kick it off
                    Stopwatch timer = new Stopwatch();
                    // Times only the local copy phase, up to and including the non-writer loop.
                    timer.Start();

                    // The first writer component is always copied. InvalidEncryptionKey is checked
                    // once, after that first copy. If the first copy sets it, the rest are
                    // skipped. If a later copy sets it, the loop still runs to the end.
                    using (IEnumerator<VssWriterComponent> enumerator = LocalSelectedWriterComponents.GetEnumerator())
                    {
                        if (enumerator.MoveNext())
                        {
                            CopyFilesFromBackupSet(vssRestore, enumerator.Current);
                        }

                        if (!InvalidEncryptionKey) // do not process next compoenents if invalid encryption problem occured.
                        { 
                            while (enumerator.MoveNext())
                            {
                                CopyFilesFromBackupSet(vssRestore, enumerator.Current);
                            }
                        }
                    }
                    // The same first-then-rest pattern applies here. A flag left set by the writer
                    // phase also limits this loop to its first non-writer component.
                    using (IEnumerator<VssNonWriterComponent> enumerator = LocalSelectedNonWriterComponents.GetEnumerator())
                    {
                        if (enumerator.MoveNext())
                        {
                            CopyFilesForComponent(enumerator.Current);
                        }

                        if (!InvalidEncryptionKey)
                        {
                            while (enumerator.MoveNext())
                            {
                                CopyFilesForComponent(enumerator.Current);
                            }
                        }
                    }
                    timer.Stop();
                    Logger.Instance.Debug(string.Format("Copy files elapsed time: {0:0.000} ms", timer.Elapsed.TotalMilliseconds));

                    // This has to come before PostRestore, because it sets the file restore status
                    // of the components restored on other servers.
                    WaitForRemoteOperationsToComplete(vssRestore);

                    // Start Kludge fix for W3SVC getting stopped and not restarted
                    // by the end of a farm restore operation, despite the SPWriter being restarted
                    if (fullFarmRestore && !RestoreConfig.IsDependentOperation)
                    {
                        // Both named version branches do the same stop and start of the SPWriterV4
                        // service. Any other version value skips this step.
                        switch (BackupServer.Instance.SharePointVersion)
                        {
                            case SharePointVersion.SharePoint2010:
                                StopService("SPWriterV4");
                                StartService("SPWriterV4");
                                break;
                            case SharePointVersion.SharePoint2013:
                            case SharePointVersion.SharePoint2016:
                                StopService("SPWriterV4");
                                StartService("SPWriterV4");
                                break;
                        }
                    }
                    // End Kludge fix

                    VssUtility.PostRestore(vssRestore);

                    VssUtility.GatherWriterStatus(vssRestore);

                    // Only reached when every step above completed without throwing. It is the
                    // only way service applications get restored on the VSS path.
                    restoreApplicationServices = true;
                }
                finally
                {
                    // Start services stopped by the restore operation ...
                    RestartServices();
                    // ... because restoring the service applications requires running all the Service Applications
                    if (restoreApplicationServices)
                    {
                        // ServiceApplicationsToRestore was filled from the selected
                        // service-application components during the selection loop.
                        RestoreServiceApplications();                        
                    }
                    // Restarting the user stopped services needs to be at the end because only
                    // that way will everything be restored to how it was before the restore operation
                    // started
                    StopUserStoppedServices();

                    // A failure to free writer metadata is swallowed so that CopyEngine.Stop still
                    // runs on every exit from the VSS path.
                    try
                    {
                        vssRestore.FreeWriterMetadata();
                    }
                    catch
                    {
                        
                    }
                    CopyEngine.Stop();
                }
            }
        }

        /// <summary>
        /// Copies the ApplicationServices folder of the backup set into a temporary folder. It then
        /// asks the SSP protection provider to restore the queued service applications from it,
        /// reports any failed components and deletes the folder. If the provider cannot be
        /// obtained, it logs a warning and returns without copying anything.
        /// </summary>
        private void RestoreServiceApplications()
        {
            if (!ServiceApplicationsToRestore.Any())
            {
                return;
            }

            ISPProtectionProvider spProtectionProvider;
            try {
                spProtectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.SSP);
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(LocalizedStrings.Unexpected_VssRequest_RestoreServiceApp, e);
                return;
            }
            
            string serviceAppsTempFolderPath = VssBackupSetHelper.GetServiceApplicationTempFolder();
            // The service application files sit in an ApplicationServices subfolder of the backup
            // set directory.
            var servicesFolderPath = Path.Combine(OperationConfig.BackupSetDirectory, "ApplicationServices");

            if (!Melretro.IO.File.Helpers.DirectoryExists(serviceAppsTempFolderPath))
            {
                Melretro.IO.File.Helpers.CreateDirectory(serviceAppsTempFolderPath);
            }

            try
            {
                // The temporary folder is created first if missing, so the recursive copy always
                // has a destination.
                RecursiveCopyFilesForComponent(servicesFolderPath, serviceAppsTempFolderPath);

                // This is the same reset step used after each component copy. It is skipped when
                // the engine is set to wait for destination files to close.
                if (!CopyEngine.WaitForDestinationFileClose)
                {
                    CopyEngine.Reset();
                }

                // Each failed component returned by the provider is reported. Failures do not
                // throw, so the temporary folder is still deleted.
                SPRequestResult result = spProtectionProvider.RestoreServiceApplication(serviceAppsTempFolderPath, ServiceApplicationsToRestore);
                ReportBackupRestoreErrors(result.FailedComponents.Values);
            }
            finally
            {
                // Makes at most three delete attempts, with a wait after each failed one. For
                // example, if all attempts fail, count becomes 2, 3 and 4, with sleeps of 2, 3 and
                // 4 seconds, and then the loop ends with only warnings logged. On success the log
                // shows count - 1, so a delete that works at once reports 1.
                var count = 1;
                while (count < 4)
                {
                    try
                    {
                        count++;
                        Melretro.IO.File.Helpers.DeleteDirectory(serviceAppsTempFolderPath, true);
                        Logger.Instance.Debug(string.Format("Folder '{0}' was deleted after {1} retries",serviceAppsTempFolderPath,count - 1));
                        break;
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Warn(e);    
                    }

                    Thread.Sleep(count*1000);
                }
            }
        }

        /// <summary>
        /// Routes by runtime type. Each branch is tested separately, so a component of neither type
        /// is ignored. A writer component with a remote dependency is selected and handed to its
        /// server. Otherwise it is selected in VSS and queued locally. Non-writer components are
        /// either handed off or queued locally with no VSS call.
        /// </summary>
        private void DetermineSelectedComponentsServers(VssComponent vssComponent, IVssBackupComponents vssRestore)
        {
            VssWriterComponent backupSetComponent = vssComponent as VssWriterComponent;
            if (backupSetComponent != null)
            {
                if (VssComponentHelper.ComponentHasRemoteDependency(backupSetComponent))
                {
                    SelectRemoteVssComponent(vssRestore, backupSetComponent);
                }
                else
                {
                    SelectVssComponent(vssRestore, backupSetComponent);
                    // Only the top component is queued. Its dependencies are selected in VSS by
                    // SelectVssComponent, and their files are copied later through the dependency
                    // walk in CopyFilesFromBackupSet and CopyFilesForComponent.
                    LocalSelectedComponents.Add(backupSetComponent);
                }
            }
            VssNonWriterComponent xpBackupSetComponent = vssComponent as VssNonWriterComponent;
            if (xpBackupSetComponent != null)
            {
                if (VssComponentHelper.ComponentHasRemoteDependency(xpBackupSetComponent))
                {
                    SelectRemoteVssComponent(xpBackupSetComponent);
                }
                else
                {
                    LocalSelectedComponents.Add(xpBackupSetComponent);
                }
            }
        }

        /// <summary>
        /// Enforces all-or-nothing rules. If any full-farm component is selected, the backup set
        /// must be eligible and no SP VSS writer component may be left unselected. The same holds
        /// for search components and search eligibility. Every selected component must then pass
        /// the in-place restore check. Any violation throws a PBException.
        /// </summary>
        private void CheckSelectedComponents()
        {
            // Ensure that all farm-level components are selected before attempting a farm restore operation
            if (RestoreConfig.Components.Any(c => c.Selected && c.IsFullFarmComponent()))
            {
                // Checked only after a selected full-farm component has been found, so eligibility
                // never blocks a restore without one.
                if (!BackupSetMetadata.FullFarmRestoreEligible)
                {
                    throw new PBException("This backup set is not eligible for full farm restore!");
                }
                if (RestoreConfig.Components.Any(c => !c.Selected && c.IsSPVssWriterComponent()))
                {
                    throw new PBException("All SharePoint farm components must be selected for this full farm restore operation!");
                }
                // Set only after both checks pass, so it is never true for a rejected selection.
                fullFarmRestore = true;
            }

            if (RestoreConfig.Components.Any(c => c.Selected && c.IsSearchComponent()))
            {
                if (!BackupSetMetadata.SearchRestoreEligible)
                {
                    throw new PBException("This backup set is not eligible for search restore!");
                }
                if (RestoreConfig.Components.Any(c => !c.Selected && c.IsSearchComponent()))
                {
                    throw new PBException("All SharePoint Search components must be selected for this search restore operation!");
                }
                // As with the farm flag, this is set only after the search checks pass.
                searchComponentsRestore = true;
            }

            foreach (VssComponent selectedComponent in RestoreConfig.Components)
            {
                // Runs on every selected component, including those that passed the farm and
                // search checks above.
                if(selectedComponent.Selected && !VssFarmComponentHelper.IsSelectableForInPlaceRestore(selectedComponent))
                {
                    throw new PBException(string.Format("Component {0} on server {1} cannot be selected for in-place restore; aborting this restore operation!",
                        selectedComponent.Name, selectedComponent.ServerName));
                }
            }

        }

        /// <summary>
        /// Selects a writer component in VSS and then recurses depth-first into its dependencies,
        /// found in the backup set metadata. The dependencies are selected even when this component
        /// itself is skipped by the differential condition. A dependency reached through two
        /// parents is selected once for each path.
        /// </summary>
        private void SelectVssComponent(IVssBackupComponents vssRestore, VssWriterComponent backupSetComponent)
        {
            using (IVssComponent vssComponent = VssComponentHelper.FindVssComponent(vssRestore, backupSetComponent.WriterId, backupSetComponent.Name))
            {
                // Ok, there's a small chance that, while performing a differential restore operation with search,
                // that this particular component was backed up within a differential backup operation, but not a full backup operation
                // The indicator is SQLWriter being a dependency of this component, but this component not containing a BackupStamp
                // If those two conditions exist, don't select, because doing so will throw an exception with Alphaleonis
                if (!(RestoreConfig.HasRelatedDifferentialRestore 
                    && backupSetComponent.WriterId == SharedConstants.WriterIdSPVSSWriter
                    && backupSetComponent.Dependencies.Any(dependency => dependency.WriterId.Equals(SharedConstants.WriterIdSQLWriter))))
                {
                    Logger.Instance.Debug(string.Format("Selecting component {0} ({1}) for VSS restore operation...",
                        backupSetComponent.Name, backupSetComponent.Description));
                    // There's a big hack to ignore VssObjectNotFoundException thrown at Alphaleonis during this selection process
                    // Since while performing this differential restore, the backup set did not back up this component, and because of
                    // the fact it's SPVSS family writer, it exists as a parent component only in SPSearch, it won't turn up in Alphaleonis' list of Vss components
                    // And subsequent operation steps, essentially defined within this try conditional block, will fail
                    // So, this hack is to just select the component, ignore the exception if Alphaleonis thinks this component doesn't exist
                    // We know that the component exists, and the reason we selected the component is to restore the differences
                    try
                    {
                        // Marks the component for restore using the type, logical path and name
                        // that VSS reports, not the values in the backup set metadata.
                        vssRestore.SetSelectedForRestore(backupSetComponent.WriterId, vssComponent.ComponentType, vssComponent.LogicalPath, vssComponent.ComponentName, true);

                        // Only logs the backup stamp the differential restore refers to. Nothing
                        // here depends on whether the stamp is present.
                        if (RestoreConfig.HasRelatedDifferentialRestore)
                        {
                            if (!string.IsNullOrEmpty(vssComponent.BackupStamp))
                            {
                                Logger.Instance.Debug(string.Format("Selecting component {0} for differential restore referencing full backup stamp: {1}",
                                    vssComponent.ComponentName, vssComponent.BackupStamp));
                            }
                        }

                        // The flag tells VSS whether further restores of this component will
                        // follow, which is true when a differential restore is related.
                        vssRestore.SetAdditionalRestores(backupSetComponent.WriterId, vssComponent.ComponentType, vssComponent.LogicalPath, 
                            vssComponent.ComponentName, RestoreConfig.HasRelatedDifferentialRestore);
                    }
                    catch (VssObjectNotFoundException)
                    {
                        // The not-found error is swallowed only for SP VSS writer components
                        // during a full-farm restore. In that case SetAdditionalRestores is also
                        // skipped, because it sits in the same try block.
                        if (!backupSetComponent.WriterId.Equals(SharedConstants.WriterIdSPVSSWriter) || !fullFarmRestore)
                        {
                            throw;
                        }
                    }

                    // spservers/search needs to have all processes shutdown before differential restore commences, or it will fail
                    // due to VSS being used by the search processes, thus why the VssObjectNotFoundException was raised
                    // This was primarily seen with Office Search, but just to be extra safe, we check for SP Foundation Search as well
                    // and the will only matter when performing differential restores because restoring the full backup requires these search processes
                    if (RestoreConfig.HasRelatedDifferentialRestore)
                    {
                        // Only differential restores set these flags, and only for components that
                        // passed the skip condition above.
                        if (backupSetComponent.WriterId.Equals(SharedConstants.WriterIdOSearch14Writer) || backupSetComponent.WriterId.Equals(SharedConstants.WriterIdOSearch15Writer))
                        {
                            // SPFoundation search service happens to write uncompressed files in a location that is reserved by OSS
                            // and if OSS is started up after SPFS, OSS can behave unexpectedly and cause differential restores to fail
                            restartSPServerSearchServiceBeforeDifferentialRestore = true;
                        }
                        else if (backupSetComponent.WriterId.Equals(SharedConstants.WriterIdSPSearch4Writer))
                        {
                            restartSPFoundationSearchServiceBeforeDifferentialRestore = true;
                        }
                    }

                }

                // For each dependent component, recursively select it for restore too (functions like this one as a Depth-first-search)
                foreach (VssWriterComponentDependency vssDependency in backupSetComponent.Dependencies)
                {
                    // A dependency missing from the metadata aborts selection with a PBException
                    // that propagates out of Restore.
                    VssWriterComponent dependentComponent = VssBackupSetHelper.FindDependentComponent(BackupSetMetadata, vssDependency);
                    if (dependentComponent == null)
                    {
                        throw new PBException(string.Format("Could not find dependency {0} (writer {1}) of component {2} in writer components",
                            vssDependency.Name, backupSetComponent.Name, vssDependency.WriterId));
                    }

                    SelectVssComponent(vssRestore, dependentComponent);
                }
            }
        }

        /// <summary>
        /// Handles a writer component whose dependencies are on another server.
        /// Differential-category components get no VSS selection but are still registered for the
        /// remote server. ServerName is compared case-sensitively with the upper-cased machine
        /// name, so a component on this machine must be stored in upper case to trigger the
        /// exception.
        /// </summary>
        private void SelectRemoteVssComponent(IVssBackupComponents vssRestore, VssWriterComponent backupSetComponent)
        {
            if (backupSetComponent.ServerName.Equals(Environment.MachineName.ToUpper()))
            {
                throw new PBException(string.Format("Component {0} does not have a remote dependency!", backupSetComponent.Name));
            }
            
            if(backupSetComponent.Category != VssComponentCategory.DifferentialBackup) // ignore new differential components in VSS
            {
                using (IVssComponent vssComponent = VssComponentHelper.FindVssComponent(vssRestore, backupSetComponent.WriterId, backupSetComponent.Name))
                {
                    // Ok, there's a small chance that, while performing a differential restore operation with search,
                    // that this particular component was backed up within a differential backup operation, but not a full backup operation
                    // The indicator is SQLWriter being a dependency of this component, but this component not containing a BackupStamp
                    // If those two conditions exist, don't select, because doing so will throw an exception with Alphaleonis

                    if (!(RestoreConfig.HasRelatedDifferentialRestore && backupSetComponent.WriterId == SharedConstants.WriterIdSPVSSWriter))
                    {
                        Logger.Instance.Debug(string.Format("Selecting component {0} ({1}), which has remote dependency on server {2}, for VSS restore operation...",
                            backupSetComponent.Name, backupSetComponent.Description, backupSetComponent.ServerName));

                        // There's a big hack to ignore VssObjectNotFoundException thrown at Alphaleonis during this selection process
                        // Since while performing this differential restore, the backup set did not back up this component, and because of
                        // the fact it's SPVSS family writer, it exists as a parent component only in SPSearch, it won't turn up in Alphaleonis' list of Vss components
                        // And subsequent operation steps, essentially defined within this try conditional block, will fail
                        // So, this hack is to just select the component, ignore the exception if Alphaleonis thinks this component doesn't exist
                        // We know that the component exists, because it was in our backup set metadata
                        try
                        {
                            vssRestore.SetSelectedForRestore(backupSetComponent.WriterId, vssComponent.ComponentType, vssComponent.LogicalPath, vssComponent.ComponentName, true);
                        }
                        catch (VssObjectNotFoundException)
                        {
                            // The same rule as local selection: not-found is swallowed only for SP
                            // VSS writer components during a full-farm restore.
                            if (!backupSetComponent.WriterId.Equals(SharedConstants.WriterIdSPVSSWriter) || !fullFarmRestore)
                            {
                                throw;
                            }
                        }
                    }
                }
            }

            // Runs whether or not the component was selected in VSS, so the remote server still
            // receives it.
            RegisterRemoteDependency(backupSetComponent);
        }

        /// <summary>
        /// Creates one restore config per server on first use, copying this operation's backup set
        /// identifiers. It appends the component's dependencies to that config and the component to
        /// the server's list, which WaitForRemoteOperationsToComplete reads later. Components on
        /// the same server share one config, and no duplicates are filtered.
        /// </summary>
        private void RegisterRemoteDependency(VssWriterComponent backupSetComponent)
        {
            VssOperationConfig remoteOperationConfig;
            if (!RemoteOperationConfigs.TryGetValue(backupSetComponent.ServerName, out remoteOperationConfig))
            {
                remoteOperationConfig = new VssRestoreOperationConfig(RestoreConfig, RestoreConfig.BackupType, backupSetComponent.ServerName,
                    RestoreConfig.BackupSetDirectoryName, RestoreConfig.LastFullBackupSetId, RestoreConfig.LastFullBackupSetRoot, RestoreConfig.LastFullBackupSetDirectoryName,
                    RestoreConfig.RelatedDifferentialBackupSetId, RestoreConfig.RelatedDifferentialBackupSetRoot, RestoreConfig.RelatedDifferentialBackupSetDirectoryName);
                RemoteOperationConfigs.Add(backupSetComponent.ServerName, remoteOperationConfig);
            }
            foreach (VssComponentDependency componentDependency in backupSetComponent.Dependencies)
            {
                remoteOperationConfig.RemoteDependencies.Add(componentDependency);
            }

            IList<VssComponent> remoteOperationComponents;
            if (!RemoteOperationComponents.TryGetValue(backupSetComponent.ServerName, out remoteOperationComponents))
            {
                remoteOperationComponents = new List<VssComponent>();
                RemoteOperationComponents.Add(backupSetComponent.ServerName, remoteOperationComponents);
            }
            remoteOperationComponents.Add(backupSetComponent);
        }

        /// <summary>
        /// Non-writer version of the remote hand-off. It does the same per-server registration
        /// without any VSS selection, because non-writer components have nothing in the VSS
        /// document.
        /// </summary>
        private void SelectRemoteVssComponent(VssNonWriterComponent backupSetComponent)
        {
            if (backupSetComponent.ServerName.Equals(Environment.MachineName.ToUpper()))
            {
                throw new PBException(string.Format("Component {0} does not have a remote dependency!", backupSetComponent.Name));
            }

            VssOperationConfig remoteOperationConfig;
            if (!RemoteOperationConfigs.TryGetValue(backupSetComponent.ServerName, out remoteOperationConfig))
            {
                remoteOperationConfig = new VssRestoreOperationConfig(RestoreConfig, RestoreConfig.BackupType, backupSetComponent.ServerName,
                    RestoreConfig.BackupSetDirectoryName, RestoreConfig.LastFullBackupSetId, RestoreConfig.LastFullBackupSetRoot, RestoreConfig.LastFullBackupSetDirectoryName,
                    RestoreConfig.RelatedDifferentialBackupSetId, RestoreConfig.RelatedDifferentialBackupSetRoot, RestoreConfig.RelatedDifferentialBackupSetDirectoryName);

                RemoteOperationConfigs.Add(backupSetComponent.ServerName, remoteOperationConfig);
            }

            foreach (VssNonWriterComponentDependency componentDependency in backupSetComponent.Dependencies)
            {
                remoteOperationConfig.RemoteDependencies.Add(componentDependency);
            }

            IList<VssComponent> remoteOperationComponents;
            if (!RemoteOperationComponents.TryGetValue(backupSetComponent.ServerName, out remoteOperationComponents))
            {
                remoteOperationComponents = new List<VssComponent>();
                RemoteOperationComponents.Add(backupSetComponent.ServerName, remoteOperationComponents);
            }

            remoteOperationComponents.Add(backupSetComponent);
        }

        /// <summary>
        /// Finds the VSS component by writer id and then by name, ignoring case. If no component
        /// matches, nothing is copied. A component selected for restore has its files copied, and
        /// that call also walks its dependencies. An unselected one only passes the walk on to its
        /// dependencies, so selected descendants are still reached.
        /// </summary>
        private void CopyFilesFromBackupSet(IVssBackupComponents vssRestore, VssWriterComponent backupSetComponent)
        {
            using (IVssComponent vssComponent = vssRestore.WriterComponents.FirstOrDefault(testComponent => testComponent.WriterId.Equals(backupSetComponent.WriterId))
                .Components.FirstOrDefault(testComponent => testComponent.ComponentName.Equals(backupSetComponent.Name, StringComparison.CurrentCultureIgnoreCase)))
            {
                // Eventually all parent components are reached because they're within other writer components
                if (vssComponent != null)
                {
                    // If a component was selected in the backup set, then perform the appropriate restore on that component
                    // Otherwise, if it's not selected, then make sure any other components it depends on are selected to restore if this one isn't selected

                    if (vssComponent.IsSelectedForRestore)
                    {
                        CopyFilesForComponent(vssRestore, vssComponent, backupSetComponent);
                    }
                    else
                    {
                        foreach (VssWriterComponentDependency writerComponentDependency in backupSetComponent.Dependencies)
                        {
                            VssWriterComponent childWriterComponent = VssBackupSetHelper.FindDependentComponent(BackupSetMetadata, writerComponentDependency);
                            CopyFilesFromBackupSet(vssRestore, childWriterComponent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies every file description of one writer component and then reports a file restore
        /// status to VSS. On success the status is All. On an exception it is None when
        /// filesRestored is 0 and Failed otherwise. The failure is reported, and the dependencies
        /// are still copied before the final status call.
        /// </summary>
        private void CopyFilesForComponent(IVssBackupComponents vssRestore, IVssComponent vssComponent, VssWriterComponent backupSetComponent)
        {
            int filesRestored = 0;
            VssFileRestoreStatus backupComponentFileStatus;

            try
            {
                string componentBackupRoot = VssBackupSetHelper.ConstructBackupSetComponentRoot(BackupSetMetadata.BackupSetAssemblyVersion, RestoreConfig.BackupSetDirectory, 
                    backupSetComponent.ServerName, vssComponent.ComponentName);

                foreach (FileDescription fileDescription in backupSetComponent.Files)
                {
                    string filePath = fileDescription.Path;
                    string copyFromDirectory;
                    string copyToDirectory;

                    // Works out the source folder inside the backup set and the destination folder
                    // for this file description.
                    ResolveComponentBackupSubdirectories(componentBackupRoot, filePath, fileDescription, out copyFromDirectory, out copyToDirectory);

                    // Copied to a local so the lambda below captures this iteration's description.
                    FileDescription lambdaFile = fileDescription;

                    //check for partial files 
                    PartialFileInfo partialFile =
                        backupSetComponent.PartialFiles.FirstOrDefault(
                            testPartialFile =>
                                testPartialFile.Path.Equals(lambdaFile.Path) &&
                                testPartialFile.FileName.Equals(lambdaFile.FileSpecification));

                    // Partial files are restored by range only when the backup type is FullBackup.
                    // In any other backup type the same file falls through to the wildcard or
                    // single-file branch.
                    if (partialFile != null && RestoreConfig.BackupType == VssBackupType.FullBackup)
                    {
                        //copy it with new method
                        string sourceFileName = partialFile.FileName + ".pb";
                        string destFileName = partialFile.FileName;
                        
                        FileCopyHelper.CopyPartialFileForComponent(CopyEngine, copyFromDirectory, sourceFileName, copyToDirectory,
                                                 destFileName, partialFile.Range);
                        filesRestored++;
                    }
                    else if (fileDescription.FileSpecification.Equals("*"))
                    {
                        RecursiveCopyFilesForComponent(copyFromDirectory, copyToDirectory);
                    }
                    else
                    {
                        string sourceFileName = fileDescription.FileSpecification + ".pb";
                        string destFileName = fileDescription.FileSpecification;

                        FileCopyHelper.CopyFileForComponent(CopyEngine, copyFromDirectory, sourceFileName, copyToDirectory, destFileName);
                        filesRestored++;
                    }
                }
                // Runs once after all of this component's files have been handed to the engine.
                if (!CopyEngine.WaitForDestinationFileClose)
                {
                    CopyEngine.Reset();
                }
                backupComponentFileStatus = VssFileRestoreStatus.All;
            }
            catch (Exception e)
            {
                // For example, with three single files, a failure on the third leaves
                // filesRestored at 2 and gives Failed, while a failure on the first gives None.
                if (filesRestored == 0)
                {
                    backupComponentFileStatus = VssFileRestoreStatus.None;
                }
                else
                {
                    backupComponentFileStatus = VssFileRestoreStatus.Failed;
                }

                vssRestore.SetFileRestoreStatus(backupSetComponent.WriterId, vssComponent.ComponentType, vssComponent.LogicalPath, vssComponent.ComponentName, backupComponentFileStatus);

                string message = string.Format(ErrorMessages._1220125,vssComponent.ComponentName, backupSetComponent.Description, backupSetComponent.WriterId, e.Message);

                ReportComponentCopyFailure(1220125, message, e);
            }

            // Dependencies are copied even when this component failed, so one failed component
            // does not stop its children.
            foreach (VssWriterComponentDependency writerComponentDependency in backupSetComponent.Dependencies)
            {
                VssWriterComponent childWriterComponent = VssBackupSetHelper.FindDependentComponent(BackupSetMetadata, writerComponentDependency);
                CopyFilesFromBackupSet(vssRestore, childWriterComponent);
            }

            // Also runs on the failure path, so a failed component receives the same status twice.
            vssRestore.SetFileRestoreStatus(backupSetComponent.WriterId, vssComponent.ComponentType, vssComponent.LogicalPath, vssComponent.ComponentName, backupComponentFileStatus);
        }

        /// <summary>
        /// Copies one non-writer component with the same wildcard and .pb file rules, but with no
        /// partial files and no VSS status, because such components have no VSS entry. Any failure
        /// is reported with its own message and code and is not rethrown.
        /// </summary>
        private void CopyFilesForComponent(VssNonWriterComponent backupSetComponent)
        {
            try
            {
                string componentBackupRoot = VssBackupSetHelper.ConstructBackupSetComponentRoot(BackupSetMetadata.BackupSetAssemblyVersion, RestoreConfig.BackupSetDirectory,
                    backupSetComponent.ServerName, backupSetComponent.Name);

                foreach (FileDescription fileDescription in backupSetComponent.Files)
                {
                    string filePath = fileDescription.Path;
                    string copyFromDirectory;
                    string copyToDirectory;

                    ResolveComponentBackupSubdirectories(componentBackupRoot, filePath, fileDescription, out copyFromDirectory, out copyToDirectory);

                    if (fileDescription.FileSpecification.Equals("*"))
                    {
                        RecursiveCopyFilesForComponent(copyFromDirectory, copyToDirectory);
                    }
                    else
                    {
                        string sourceFileName = fileDescription.FileSpecification + ".pb";
                        string destFileName = fileDescription.FileSpecification;

                        FileCopyHelper.CopyFileForComponent(CopyEngine, copyFromDirectory, sourceFileName, copyToDirectory, destFileName);
                    }
                }
                if (!CopyEngine.WaitForDestinationFileClose)
                {
                    CopyEngine.Reset();
                }
            }
            catch (Exception e)
            {
                var message = string.Format(ErrorMessages._1220126, backupSetComponent.Name, backupSetComponent.Description, e.Message);

                ReportComponentCopyFailure(1220126, message, e);
            }
        }

        /// <summary>
        /// Blocks on each remote server's completion notice, one server at a time in dictionary
        /// order. It then marks each of that server's writer components All or Failed in the VSS
        /// document. Differential-category components are skipped, matching the components that
        /// were never selected in SelectRemoteVssComponent.
        /// </summary>
        private void WaitForRemoteOperationsToComplete(IVssBackupComponents vssRestore)
        {
            foreach (KeyValuePair<string, VssOperationConfig> remoteOperationConfigPair in RemoteOperationConfigs)
            {
                string serverName = remoteOperationConfigPair.Key;
                VssOperationConfig remoteOperationConfig = remoteOperationConfigPair.Value;

                bool remoteOperationSuccess = OperationManager.Instance.WaitForOperationCompleteNotification(RestoreConfig.OperationGuid, remoteOperationConfig.OperationGuid, serverName);

                IList<VssComponent> remoteOperationComponents;
                if (!RemoteOperationComponents.TryGetValue(serverName, out remoteOperationComponents))
                {
                    // Every server with a config should also have a component list, because both
                    // are registered together. A missing list aborts the restore.
                    throw new PBException(string.Format("Could not find collection of remote components for operation on server {0}", serverName));
                }

                foreach (VssWriterComponent remoteOperationComponent in remoteOperationComponents)
                {
                    if (remoteOperationComponent.Category == VssComponentCategory.DifferentialBackup) continue;

                    using (IVssComponent vssComponent = VssComponentHelper.FindVssComponent(vssRestore, remoteOperationComponent.WriterId, remoteOperationComponent.Name))
                    {
                        vssRestore.SetFileRestoreStatus(remoteOperationComponent.WriterId, vssComponent.ComponentType, vssComponent.LogicalPath, vssComponent.ComponentName,
                            remoteOperationSuccess ? VssFileRestoreStatus.All : VssFileRestoreStatus.Failed);
                    }
                }
            }
        }

        /// <summary>
        /// Stops a version-specific set of SharePoint services while holding a lock on the
        /// provider's shared StoppedServices list, plus W3SVC for farm or search restores. A
        /// version not listed stops only W3SVC, and only when one of those flags is set.
        /// </summary>
        private void StopServices()
        {
            IList<string> stoppedServices = VssSPProtectionProvider.Instance.StoppedServices;
            lock (stoppedServices)
            {
                switch (BackupServer.Instance.SharePointVersion)
                {
                    case SharePointVersion.SharePoint2010:
                        StopService("SPTimerV4");
                        StopService("SPSearch4");
                        StopService("OSearch14");
                        StopService("SPAdminV4");
                        break;
                    case SharePointVersion.SharePoint2013:
                    case SharePointVersion.SharePoint2016:
                        StopService("SPTimerV4");
                        StopService("OSearch15");
                        StopService("SPAdminV4");
                        StopService("SPSearchHostController");
                        break;
                }

                if (fullFarmRestore || searchComponentsRestore)
                {
                    StopService("W3SVC");
                }
            }
        }
        /// <summary>
        /// With a related differential restore, at most one search service is started. It must both
        /// be flagged by SelectVssComponent and be present in StoppedServices. Otherwise every
        /// recorded stopped service is started in list order, and then each user-stopped pair is
        /// started on its server. Start failures are logged, not thrown.
        /// </summary>
        private void RestartServices()
        {
            if(RestoreConfig.HasRelatedDifferentialRestore)
            {
                IList<string> stoppedServices = VssSPProtectionProvider.Instance.StoppedServices;
                lock (stoppedServices)
                {
                    switch (BackupServer.Instance.SharePointVersion)
                    {
                        case SharePointVersion.SharePoint2010:
                            if (restartSPServerSearchServiceBeforeDifferentialRestore && VssSPProtectionProvider.Instance.StoppedServices.Contains("OSearch14"))
                            {
                                StartService("OSearch14");
                            }
                            else if (restartSPFoundationSearchServiceBeforeDifferentialRestore && VssSPProtectionProvider.Instance.StoppedServices.Contains("SPSearch4"))
                            {
                                StartService("SPSearch4");
                            }
                            break;
                        case SharePointVersion.SharePoint2013:
                            if (restartSPServerSearchServiceBeforeDifferentialRestore && VssSPProtectionProvider.Instance.StoppedServices.Contains("OSearch15"))
                            {
                                StartService("OSearch15");
                            }
                            break;

                        case SharePointVersion.SharePoint2016:
                            if (restartSPServerSearchServiceBeforeDifferentialRestore && VssSPProtectionProvider.Instance.StoppedServices.Contains("OSearch16"))
                            {
                                StartService("OSearch16");
                            }
                            break;
                    }
                }
            }
            else
            {
                IList<string> stoppedServices = VssSPProtectionProvider.Instance.StoppedServices;
                lock (stoppedServices)
                {
                    // StopService inserts at index 0, so this order is the reverse of the stop
                    // order. For example, stopping SPTimerV4 and then OSearch15 starts OSearch15
                    // first.
                    foreach (string service in VssSPProtectionProvider.Instance.StoppedServices)
                    {
                        StartService(service);
                    }
                }

                foreach (KeyValuePair<string, string> serviceNamePair in UserStoppedServices)
                {
                    try
                    {
                        ServiceHelper.StartService(serviceNamePair.Key, serviceNamePair.Value, null);
                    }
                    catch (Exception serviceException)
                    {
                        Logger.Instance.Warn(string.Format("There was a problem starting the service: {0}, the exception was: {1}",
                            serviceNamePair.Key, serviceException.Message), serviceException);
                    }
                }
            }
        }

        /// <summary>
        /// On a content protection provider, it first records which copies of this service are down
        /// on search and application servers. It stops the local service only if it is installed,
        /// can stop and is not already stopped. If the 60-second wait times out or any call throws,
        /// the error is logged and the name is not recorded in StoppedServices, so RestartServices
        /// will not start it.
        /// </summary>
        private static void StopService(string serviceName)
        {
            if (BackupServer.Instance.IsContentProtectionProvider)
            {
                CheckServicesStoppedbyUser(serviceName);
            }

            if (BackupServer.Instance.InstalledServices.Contains(serviceName))
            {
                try
                {
                    using (ServiceController service = new ServiceController(serviceName))
                    {
                        if (service.CanStop && service.Status != ServiceControllerStatus.Stopped)
                        {
                            Logger.Instance.Debug(string.Format("Stopping service {0}...", serviceName));
                            service.Stop();
                            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                            // Insert at index 0 keeps the list newest-first, which sets the order
                            // used by RestartServices.
                            VssSPProtectionProvider.Instance.StoppedServices.Insert(0, serviceName);
                            Logger.Instance.Debug(string.Format("Service {0} stopped!", serviceName));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug(string.Format("Could not stop service {0} because of: {1}", serviceName, ex.Message), ex);
                }
            }
        }

        /// <summary>
        /// Asks the SSP provider for live servers and checks this service on each search or
        /// application server. If the provider cannot be obtained, it only logs and returns.
        /// </summary>
        private static void CheckServicesStoppedbyUser(string serviceName)
        {
            ISPProtectionProvider dssdProtectionProvider = null;
            try
            {
                dssdProtectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.SSP);
            }
            catch (Exception spEx)
            {
                Logger.Instance.Warn(LocalizedStrings.Unexpected_VssRequest_RestoreServiceApp, spEx);
            }

            if (dssdProtectionProvider != null)
            {
                PBIndexedList<Shared.SPWrappers.PBSerializedObject> liveServers = dssdProtectionProvider.GetLiveServers();
                foreach (Shared.SPWrappers.Live.LivePBServer item in liveServers)
                {
                    if (item.Role == PBServerRole.SPsearch || item.Role == PBServerRole.SPapplication)
                    {
                        // Starts as Stopped, so a status query that throws counts the service as
                        // stopped and queues it. Any state other than Running or StartPending,
                        // such as Paused, also counts.
                        ServiceControllerStatus serviceStatusFromSpServer = ServiceControllerStatus.Stopped;
                        try
                        {
                            serviceStatusFromSpServer = ServiceHelper.GetServiceStatus(serviceName, item.Name, null,
                                BackupServer.Instance.ServiceConfig.ServiceStatusTimeout);
                        }
                        catch (Exception serviceException)
                        {
                            Logger.Instance.Warn(string.Format("There was a problem retrieving the status of the service: {0}, the exception was: {1}",
                                serviceName, serviceException.Message), serviceException);
                        }
                        if (serviceStatusFromSpServer != ServiceControllerStatus.Running && serviceStatusFromSpServer != ServiceControllerStatus.StartPending)
                        {
                            // Each call appends without checking for duplicates, so a service
                            // stopped through both StopServices and the writer restart can be
                            // queued twice for the same server.
                            UserStoppedServices.Add(new KeyValuePair<string, string>(serviceName, item.Name));
                            Logger.Instance.Warn(string.Format("The service {0} is stopped, adding to the UserStoppedServices list, we will start it in order to perform the restore.", serviceName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the service only when its state is exactly Stopped, so paused or pending services
        /// are left alone. Any error, including a timeout after 60 seconds, is logged at debug
        /// level and not rethrown.
        /// </summary>
        private static void StartService(string serviceName)
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        Logger.Instance.Debug(string.Format("Starting service {0}...", serviceName));
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                        Logger.Instance.Debug(string.Format("Service {0} started!", serviceName));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(string.Format("Could not restart service {0} because of: {1}", serviceName, ex.Message), ex);
            }
        }

        /// <summary>
        /// Stops every recorded user-stopped service on its server again, logging failures. The
        /// static list is then cleared, so pairs from this restore never carry into the next one.
        /// </summary>
        private void StopUserStoppedServices()
        {
            foreach (KeyValuePair<string, string> serviceNamePair in UserStoppedServices)
            {
                try
                {
                    ServiceHelper.StopService(serviceNamePair.Key, serviceNamePair.Value, null);
                }
                catch (Exception serviceException)
                {
                    Logger.Instance.Warn(string.Format("There was a problem stopping the status of the service: {0}, the exception was: {1}",
                        serviceNamePair.Key, serviceException.Message), serviceException);
                }
            }
            UserStoppedServices.Clear();
        }
    }
}
