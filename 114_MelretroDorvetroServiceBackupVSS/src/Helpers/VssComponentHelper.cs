/*
 * Discovers a SharePoint farm's backup components through the Volume Shadow Copy Service and finds
 * them again during backup operations. GetVssComponents drives discovery: it ranks the
 * non-web-front-end servers with the local machine first and confirms the writer services are
 * running. It then gathers writer metadata, groups SharePoint and third-party database components
 * under service applications, and derives each server's registry and IIS components from the local
 * ones. The other methods look up components by name and logical path, either in gathered metadata
 * or in the last full backup set. When metadata is missing they throw descriptive PBExceptions.
 */
using Alphaleonis.Win32.Vss;
using VssBackupType = Alphaleonis.Win32.Vss.VssBackupType;
using VssComponentType = Melretro.Dorvetro.Shared.VssComponentType;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Service.Backup.VSS.ApplicationService;
using Melretro.Dorvetro.Service.Backup.VSS.ContentDatabases;
using Melretro.Dorvetro.Service.Backup.VSS.OSearch14;
using Melretro.Dorvetro.Service.Backup.VSS.OSearch15;
using Melretro.Dorvetro.Service.Backup.VSS.SPSearch4;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Properties;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Melretro.Dorvetro.Shared.VSS.SPVssWriter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melretro.Dorvetro.Service.Backup.VSS.Helpers
{
    internal static partial class VssComponentHelper
    {
        /// <summary>
        /// Runs the shared VSS service check, then re-registers the SharePoint writer and confirms
        /// its access control when SPWriterV4 is installed but disabled. If the check throws
        /// VssWriterNotStarted, the method tries to start SPWriterV4 on this machine. If that start
        /// succeeds, the original exception is swallowed and the method returns normally. If the
        /// start fails, the start error is logged and the original exception is thrown again.
        /// </summary>
        internal static void ConfirmVssServicesAreStarted()
        {
            try
            {
                BackupServiceHelper.ConfirmVssServicesAreStarted();
                // Both conditions must hold: an installed service that WMI reports as disabled
                // triggers the writer registration, while a service that is not installed is left
                // alone.
                if (BackupServer.Instance.InstalledServices.Contains("SPWriterV4") &&
                    WmiHelper.IsServiceDisabled("SPWriterV4"))
                {
                    VssSPProtectionProvider.Instance.RegisterSharepointVssWriter();
                    VssSPProtectionProvider.Instance.ConfirmVssAccessControl();
                }
            }
            catch (VssWriterNotStarted e)
            {
                Logger.Instance.Warn("SharePoint Writer service is not started!");
                // A failed start must surface as the writer-not-started condition rather than as
                // the start error, so the start error is only logged and the caught exception is
                // what propagates.
                try
                {
                    ServiceHelper.StartService("SPWriterV4", Environment.MachineName, null);
                }
                catch (Exception serviceException)
                {
                    Logger.Instance.Error(serviceException);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Executes a full Sharepoint farm discovery process
        /// </summary>
        internal static IList<VssComponent> GetVssComponents()
        {
            // Builds the component list in a fixed order. First come SharePoint writer components
            // that are neither service applications nor databases, then one service application
            // node each. Next come registry and IIS components per server, and finally five
            // non-writer components per server. Any failure in the writer section still frees the
            // gathered writer metadata before the exception leaves the method.
            Logger.Instance.Debug("Retrieving SharePoint VSS components...");
            List<VssComponent> vssComponentTree = new List<VssComponent>();
            // This one provider supplies every farm-level input used below: the service
            // application descriptors, the live servers, the database-to-server map and the
            // third-party databases.
            var contentProtectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.ContentProtectionProvider);
            
            // The descriptors are fetched on a pool thread so the fetch overlaps the server
            // ranking and metadata gathering. Any exception becomes an empty list, so a failure
            // only leaves the tree without service application nodes. The Result is read once the
            // writer components are ready, blocking until the task completes.
            var serviceApplicationDescriptorsTask = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    return contentProtectionProvider.RetrieveServiceApplicationDescriptors();
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warn("An error occurred while retrieving the Service Applications descriptors.", ex);
                    return new List<ServiceApplicationDescriptor>();
                }
            });

            List<LivePBServer> servers = new List<LivePBServer>();
            var liveServers = contentProtectionProvider.GetLiveServers();

            // The map is keyed by writer component name and gives the server that hosts that
            // database. It sets ServerName on each SharePoint writer component built below;
            // components absent from the map get a null server name.
            IDictionary<string, string> DbsByServer = contentProtectionProvider.GetDataBasesBySPServer();
            
            foreach (LivePBServer server in liveServers)
            {
                // Web front ends are skipped, so only the remaining roles get registry, IIS and
                // non-writer components. Example: live servers WFE1 (web front end), SQL01 and
                // APP1 (this machine) give the order APP1, SQL01.
                if (server.Role != PBServerRole.WebFrontEnd)
                {
                    if (server.Name.ToUpper().Equals(Environment.MachineName.ToUpper()))
                        servers.Insert(0, server); // make sure this machine will be the first one
                    else
                        servers.Add(server);
                }
            }

            // The services must be running before the backup components object is created;
            // otherwise the SharePoint writer may publish no metadata and discovery would fail.
            ConfirmVssServicesAreStarted();
             
            // The using block disposes the backup components only after the finally block has
            // freed the writer metadata.
            using (IVssBackupComponents vssBackup = VssImplementation.Instance.CreateVssBackupComponents())
            {
                try
                {
                    // Initialising without a saved backup document starts a fresh session.
                    // SetBackupState then asks for component selection, no bootable system state,
                    // backup type Other and no partial file support.
                    vssBackup.InitializeForBackup(null);
                    vssBackup.SetBackupState(true, false, VssBackupType.Other, false);
                    
                    //gather the metadata 
                    List<Guid> writerIds = new List<Guid>();
                    // These eight writer ids are the ones whose metadata is requested. The later
                    // lookups for the SharePoint writer, the SQL writer, the search writers and
                    // the registry and IIS writers all search the metadata gathered here.
                    writerIds.Add(SharedConstants.WriterIdSPVSSWriter);
                    writerIds.Add(SharedConstants.WriterIdSQLWriter);
                    writerIds.Add(SharedConstants.WriterIdRegistryWriter);
                    writerIds.Add(SharedConstants.WriterIdIISConfigWriter);
                    writerIds.Add(SharedConstants.WriterIdIISMetabaseWriter);
                    writerIds.Add(SharedConstants.WriterIdSPSearch4Writer);
                    writerIds.Add(SharedConstants.WriterIdOSearch14Writer);
                    writerIds.Add(SharedConstants.WriterIdOSearch15Writer);

                    // Every later WriterMetadata lookup in this method, and in the helpers it
                    // calls with vssBackup, reads the result of this call.
                    VssUtility.GatherWriterMetadata(vssBackup, writerIds);
                    
                    //only include components from the SPVSSWriter,SQLWriter,Registry Writer and IIS Writer
                    //because these are the components we are interested in

                    
                    IVssExamineWriterMetadata spVssWriterMetadata = vssBackup.WriterMetadata.FirstOrDefault(testMetadata => testMetadata.WriterId.Equals(SharedConstants.WriterIdSPVSSWriter));

                    // VssComponentsNotRetrieved always throws a PBException with troubleshooting
                    // steps, so a missing SharePoint writer document ends discovery with that
                    // exception.
                    if (spVssWriterMetadata == null)
                    {
                        VssComponentsNotRetrieved();
                        return vssComponentTree;
                    }

                    List<VssWriterComponent> localComponents = new List<VssWriterComponent>();
                    // Select is lazy, so BuildVssWriterComponent runs for each SharePoint writer
                    // component only when AddRange enumerates it. Each component keeps its writer
                    // name unchanged and takes its server from the database map.
                    IEnumerable<VssWriterComponent> parentComponents =
                        spVssWriterMetadata.Components.Select(wmComponent =>
                            BuildVssWriterComponent(spVssWriterMetadata.WriterId, wmComponent, wmComponent.ComponentName,
                                DbsByServer.ContainsKey(wmComponent.ComponentName)
                                    ? DbsByServer[wmComponent.ComponentName]
                                    : default(string)));
                    // Third-party databases are appended after the SharePoint writer's own
                    // components, so both kinds go through the same local-metadata check and the
                    // same tree construction.
                    localComponents.AddRange(parentComponents);
                    //Third Party Databases                
                    localComponents.AddRange(discoverThirdPartyDatabases(contentProtectionProvider, vssBackup));

                    // An empty list, from a writer document without components and no third-party
                    // databases, is treated the same as a missing writer document and throws.
                    if (localComponents.Count == 0)
                    {
                        VssComponentsNotRetrieved();
                        return vssComponentTree;
                    }

                    //Remove from local components list the components that have a dependency but does not have a local writer metadata document
                    var toRemoveLocalComponents = new List<VssWriterComponent>();
                    // A component counts as local when its ServerName equals the upper-cased
                    // machine name. It is dropped when its own writer, or the writer of any of its
                    // dependencies, has no metadata document with at least one component.
                    // Candidates are collected first and removed in a second loop, because
                    // removing from localComponents while enumerating it would throw
                    // InvalidOperationException.
                    foreach (VssWriterComponent localComponent in localComponents)
                    {
                        if (localComponent.ServerName.Equals(Environment.MachineName.ToUpper()))
                            if (!DoesComponentHasValidLocalWriterMetadata(vssBackup, localComponent))
                            { 
                                if(!toRemoveLocalComponents.Contains(localComponent))
                                     toRemoveLocalComponents.Add(localComponent);
                            }
                        
                    }

                    foreach (VssWriterComponent toRemoveLocalComponent in toRemoveLocalComponents)
                    {
                        Logger.Instance.Debug(string.Format("Removing component {0} ({1}) because this has a local dependency without a writer metadata document", toRemoveLocalComponent.Name, toRemoveLocalComponent.Description));
                        // Search writer components get a specific warning as they are removed, so
                        // a user sees why the search data is missing from the tree.
                        if (toRemoveLocalComponent.WriterId == SharedConstants.WriterIdOSearch14Writer ||
                            toRemoveLocalComponent.WriterId == SharedConstants.WriterIdOSearch15Writer)
                        {
                            Logger.Instance.Warn(ErrorMessages._1210108);
                        }
                        else if (toRemoveLocalComponent.WriterId == SharedConstants.WriterIdSPSearch4Writer)
                        {
                            Logger.Instance.Warn(ErrorMessages._1210109);
                        }
                        localComponents.Remove(toRemoveLocalComponent);
                    }

                    // Logs the components after the removals, so only components that go on to the
                    // tree are listed.
                    Logger.Instance.Verbose("SharePoint VSS writer components retrieved:");
                    foreach (VssWriterComponent vssWriterComponent in localComponents)
                    {
                        Logger.Instance.Verbose(string.Format("Name: {0} | LogicalPath: {1} | Category {2}", vssWriterComponent.Name,vssWriterComponent.LogicalPath,VssFarmComponentHelper.GetComponentCategory(vssWriterComponent)));

                    }
                    // Blocks on the descriptor task here; ConstructServiceAppTree needs both the
                    // filtered writer components and the descriptors.
                    vssComponentTree.AddRange(ConstructServiceAppTree(localComponents, serviceApplicationDescriptorsTask.Result));


                    //get the writer metadata and components for non SP writers and for remote servers
                    List<VssWriterComponent> localNonSPWriterComponents = new List<VssWriterComponent>();
                    // The order of servers matters: the local server comes first and fills
                    // localNonSPWriterComponents from its own metadata. Each remote server then
                    // copies those entries with its own name. If this machine is not among the
                    // ranked servers, for example because it is a web front end, the list stays
                    // empty and remote servers get no registry or IIS components.
                    foreach (LivePBServer server in servers)
                    {
                        bool isLocalServer = server.Name.ToUpper().Equals(Environment.MachineName.ToUpper());

                        // One call per writer and server: the registry writer, the IIS
                        // configuration writer and the IIS metabase writer each add their
                        // components for this server.
                        BuildNonSPWriterComponents(vssBackup, SharedConstants.WriterIdRegistryWriter,
                                                   server.Name, isLocalServer, vssComponentTree,
                                                   localNonSPWriterComponents);
                        BuildNonSPWriterComponents(vssBackup, SharedConstants.WriterIdIISConfigWriter,
                                                   server.Name, isLocalServer, vssComponentTree,
                                                   localNonSPWriterComponents);
                        BuildNonSPWriterComponents(vssBackup, SharedConstants.WriterIdIISMetabaseWriter,
                                                   server.Name, isLocalServer, vssComponentTree,
                                                   localNonSPWriterComponents);
                    }
                }
                finally
                {
                    try
                    {
                        // Errors while freeing metadata are ignored so they can neither mask an
                        // exception from the try block nor fail a discovery that already
                        // succeeded.
                        vssBackup.FreeWriterMetadata();
                    }
                    catch
                    {
                    }
                }
            }

            //Add "NonWriterComponents"
            foreach (LivePBServer server in servers)
            {
                //Root
                vssComponentTree.Add(VssNonWriterComponentFactory.BuildNonWriterComponent(
                        string.Format("SharePoint_Root_{0}", server.Name), server.Name));

               //GAC
               vssComponentTree.Add(VssNonWriterComponentFactory.BuildNonWriterComponent(
                       string.Format("Global_Assembly_Cache_{0}", server.Name), server.Name));

               //.NET Framework Configuration                    
               vssComponentTree.Add(VssNonWriterComponentFactory.BuildNonWriterComponent(
                       string.Format("NET_Framework_Configuration_{0}", server.Name), server.Name));

                //Web Application Roots
                vssComponentTree.Add(VssNonWriterComponentFactory.BuildNonWriterComponent(
                        string.Format("Web_Application_Roots_{0}", server.Name), server.Name));
                
                //Certificate Store
                vssComponentTree.Add(VssNonWriterComponentFactory.BuildNonWriterComponent(
                        string.Format("Certificate_Store_{0}", server.Name), server.Name));
            }

            // Contains, per ranked server, the registry and IIS writer components plus five
            // non-writer components (SharePoint root, GAC, .NET configuration, web application
            // roots and certificate store), all named with a server suffix.
            return vssComponentTree;
        }

        /// <summary>
        /// Groups writer components under service application nodes. Components outside the
        /// ServiceApplication and SPDataBase categories pass straight to the tree. A database
        /// enters the tree only when a descriptor lists it by exact, case-sensitive name.
        /// ServiceApplication components enter only as children of a descriptor whose first
        /// database shares their logical path root. Components of either category that no
        /// descriptor claims are left out of the result.
        /// </summary>
        private static List<VssComponent> ConstructServiceAppTree(IEnumerable<VssWriterComponent> components, List<ServiceApplicationDescriptor> services)
        {
            var vssComponentTree = new List<VssComponent>();
            string rootLogicalPath =  string.Empty;
            // Add All components from Virtual Server Category and remove them from the original collection
            foreach (VssWriterComponent vssWriterComponent in components.Where(c => VssFarmComponentHelper.GetComponentCategory(c) != VssComponentCategory.ServiceApplication && VssFarmComponentHelper.GetComponentCategory(c) != VssComponentCategory.SPDataBase))
            {
                vssComponentTree.Add(vssWriterComponent);
            }

            // Get all Service Application Components, remove this components from the original components collection and make himself the parent component
            List<VssWriterComponent> nonParentedComponents = new List<VssWriterComponent>();
            // ServiceApplication components start out unparented; a component is taken off this
            // list only when a descriptor names it as one of its databases.
            nonParentedComponents.AddRange(components.Where(comp => VssFarmComponentHelper.GetComponentCategory(comp) == VssComponentCategory.ServiceApplication));

            foreach (var service in services)
            {
                
                // Each descriptor becomes a non-writer node with its id, name and type name,
                // whether or not any of its databases are found.
                var serviceAppComponent = new VssAppServiceNonWriterComponent(service.Id, service.Name, service.TypeName);
                foreach (string database in service.AsociatedDatabases)
                {
                    // The database lookup searches every component, not only the unparented list,
                    // so a database of any category can be attached to a service.
                    var databaseComponent = components.FirstOrDefault(c => c.Name.Equals(database));
                    if (databaseComponent == null)
                    {
                        // A missing database is logged and skipped, so the service still appears
                        // with the databases that were found.
                        var traceMessage = string.Format("Database Component not found '{0}'", database);
                        Logger.Instance.Warn(traceMessage);                        
                        continue;    
                    } 
                    
                        serviceAppComponent.DatabaseComponent.Add(databaseComponent);
                        nonParentedComponents.Remove(databaseComponent);
                }

                if (serviceAppComponent.DatabaseComponent.Any())
                {
                    // The root is the first backslash-separated segment of the first attached
                    // database's logical path. Example: a database with path SQL01\SearchAdmin
                    // gives SQL01, so an unparented component with path SQL01\Crawl becomes a
                    // child of this service.
                    rootLogicalPath = serviceAppComponent.DatabaseComponent[0].LogicalPath.Split("\\".ToArray())[0];

                    //Get All the components that start off that same tree...   
                    if (!string.IsNullOrEmpty(rootLogicalPath))
                    {
                        // Matched children stay in nonParentedComponents, so a later service with
                        // the same root also receives them.
                        var childComponents = nonParentedComponents.Where(c => c.LogicalPath.StartsWith(rootLogicalPath));
                        serviceAppComponent.ChildComponents.AddRange(childComponents);
                    }
                }

                // Every service node is marked ServiceApplication regardless of its contents, so
                // category checks elsewhere treat it as a service application.
                serviceAppComponent.Category = VssComponentCategory.ServiceApplication;               
                vssComponentTree.Add(serviceAppComponent);
            }

            return vssComponentTree;
        }
        
        /// <summary>
        /// Turns each third-party database reported by the provider into a SQL writer component
        /// with server name and ThirdPartyDatabase category set.
        /// </summary>
        private static List<VssWriterComponent> discoverThirdPartyDatabases(ISPProtectionProvider contentProtectionProvider, IVssBackupComponents vssBackup)
        {

            IVssExamineWriterMetadata sqlVssWriterMetadata =
                vssBackup.WriterMetadata.FirstOrDefault(
                    testMetadata => testMetadata.WriterId.Equals(SharedConstants.WriterIdSQLWriter));
            
            List<VssWriterComponent> thirdPartyComponents = new List<VssWriterComponent>();
            foreach (ThridPartyDBInfo tpInfo in contentProtectionProvider.GetThirdPartyDatabases())
            {
                var thridPartyComponent = new VssWriterComponent(tpInfo.LogicalPath, SharedConstants.WriterIdSQLWriter, tpInfo.ComponentName,"Third Party Database",VssComponentType.Database,true,true,true);
                thridPartyComponent.ServerName = tpInfo.ServerName;
                thridPartyComponent.Category = VssComponentCategory.ThirdPartyDatabase;
                thirdPartyComponents.Add(thridPartyComponent);
                // Each third-party component depends on itself: same logical path, writer and
                // name. The SQL writer therefore appears among its dependencies for
                // GetEnabledWriters and for the local metadata check in GetVssComponents.
                var dependency = new VssWriterComponentDependency(thridPartyComponent.LogicalPath, thridPartyComponent.WriterId, thridPartyComponent.Name);
                // The dependency takes the component's last full backup config and server name as
                // well, so it points at the same server and backup history as its owner.
                dependency.LastFullBackupConfig = thridPartyComponent.LastFullBackupConfig;
                dependency.ServerName = thridPartyComponent.ServerName;
                thridPartyComponent.Dependencies.Add(dependency);
            }
            return thirdPartyComponents;
        }
        /// <summary>
        /// gets a list of enabled writer id for the currently selected vss components
        /// </summary>
        internal static List<Guid> GetEnabledWriters(IList<VssComponent> vssComponents, IList<VssComponentDependency> remoteDependencies)
        {
            // Collects the writer ids needed by the selected components, skipping any component
            // whose Selected flag is false. Example: a selected SharePoint writer component with a
            // dependency on the SQL writer adds both ids. Each writer id is added at most once per
            // call level.
            List<Guid> retval = new List<Guid>();
            foreach (VssComponent testComponent in vssComponents)
            {
                if (testComponent.Selected)
                {
                    var vssServiceAppComponent = testComponent as VssAppServiceNonWriterComponent;
                    // A service application node has no writer of its own; its databases and
                    // children are walked recursively, and each still counts only when it is
                    // selected itself.
                    if (vssServiceAppComponent != null)
                    {
                        // work with dependencies of the childs and the child components
                        retval.AddRange(GetEnabledWriters(vssServiceAppComponent.DatabaseComponent.Cast<VssComponent>().ToList(), remoteDependencies));
                        retval.AddRange(GetEnabledWriters(vssServiceAppComponent.ChildComponents.Cast<VssComponent>().ToList(), remoteDependencies));
                    }
                    else
                    {
                        var vssWriterComponent = testComponent as VssWriterComponent;
                        if (vssWriterComponent != null)
                        {
                            //if it is not any of the writers
                            if (!retval.Contains(vssWriterComponent.WriterId))
                            {
                                retval.Add(vssWriterComponent.WriterId);                            
                            }

                            // Dependency writers are enabled together with the component's own
                            // writer; skipping them would leave the writers for a component's
                            // dependencies, such as the SQL writer, out of the list.
                            foreach (VssWriterComponentDependency dependency in vssWriterComponent.Dependencies)
                            {
                                if (!retval.Contains(dependency.WriterId))
                                {
                                    retval.Add(dependency.WriterId);
                                }
                            }
                        }                        
                    }                    
                }
            }

            //Backup dependencies
            if (remoteDependencies != null)
            {
                // Only writer dependencies carry a writer id; other dependency types are skipped,
                // and a null list adds nothing.
                foreach (VssComponentDependency vssComponentDependency in remoteDependencies)
                {
                    VssWriterComponentDependency writerComponentDependency =
                        vssComponentDependency as VssWriterComponentDependency;

                    if (writerComponentDependency != null)
                    {
                        if (!retval.Contains(writerComponentDependency.WriterId))
                        {
                            retval.Add(writerComponentDependency.WriterId);
                        }
                    }
                }
            }

            return retval;

        }

        /// <summary>
        /// Copies a local registry or IIS component for another server. The machine suffix is
        /// stripped from the local name and the target server is appended instead: if stripping
        /// gives Registry, the copy for SQL01 is named Registry_SQL01. Logical path, writer,
        /// description, type and backup and restore selectability carry over.
        /// </summary>
        internal static VssWriterComponent BuildRemoteVssWriterComponent(VssWriterComponent localWriterComponent, string serverName)
        {
            string remoteComponentName = VssWriterComponent.RemoveMachineNameFromComponentName(localWriterComponent.Name);

            VssWriterComponent remoteWriterComponent = new VssWriterComponent(localWriterComponent.LogicalPath, localWriterComponent.WriterId,
                                                          string.Format("{0}_{1}", remoteComponentName, serverName),
                                                          localWriterComponent.Description,
                                                          localWriterComponent.ComponentType,
                                                          localWriterComponent.SelectableForBackup,
                                                          localWriterComponent.SelectableForRestore, false);
            remoteWriterComponent.ServerName = serverName;
            // Category and display name are computed from the new component after its name and
            // server name are set.
            remoteWriterComponent.Category = VssFarmComponentHelper.GetComponentCategory(remoteWriterComponent);
            remoteWriterComponent.DisplayName = VssFarmComponentHelper.GetDisplayName(remoteWriterComponent);

            //add dependency
            VssWriterComponentDependency dependency = new VssWriterComponentDependency(remoteWriterComponent.LogicalPath,
                                                                    remoteWriterComponent.WriterId,
                                                                    remoteWriterComponent.Name);
            dependency.LastFullBackupConfig = remoteWriterComponent.LastFullBackupConfig;
            dependency.ServerName = serverName;
            remoteWriterComponent.Dependencies.Add(dependency);
            return remoteWriterComponent;
        }

        /// <summary>
        /// Determine if a component has a remote dependency
        /// </summary>
        /// <param name="vssComponent"></param>
        /// <returns></returns>
        internal static bool ComponentHasRemoteDependency(VssComponent vssComponent)
        {
            Logger.Instance.Debug(string.Format("Detecting whether component {0} has a remote dependency...", vssComponent.Name));
            Logger.Instance.Debug(string.Format("Component {0} has server name {1}", vssComponent.Name, vssComponent.ServerName));
            // True only for a non-empty server name that differs from the upper-cased machine
            // name. Equals is an ordinal comparison here, so the stored name must match exactly.
            // Example: server SQL01 on machine app1 compares against APP1 and returns true; a null
            // or empty server name returns false.
            if (!string.IsNullOrEmpty(vssComponent.ServerName) && !vssComponent.ServerName.Equals(Environment.MachineName.ToUpper()))
            {
                return true;
            }
            return false;
        }

        internal static bool DoesWriterMetadataExist(IVssBackupComponents vssBackup, Guid writerId)
        {
            IVssExamineWriterMetadata writerMetadata = vssBackup.WriterMetadata.FirstOrDefault(testMetadata => testMetadata.WriterId.Equals(writerId));
            // A document that exists but lists no components counts as missing.
            if (writerMetadata != null && writerMetadata.Components.Count > 0)
            {
                return true;
            }
            return false;
        }

        internal static bool DoesComponentHasValidLocalWriterMetadata(IVssBackupComponents vssBackup, VssWriterComponent vssComponent)
        {
            // Valid only when the component's own writer and the writer of every dependency have a
            // document with components; the first missing one returns false.
            if (!DoesWriterMetadataExist(vssBackup, vssComponent.WriterId))
                return false;

            foreach (VssWriterComponentDependency dependency in vssComponent.Dependencies)
            {
                if (!DoesWriterMetadataExist(vssBackup, dependency.WriterId))
                    return false;
            }
            
            return true;
        }
        internal static bool DoesWMComponentExist(IVssBackupComponents vssBackup, Guid writerId,
                                                 string componentName, string logicalPath)
        {
            // The using block disposes the metadata entry it found; when no entry is found the
            // variable is null and nothing is disposed.
            using (IVssExamineWriterMetadata writerMetadata = vssBackup.WriterMetadata.FirstOrDefault(testWriterMetadata => testWriterMetadata.WriterId.Equals(writerId)))
            {
                if (writerMetadata == null)
                {
                    // WriterMetadataNotFound always throws, so a missing document ends the call
                    // with a PBException rather than a false result.
                    Logger.Instance.Verbose(string.Format("Component not found - Name: '{0}', Logical Path: {1}", componentName, logicalPath));
                    WriterMetadataNotFound(writerId);
                    return false;
                }

                IVssWMComponent wmComponent = null;

                string componentNameWithoutMachineName =
                    VssWriterComponent.RemoveMachineNameFromComponentName(componentName);

                // For the SharePoint writer, a name match is not enough: the logical path must
                // match exactly, case-sensitively, and the loop keeps searching past name matches
                // with other paths. Names match case-insensitively with or without the machine
                // suffix.
                if (writerId.Equals(SharedConstants.WriterIdSPVSSWriter))
                {
                    Logger.Instance.Verbose(string.Format("Validating if the component {0} with logical path:{1} exists.", componentName, logicalPath));
                        foreach (IVssWMComponent testComponent in writerMetadata.Components)
                        {
                            if (testComponent.ComponentName.Equals(componentName, StringComparison.CurrentCultureIgnoreCase)
                                || testComponent.ComponentName.Equals(componentNameWithoutMachineName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                Logger.Instance.Verbose(string.Format("Component Name: {0} \t LogicalPath: {1}.",
                                                                              testComponent.ComponentName,
                                                                              testComponent.LogicalPath));

                                if (testComponent.LogicalPath.Equals(logicalPath))
                                {
                                    wmComponent = testComponent;
                                    break;
                                }
                            }
                        }
                }
                else
                {
                    Logger.Instance.Verbose(string.Format("Validating if the component {0} exists.", componentName));
                    //validate if the componenent exists
                    //in the supported writers except the SPVSSWriter
                    //we don't care about the logical path of the component                
                    foreach (IVssWMComponent testComponent in writerMetadata.Components)
                    {
                        if (testComponent.ComponentName.Equals(componentName, StringComparison.CurrentCultureIgnoreCase)
                            || testComponent.ComponentName.Equals(componentNameWithoutMachineName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            Logger.Instance.Verbose(
                                string.Format("Component Name: {0}, logicalPath: {1}, DependencyLogicalPath: {2}.", testComponent.ComponentName, testComponent.LogicalPath,
                                              logicalPath));
                            
                            wmComponent = testComponent;
                            break;
                        }
                    }
                }

                return wmComponent != null;
            }
        }
        /// <summary>
        /// Returns the writer component matching the name and logical path and sets
        /// writerInstanceId to the writer's instance id. A missing writer document throws through
        /// WriterMetadataNotFound. A component found neither under its name nor under its name
        /// without the machine suffix throws a PBException.
        /// </summary>
        internal static IVssWMComponent FindWMComponent(IVssBackupComponents vssBackup, Guid writerId,
                                                     string componentName, string logicalPath,out Guid writerInstanceId)
        {

            using (IVssExamineWriterMetadata writerMetadata = vssBackup.WriterMetadata.FirstOrDefault(testWriterMetadata => testWriterMetadata.WriterId.Equals(writerId)))
            {
                if (writerMetadata == null)
                {
                    Logger.Instance.Verbose(string.Format("Component not found - Name: '{0}', Logical Path: {1}", componentName, logicalPath));
                    WriterMetadataNotFound(writerId);
                    writerInstanceId = Guid.Empty;
                    return null;
                }
                Exception supressedEx = null;
                writerInstanceId = writerMetadata.InstanceId;
                if (!string.IsNullOrEmpty(logicalPath))
                {
                    SharedHelper.NormalizeLogicalPath(logicalPath);
                }
                IVssWMComponent wmComponent = null;
                try
                {
                    // An exception from the first search is kept and becomes the inner exception
                    // if the suffix-free retry also finds nothing.
                    wmComponent = SearchComponent(writerMetadata, componentName, logicalPath, writerId);
                }
                catch (Exception ex)
                {
                    supressedEx = ex;
                }

                //There are some cases where the component name is modified due to unknown errors (we add the machine name to the file path of the databases that don't have it)
                //We encourage the user to re-run a discovery but we want this to work properly
                if (wmComponent == null)
                {
                    string componentNameWithoutMachineName =
                    VssWriterComponent.RemoveMachineNameFromComponentName(componentName);

                    // The retry runs only when stripping actually changed the name; the retry's
                    // own exceptions are not caught.
                    if(!componentNameWithoutMachineName.Equals(componentName,StringComparison.CurrentCultureIgnoreCase))
                        wmComponent = SearchComponent(writerMetadata, componentNameWithoutMachineName, logicalPath, writerId);

                    if (wmComponent == null)
                        throw new PBException(string.Format("Component {0} not found in writer metadata document for writer {1}", componentName, writerId), supressedEx);
                    
                }

                return wmComponent;
            }

        }

       

        /// <summary>
        /// Picks one component among those whose name matches case-insensitively. For the
        /// SharePoint writer or a non-empty logical path, a component's path must equal the given
        /// path, its normalised form or its first backslash segment. Example: SQL01\Content1 also
        /// accepts a component whose path is just SQL01. When no path match is found and exactly
        /// one component has the name, that one is returned regardless of its path. Otherwise the
        /// result is null.
        /// </summary>
        private static IVssWMComponent SearchComponent(IVssExamineWriterMetadata writerMetadata, string componentName, string logicalPath, Guid writerId)
        {
            IVssWMComponent wmComponent = null;
            IEnumerable<IVssWMComponent> componentsWithSameName = writerMetadata.Components.Where(testComponent => testComponent.ComponentName.Equals(componentName, StringComparison.CurrentCultureIgnoreCase));
            Logger.Instance.Verbose(string.Format("{0} Components found with name '{1}'", componentsWithSameName.Count(), componentName));
            if (writerId.Equals(SharedConstants.WriterIdSPVSSWriter) || !string.IsNullOrEmpty(logicalPath))
            {
                string normalizedLogicalPath = string.IsNullOrEmpty(logicalPath)
                                                    ? logicalPath
                                                    : SharedHelper.NormalizeLogicalPath(logicalPath);
                if (!string.IsNullOrEmpty(normalizedLogicalPath))
                {
                    string defaultSQLInstanceName = normalizedLogicalPath.Split(@"\".ToArray())[0];
                    wmComponent =
                        componentsWithSameName.FirstOrDefault(
                            component =>
                            component.LogicalPath != null &&
                            (component.LogicalPath.Equals(logicalPath, StringComparison.InvariantCultureIgnoreCase) ||
                             component.LogicalPath.Equals(normalizedLogicalPath, StringComparison.InvariantCultureIgnoreCase) ||
                             component.LogicalPath.Equals(defaultSQLInstanceName, StringComparison.InvariantCultureIgnoreCase)));
                }
                else
                {
                    wmComponent =
                        componentsWithSameName.FirstOrDefault(
                            component => component.LogicalPath != null && component.LogicalPath.Equals(logicalPath, StringComparison.InvariantCultureIgnoreCase));
                }
            }
            // Count re-runs the lazy name filter; the single-candidate fallback also covers
            // writers called without a logical path.
            if (wmComponent == null && componentsWithSameName.Count() == 1)
            {
                wmComponent = componentsWithSameName.ElementAtOrDefault(0);
            }
            return wmComponent;
        }

        /// <summary>
        /// Searches the writer components recorded in the backup components document, not the
        /// writer metadata. The first case-insensitive name match wins, then the name without the
        /// machine suffix. A missing writer entry or a missing component throws a PBException
        /// instead of returning null.
        /// </summary>
        internal static IVssComponent FindVssComponent(IVssBackupComponents vssBackup, Guid writerId, string componentName)
        {

            IVssWriterComponents vssWriterComponents = vssBackup.WriterComponents.FirstOrDefault(testComponent => testComponent.WriterId.Equals(writerId));

            if (vssWriterComponents == null)
            {
                throw new PBException(string.Format("Writer components for writer {0} not found", writerId));
            }

            IVssComponent vssComponent =
                vssWriterComponents.Components.FirstOrDefault(
                    testComponent => testComponent.ComponentName.Equals(componentName, StringComparison.CurrentCultureIgnoreCase));

            if (vssComponent == null)
            {
                string modifiedComponentNameWithoutMachineName =
                    VssWriterComponent.RemoveMachineNameFromComponentName(componentName);

                if (!modifiedComponentNameWithoutMachineName.Equals(componentName, StringComparison.CurrentCultureIgnoreCase))
                {
                    vssComponent = vssWriterComponents.Components.FirstOrDefault(
                        testComponent =>
                        testComponent.ComponentName.Equals(modifiedComponentNameWithoutMachineName,
                                                           StringComparison.CurrentCultureIgnoreCase));

                    if (vssComponent != null)
                        return vssComponent;
                }

                throw new PBException(string.Format("Component {0} not found in writer components for writer {1}", componentName, writerId));
            }
            return vssComponent;
        }

        internal static bool DoesComponentExistInLastFullBackupSet(InternalVssOperationConfig operationConfig, Guid writerId, string componentName)
        {
            // Missing backup set metadata is an error, while a writer with no components or a name
            // without a match simply gives false.
            if (operationConfig.LastFullBackupSetMetadata == null)
            {
                throw new PBException(@"Last full backup set metadata is null");
            }
            IList<VssWriterComponent> vssWriterComponentsFromLastFullBackupSet = operationConfig.LastFullBackupSetMetadata.GetVssComponentsForWriter(writerId);

            if (vssWriterComponentsFromLastFullBackupSet.Count == 0)
            {
                return false;
            }

            // The name comparison is exact and case-sensitive, unlike the machine-suffix fallbacks
            // used for live metadata.
            VssWriterComponent vssWriterComponentFromLastFullBackupSet = vssWriterComponentsFromLastFullBackupSet.FirstOrDefault(testVssComponent => testVssComponent.Name.Equals(componentName));

            if (vssWriterComponentFromLastFullBackupSet == null)
            {
                return false; ;
            }

            return true;
        }

        /// <summary>
        /// Returns the backup stamp stored for the named component in the last full backup set. A
        /// writer with no components there, or no exact name match, logs a debug message and
        /// returns null. Missing set metadata throws.
        /// </summary>
        internal static string GetBackupStampFromLastBackupSet(InternalVssOperationConfig operationConfig, Guid writerId, string componentName)
        {
            if (operationConfig.LastFullBackupSetMetadata == null)
            {
                throw new PBException(string.Format(@"Last full backup set metadata is null; cannot get backup stamp for component {0}", componentName));
            }
            IList<VssWriterComponent> vssWriterComponentsFromLastFullBackupSet = operationConfig.LastFullBackupSetMetadata.GetVssComponentsForWriter(writerId);

            if (vssWriterComponentsFromLastFullBackupSet.Count == 0)
            {
                Logger.Instance.Debug(string.Format(@"There are no components in the last full backup set metadata for the writer {0}", writerId));
                return null;
            }

            VssWriterComponent vssWriterComponentFromLastFullBackupSet = vssWriterComponentsFromLastFullBackupSet.FirstOrDefault(testVssComponent => testVssComponent.Name.Equals(componentName));

            if (vssWriterComponentFromLastFullBackupSet == null)
            {
                Logger.Instance.Debug(string.Format("The component {0} for writer {1} cannot be found in the last backup set metadata", componentName, writerId));
                return null;
            }

            return vssWriterComponentFromLastFullBackupSet.BackupStamp;
        }

        /// <summary>
        /// Adds the non SPVSSWriter components (registry writer, IIS Config and IIS Metabase writer) to the component tree. Works with both local and remote servers.
        /// </summary>
        /// <param name="vssBackup">the IVssBackupComponents object containing the metadata</param>        
        /// <param name="writerId">writerid to build the components</param>
        /// <param name="serverName">the server name to build the component names of the writers</param>
        /// <param name="isLocalServer">boolean flag that indicates if the server is the local machine and all the components should be retrieved using the IVssBackupComponent interface. false if the components needed are remote and should be constructed from the local writer components</param>
        /// <param name="vssComponents">list of components that have been builded from SPVSSWriter/SQLWriter and DatabaseBackupManager, the method will also add the components to this list</param>
        /// <param name="localNonSPWriterComponents">list of local non SPVSSWriter components that will be used to build the remote counterpart of the components.</param>
        private static void BuildNonSPWriterComponents(IVssBackupComponents vssBackup, Guid writerId, string serverName, 
            bool isLocalServer, List<VssComponent> vssComponents, List<VssWriterComponent> localNonSPWriterComponents)
        {
            // For the local server every component of the writer's document is wrapped with the
            // server name appended and recorded in both lists. A missing document adds nothing.
            if (isLocalServer)
            {
                IVssExamineWriterMetadata writerMetadata =
                        vssBackup.WriterMetadata.FirstOrDefault(
                            testMetadata => testMetadata.WriterId.Equals(writerId));

                if (writerMetadata != null)
                {
                    foreach (IVssWMComponent wmComponent in writerMetadata.Components)
                    {
                        VssWriterComponent writerComponent = BuildVssWriterComponent(
                            writerMetadata.WriterId, wmComponent, string.Format("{0}_{1}", wmComponent.ComponentName, serverName));
                        localNonSPWriterComponents.Add(writerComponent);
                        vssComponents.Add(writerComponent);
                    }
                }
            }
            else
            //get the components from the local server and agregate the server name to the end of the component name
            //we insert the component names in the same order of the local server!
            {
                // For a remote server only local entries of this writer are copied, in the order
                // the local pass added them, through BuildRemoteVssWriterComponent.
                foreach (VssWriterComponent localCompoent in localNonSPWriterComponents)
                {
                    if (localCompoent.WriterId.Equals(writerId))
                    {
                        VssWriterComponent remoteComponent = BuildRemoteVssWriterComponent(localCompoent, serverName);

                        vssComponents.Add(remoteComponent);
                    }
                }
            }
        }

        /// <summary>
        /// Always throws; the message lists troubleshooting steps and names this machine where the
        /// writer and backup services should run.
        /// </summary>
        private static void VssComponentsNotRetrieved()
        {
            throw new PBException("Writer metadata for the SharePoint VSS writer could not be retrieved. This usually indicates that the SharePoint VSS Writer service is not working properly." + Environment.NewLine + Environment.NewLine + "This problem might be resolved by trying the following:" + Environment.NewLine + "1. Confirm that SharePoint 2010 Service Pack 1 (or higher) is installed and configured on each server in the SharePoint farm." + Environment.NewLine + string.Format("2. Confirm that the SharePoint VSS Writer service is installed and running on {0}. If not, it can be installed by running \"stsadm -o registerwsswriter\" on {0}.", Environment.MachineName) + Environment.NewLine + string.Format("3. Restart the SharePoint 2010 VSS Writer service on {0}.", Environment.MachineName) + Environment.NewLine + "4. Confirm that multiple instances of SharePoint Foundation search are not running in the SharePoint farm." + Environment.NewLine + string.Format("5. Restart the Brabefen SharePoint Backup service on {0}.", Environment.MachineName) + Environment.NewLine + "If SharePoint is using a AlwaysOn Group Listener, make sure that all SharePoint Search Databases are present and Synchronized correctly in the current Primary Replica.");
        }

        /// <summary>
        /// Maps the known writer ids to a service name for the message and uses (Unknown) for any
        /// other id. It always throws, which callers rely on to stop once a writer document is
        /// missing.
        /// </summary>
        private static void WriterMetadataNotFound(Guid writerId)
        {
            string writerName;
            if (writerId.Equals(SharedConstants.WriterIdOSearch14Writer))
            {
                writerName = "OSearch14";
            }
            else if (writerId.Equals(SharedConstants.WriterIdOSearch15Writer))
            {
                writerName = "OSearch15";
            }
            else if (writerId.Equals(SharedConstants.WriterIdSPSearch4Writer))
            {
                writerName = "SPSearch4";
            }
            else if (writerId.Equals(SharedConstants.WriterIdSQLWriter))
            {
                writerName = "SQLWriter";
            }

            else if(writerId.Equals(SharedConstants.WriterIdSPVSSWriter))
            {
                writerName = "SPWriterV4";
            }
            else
            {
                writerName = "(Unknown)";
            }
            throw new PBException(string.Format("Writer metadata document for writer {0} not found. This could indicate that the service {1} is not running or is otherwise unavailable.", writerId, writerName));
        }


    }

}
