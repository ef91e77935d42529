/*
 * Hosts the SharePoint content-protection provider as a process-wide singleton that the backup
 * service drives through its interface methods. Start waits for the local farm, records the farm
 * id and SharePoint version on BackupServer, and registers the content backup service endpoint
 * taken from the configuration that SetProviderConfiguration stored earlier. It then launches
 * background work: the list item cache monitor, a thread that advertises the content capability to
 * a management service, and one thread per instantiable AsyncTask type found in the loaded
 * assemblies. The remaining methods turn operation configs into backup or restore operations, back
 * up and restore service applications one by one, raise operation events, and pass farm, server
 * and third-party database queries to helper classes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Melretro.IO;
using Melretro.IO.File;
using Melretro.Dorvetro.Service.Backup.Events;
using Melretro.Dorvetro.Service.Backup.Mount;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Service.Backup.VSSWriterProvider;
using Melretro.Dorvetro.SharePoint.Jobs;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Enumerations;
using Melretro.Dorvetro.Shared.Exceptions;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SQL;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Brabefen.SharePointDiscoverTools;
using Brabefen.SharePointDiscoverTools.Helper;
using Brabefen.SharePointDiscoverTools.Nintex;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    public class ContentSPProtectionProvider : ISPProtectionProvider, ISQLService
    {
        /// <summary>
        /// Delegates to the ContentBackupService singleton; nothing is cached here.
        /// </summary>
        public IList<SQLServer> GetSqlServers()
        {
            return Service.ContentBackupService.Instance.GetSQLServers();
        }

        #region Singleton

        /// <summary>
        /// Created during type initialization, so the constructor and its discovery-strategy
        /// registration run once per AppDomain.
        /// </summary>
        private static readonly ContentSPProtectionProvider instance = new ContentSPProtectionProvider();
        public static ContentSPProtectionProvider Instance { get { return instance; } }

        #endregion Singleton

        #region Properties & Attributes

        /// <summary>
        /// Static, so SetProviderConfiguration replaces it for every caller. It stays null until
        /// that method runs, and Start reads its ServiceConfig.
        /// </summary>
        private static SPProtectionProviderConfig providerConfig;
        public static SPProtectionProviderConfig ProviderConfig
        {
            get { return providerConfig; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Registers the Nintex database discovery strategy and hands it GetFarmProperty, so the
        /// strategy can read values from the local farm's property bag.
        /// </summary>
        private ContentSPProtectionProvider()
        {
            ThirdPartyDiscoveryManager.Instance.RegisterDiscoverStrategy(new NintexDbDiscoverStrategy(GetFarmProperty));
        }

        #endregion

        #region ISPProtectionProvider

        /// <summary>
        /// Throws PBException when the farm never becomes reachable, before any shared state is
        /// touched. SetProviderConfiguration must have run first, because the service endpoint
        /// comes from providerConfig. The initialStartAttemptedSignal is not set here; it is passed
        /// to the registration thread, which sets it once registration has succeeded or failed.
        /// </summary>
        public void Start(ManualResetEvent initialStartAttemptedSignal)
        {
            if (!IsSPFarmAvailable())
            {
                throw new PBException("Content Provider is not loading because the SharePoint farm is not available on this server.");
            }

            // FarmId is assigned first because the next line uses it as the key into
            // SpVersionByFarm.
            BackupServer.Instance.FarmId = SPObjectHelper.GetFarmId();
            BackupServer.Instance.SpVersionByFarm[BackupServer.Instance.FarmId] = SharedHelper.GetSharePointVersion(SPObjectHelper.GetFarmBuildVersion());
            // Released only after the farm id and its version are stored, so code waiting on this
            // handle sees both.
            BackupServer.readyToStarServerManagerWaitHandle.Set();
            Broker.RegisterService<Service.ContentBackupService, IContentBackupService>(providerConfig.ServiceConfig.BackupServiceEndpoint);

            // The build version is read again only for logging; a failure here is logged and does
            // not stop startup.
            try
            {
                Logger.Instance.Debug(string.Format(SharedResources.VersionSharepointDebugString, SPObjectHelper.GetFarmBuildVersion()));
            }
            catch (Exception e)
            {
                Logger.Instance.Debug("Failed to log SharePoint version because of:", e);
            }

            // Runs before any background work starts; whatever it throws propagates out of Start.
            SPSecurityHelper.EnsureServiceUserIsSPFarmAdmin();
            // Only logs whether MOSS is present; its own errors are caught inside.
            DoesFarmHaveMossInstalled();
            StartListItemCacheMonitor();
            StartAsyncTasks(initialStartAttemptedSignal);
        }

        /// <summary>
        /// Each step is isolated. A failure creating or starting one task is logged and the loop
        /// moves on to the next type. An error outside the loop is logged and does not reach Start.
        /// </summary>
        private void StartAsyncTasks(ManualResetEvent initialStartAttemptedSignal)
        {
            try
            {
                AsyncTask task = null;
                // Background thread, so it does not keep the process alive; the start signal is
                // passed as its thread parameter.
                Thread contentProtectionThread = new Thread(RegisterContentProtectionCapability) { Name = "Register Content Protection capability", IsBackground = true };
                contentProtectionThread.Start(initialStartAttemptedSignal);
                // The type query is lazy, so the assemblies are scanned here, as the loop
                // enumerates.
                foreach (var type in GetAllTypesSubTypes(typeof(AsyncTask)))
                {
                    // GetAllTypesSubTypes also returns AsyncTask itself and any abstract or open
                    // generic subtypes; this filter keeps only types that Activator can construct.
                    if (ContentSPProtectionProvider.IsValidForInstantiate(type))
                    {
                        try
                        {
                            // Needs a public parameterless constructor; a type without one throws
                            // here and lands in the catch below.
                            task = (AsyncTask)Activator.CreateInstance(type);
                            Thread newThread = new Thread(task.Execute) { Name = task.GetName(), IsBackground = true };
                            newThread.Start();
                            BackupServer.Instance.AddAsyncTask(task);
                        }
                        catch (Exception taskEx)
                        {
                            Logger.Instance.Error(taskEx);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }
        
        /// <summary>
        /// Example: a closed, non-abstract subclass passes, while an abstract base or an open
        /// generic definition such as Foo&lt;T&gt; is rejected. Interfaces are already abstract, so
        /// the third test only repeats that exclusion.
        /// </summary>
        public static bool IsValidForInstantiate(Type testType)
        {
            return !testType.IsAbstract && !testType.IsGenericTypeDefinition && !testType.IsInterface;
        }

        /// <summary>
        /// IsAssignableFrom matches desiredType itself and every type derived from it. An assembly
        /// whose GetTypes throws, for instance on a type-load failure, contributes an empty array
        /// instead of aborting the whole scan.
        /// </summary>
        private IEnumerable<Type> GetAllTypesSubTypes(Type desiredType)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                   .SelectMany(assembly =>
                   {
                       try
                       {
                           return assembly.GetTypes();
                       }
                       catch
                       {
                       }
                       return new Type[0];
                   })
                   .Where(type => desiredType.IsAssignableFrom(type));
        }

        /// <summary>
        /// Only stops the list item cache. The registration thread and the async task threads are
        /// background threads and are not stopped here.
        /// </summary>
        public void Stop()
        {
            StopListItemCacheMonitor();
        }

        public void SetProviderConfiguration(BackupServiceConfig serviceConfig, string serviceUsername)
        {
            // A new config object is built on every call, so earlier settings are dropped rather
            // than merged.
            providerConfig = new SPProtectionProviderConfig();
            providerConfig.ServiceConfig = serviceConfig;
            providerConfig.ServiceUsername = serviceUsername;
        }

        public OperationStatus CreateStatus(OperationStatusType statusType, OperationConfig operationConfig)
        {
            // The cast throws InvalidCastException if a config of another kind is passed.
            return PartialOperationStatusFactory.Create(statusType, (InternalPartialOperationConfig)operationConfig);
        }

        /// <summary>
        /// Dispatches on OperationType. The casts assume the matching partial config class and
        /// throw InvalidCastException otherwise.
        /// </summary>
        public Operation CreateOperation(OperationConfig operationConfig)
        {
            if (operationConfig.OperationType == OperationType.Backup)
            {
                return new Backup.PartialBackupOperation(new Backup.InternalPartialBackupOperationConfig((Shared.Service.Backup.Partial.PartialBackupOperationConfig)operationConfig));
            }
            else if (operationConfig.OperationType == OperationType.Restore)
            {
                var restoreConfig = new Restore.InternalPartialRestoreOperationConfig((Shared.Service.Backup.Partial.PartialRestoreOperationConfig)operationConfig);
                // Local-mount and preview restores are rejected here because they are served
                // through GetFileData, not through batch submission.
                if (restoreConfig.RestoreType == PartialRestoreType.LocalMount || restoreConfig.RestoreType == PartialRestoreType.Preview)
                {
                    throw new PBException("Local and preview operations must be submitted through GetFileData.");
                }
                return new Restore.PartialRestoreOperation(restoreConfig);
            }
            else
            {
                throw new PBException("This operation config is not valid for batch operation submission");
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Polls the management service list until one service is initialized and is a WFE server
        /// in the farm, then adds the Content capability to it. Example: with two services where
        /// one is still initializing, the next poll comes after 10 seconds; if both are initialized
        /// but neither qualifies, it waits 60 seconds. The signal is set in finally, so a waiter is
        /// released even on error. The follow-up steps run whenever a qualifying service was found,
        /// including when AddCapabilityToService itself threw.
        /// </summary>
        private void RegisterContentProtectionCapability(object initialStartAttemptedSignal)
        {
            ManagementServiceInfo targetService = null;
            try
            {
                while (true)
                {
                    ManagementServiceInfo[] services = ManagementServiceManager.Instance.GetAllServices();
                    targetService = services.FirstOrDefault(i => i.IsInitialized && i.IsWfeServerInFarm);
                    if (targetService != null)
                    {
                        ManagementServiceManager.Instance.AddCapabilityToService(targetService.Name, BackupServiceCapability.Content);
                        break;
                    }

                    int initialWaitSeconds;
                    if (services.All(i => i.IsInitialized))
                    {
                        initialWaitSeconds = 60;
                    }
                    else
                    {
                        initialWaitSeconds = 10;
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(initialWaitSeconds));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to register content protection capability.  Content protection will not be advertised to the Mgmt Service.", ex);
            }
            finally
            {
                ((ManualResetEvent)initialStartAttemptedSignal).Set();
            }

            if (targetService != null)
            {
                // GetUserName may uninstall existing confirm-permissions jobs when the current
                // identity differs from the service user, so the install check that follows can
                // then add the job again under the current identity.
                string impersonatedUserName = GetUserName();
                if (!SPObjectHelper.IsConfirmPermissionsTimerJobInstalled())
                {
                    SPObjectHelper.AddConfirmPermissionsTimerJob(new SPHourlySchedule(), impersonatedUserName);
                    // The timer service is restarted only when the job was newly added; in both
                    // cases the job is then run once right away.
                    SPObjectHelper.RestartTimerService();
                }
                SPObjectHelper.ExecuteConfirmPermissionsTimerJob();
                GrantFullControlToWebApplications();
            }
        }

        /// <summary>
        /// Falls back to BackupServer.ServiceUsername when there is no current Windows identity.
        /// Otherwise it returns the identity's name and, if that name differs from the service
        /// username, uninstalls the timer jobs as a side effect.
        /// </summary>
        private string GetUserName()
        {
            string impersonatedUserName = BackupServer.Instance.ServiceUsername;
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            if (identity != null)
            {
                impersonatedUserName = identity.Name;
                // CurrentCultureIgnoreCase, so DOMAIN\svc and domain\SVC count as the same user
                // and nothing is uninstalled.
                if (!(BackupServer.Instance.ServiceUsername.Equals(impersonatedUserName, StringComparison.CurrentCultureIgnoreCase)))
                {
                    UninstallTimerJobs();
                }
            }
            return impersonatedUserName;
        }

        public void ImportBackupSet(StorageOptions storageOptions, string backupSetRoot, string subDirectory, string managementServiceName)
        {
            PartialBackupSetHelper.ImportBackupSet(storageOptions, backupSetRoot, subDirectory, managementServiceName);
        }

        #endregion

        #region Events

        public event EventHandler<OperationEventArgs> OperationCompleted;
        public event EventHandler<OperationConfigEventArgs> OperationConfigImported;
        public event EventHandler<StatusSubmittedEventArgs> StatusSubmitted;

        /// <summary>
        /// Raising is a no-op when nobody has subscribed. Handlers run synchronously on the
        /// caller's thread, as with the two raisers below.
        /// </summary>
        public void OnOperationCompleted(Operation operation)
        {
            if (OperationCompleted != null)
            {
                OperationCompleted(this, new OperationEventArgs(operation));
            }
        }

        public void OnOperationConfigImported(OperationConfig operationConfig, Version backupSetAssemblyVersion)
        {
            if (OperationConfigImported != null)
            {
                OperationConfigImported(this, new OperationConfigEventArgs(operationConfig, backupSetAssemblyVersion));
            }
        }

        public void OnStatusSubmitted(OperationStatus status, string managementServiceName)
        {
            if (StatusSubmitted != null)
            {
                StatusSubmitted(this, new StatusSubmittedEventArgs(status, managementServiceName));
            }
        }

        public HostNamedSSLCapabilities CheckHostNamedSCSSLCapabilities(string hostNamedRootSCUrl)
        {
            return LivePBObjectFactory.CheckHostNamedSCSSLCapabilities(hostNamedRootSCUrl);
        }

        #endregion

        #region Delegates

        /// <summary>
        /// Runs ListItemTableCache.Start on a background thread so the provider's Start does not
        /// block on it; StopListItemCacheMonitor stops it through the same singleton.
        /// </summary>
        private static void StartListItemCacheMonitor()
        {
            var listCacheThread = new Thread(Restore.ListItemTableCache.Instance.Start) { Name = "Monitor list item cache thread", IsBackground = true };
            listCacheThread.Start();
        }

        internal static void StopListItemCacheMonitor()
        {
            Restore.ListItemTableCache.Instance.Stop();
        }

        /// <summary>
        /// File name that LogRestoreResult looks for inside each request's BackupSetLocation.
        /// </summary>
        static readonly string RestoreLogFile = "sprestore.log";

        #endregion delegates

        #region interface methods to check sp farm

        private static bool IsSPFarmAvailable()
        {
            //We want a function that exits as soon as SP farm is available but takes at most 35 seconds in the negative as this check will happen
            //on every startup of the CB provider and our perpetual service assembly load time out is set to 60 seconds.

            for (int i = 0; i <= 6; i++)
            {
                // Checks up to seven times (i from 0 to 6) and sleeps 5 seconds after each miss,
                // including the last one. A farm that never appears therefore costs 7 × 5 = 35
                // seconds of sleep before false is returned.
                if (SPObjectHelper.IsFarmAvailable())
                {
                    return true;
                }

                //sleep before we retry
                Logger.Instance.Verbose("SharePoint farm is not available; trying again in 5 seconds...");
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
            }
            Logger.Instance.Verbose("SharePoint farm is not available.  Content Protection Provider will not be loaded.");
            return false;
        }

        /// <summary>
        /// Returns nothing. The IsMoss result is only written to the verbose log, and errors are
        /// logged instead of thrown.
        /// </summary>
        private static void DoesFarmHaveMossInstalled()
        {
            try
            {
                var supportsAzureSearch = SPObjectHelper.IsMoss();
                var trace = supportsAzureSearch ? "Local SharePoint farm has MOSS installed." : "Local SharePoint farm does not have MOSS installed.";
                Logger.Instance.Verbose(trace);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(String.Format("Error checking if Local farm has MOSS installed. Error: {0}", ex.Message));
            }
        }

        public void EnsureServiceUserIsSPFarmAdmin()
        {
            SPSecurityHelper.EnsureServiceUserIsSPFarmAdmin();
        }

        public bool IsUserSPFarmAdmin(string username)
        {
            return SPSecurityHelper.IsUserSPFarmAdmin(username);
        }

        #endregion interface methods to check sp farm

        #region interface methods to get live SPPBServers/SPPBDatabases/SQLServers

        public PBSerializedObjectList<LivePBServer> GetLiveServers()
        {
            return LivePBObjectFactory.GetLiveServers();
        }

        /// <summary>
        /// gets the list of all live server(s) regardless of whether SharePoint service is enabled or not
        /// </summary>
        public PBSerializedObjectList<LivePBServer> GetAllLiveServers()
        {
            return LivePBObjectFactory.GetAllLiveServers();
        }

        /// Hashtable <SPServerName, DataBaseInstanceName>
        public IDictionary<string, string> GetDataBasesBySPServer()
        {
            return SPObjectHelper.GetDataBasesBySPServer();
        }

        #endregion interface methods to get live objects

        #region Restore ServiceApplication methods

        /// <summary>
        /// Restores service application and return result which may include list of failed applications with appropriate error messages
        /// </summary>
        public SPRequestResult RestoreServiceApplication(string backupSetRootPath, List<string> serviceApplicatios)
        {
            // Each service application is restored on its own; one that fails is recorded with its
            // message and the loop continues. Status starts as Ok and turns to Error once any
            // application fails. An empty list returns Ok with no failures.
            var factory = new ServiceApplication.SPObjectsFactory();
            var result = new SPRequestResult(RequestStatus.Ok);
            foreach (string serviceApplicationName in serviceApplicatios)
            {
                // Declared outside the try so the finally can pass it on. It stays null when
                // creating the request throws, and LogRestoreResult then does nothing.
                SPRequest spRequest = null;
                try
                {
                    spRequest = factory.CreateSPRestoreRequest(backupSetRootPath, serviceApplicationName);
                    spRequest.Run();
                }
                catch (Exception e)
                {
                    string errorMsg = string.Format(LocalizedStrings.Exception_UnableToRestoreServiceApp, serviceApplicationName, e.Message);
                    Logger.Instance.Warn(errorMsg, e);
                    result.AddFailedComponent(serviceApplicationName, errorMsg);
                    result.Status = RequestStatus.Error;
                }
                finally
                {
                    LogRestoreResult(spRequest, serviceApplicationName);
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the sprestore.log from the request's backup set location into the verbose log,
        /// between start and end lines that name the application. If the location or the file is
        /// missing, nothing is logged; read errors are logged by message only.
        /// </summary>
        private void LogRestoreResult(SPRequest spRequest, string serviceApplicationName)
        {
            if (spRequest == null || string.IsNullOrEmpty(spRequest.BackupSetLocation)) { return; }
            
            try
            {
                string logFilePath = Path.Combine(spRequest.BackupSetLocation, RestoreLogFile);
                if (Melretro.IO.File.Helpers.FileExists(logFilePath))
                {
                    string content = File.ReadAllText(logFilePath);
                    Logger.Instance.Verbose(string.Format("ServiceApplication Restore Logs '{0}'", serviceApplicationName));
                    Logger.Instance.Verbose(content);
                    Logger.Instance.Verbose(string.Format("End ServiceApplication Restore Logs '{0}'", serviceApplicationName));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Verbose(ex.Message);
            }
        }

        #endregion

        #region Backup ServiceApplication methods

        /// <summary>
        /// Backup service application and return result which may include list of failed applications with appropriate error messages
        /// </summary>
        public SPRequestResult BackupServiceApplication(string backupSetRootPath, List<string> serviceApplicatios)
        {
            // Same per-application isolation and Ok/Error status as RestoreServiceApplication, but
            // no restore log is copied afterwards.
            var factory = new ServiceApplication.SPObjectsFactory();
            var result = new SPRequestResult(RequestStatus.Ok);
            foreach (string serviceApplicationName in serviceApplicatios)
            {
                try
                {
                    SPRequest spRequest = factory.CreateSPBackupRequest(backupSetRootPath, serviceApplicationName);
                    spRequest.Run();
                }
                catch (Exception e)
                {
                    string errorMsg = string.Format(LocalizedStrings.Exception_UnableToBackupServiceApp, serviceApplicationName, e.Message);
                    Logger.Instance.Warn(errorMsg, e);
                    result.AddFailedComponent(serviceApplicationName, errorMsg);
                    result.Status = RequestStatus.Error;
                }
            }
            return result;
        }

        public List<ServiceApplicationDescriptor> RetrieveServiceApplicationDescriptors()
        {
            var factory = new ServiceApplication.SPObjectsFactory();
            return factory.RetrieveServiceApplicationDescriptors();
        }
        #endregion

        /// List of all path roots of SPWebApps of the underlying WSS/MOSS farm
        public IList<string> GetSPWebApplicationPathRoots()
        {
            return SPObjectFinder.GetSPWebApplicationPathRoots();
        }

        /// Returns all databases regardless of their status to make sure they are available before backup run.
        public IList<LivePBDatabase> GetOfflineDatabases()
        {
            return SPObjectHelper.GetOfflineDatabases();
        }

        public void GrantFullControlToWebApplications()
        {
            SPSecurityHelper.GrantFullControlToWebApplications();
        }
        public void UninstallTimerJobs()
        {
            // Removes the confirm-permissions job under both of its possible names, so a job left
            // under either name is cleared.
            ConfirmPermissionsJobDefinition.UninstallJob("Melretro SharePoint Backup Confirm Backup Service Permissions");
            ConfirmPermissionsJobDefinition.UninstallJob("Brabefen SharePoint Backup Confirm Backup Service Permissions");
        }

        public List<ThridPartyDBInfo> GetThirdPartyDatabases()
        {
            // Each discovered database's CommunicationMetadata is parsed as a SQL connection
            // string, and its DataSource becomes the server entry. A database whose metadata fails
            // to parse or resolve is skipped with a verbose log. A failure of the discovery itself
            // returns whatever entries were collected before it.
            var result = new List<ThridPartyDBInfo>();
            try
            {
                foreach (var db in ThirdPartyDiscoveryManager.Instance.DiscoverDatabases())
                {
                    try
                    {
                        var connectionString = new SqlConnectionStringBuilder(db.CommunicationMetadata);
                        var sqlFarmId = Brabefen.SharePointDiscoverTools.Helper.SQLHelper.GetSQLServerPhysicalName(db.CommunicationMetadata);
                        result.Add(new ThridPartyDBInfo(sqlFarmId, db.Name, connectionString.DataSource));
                    }
                    catch (Exception error)
                    {
                        Logger.Instance.Verbose(error.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Verbose(ex.Message);
            }
            return result;
        }

        public IList<LivePBServer> GetThirdPartySQLDatabaseServers()
        {
            // Every server is tagged with the local farm's id. Any exception ends the loop:
            // servers added before it are still returned, and the error is only logged as a
            // warning.
            IList<LivePBServer> servers = new List<LivePBServer>();

            try
            {
                var servers3rdParty = ThirdPartyDiscoveryManager.Instance.DiscoverSQLServers();
                var farmId = SPFarm.Local.Id;
                foreach (var info in servers3rdParty)
                {
                    var serv = LivePBObjectFactory.ConstructLivePBServer(info.Name, info.DisplayName, info.CommunicationMetadata, farmId);
                    servers.Add(serv);
                }
            }
            catch (Exception ex)
            {
                var errorMsg = String.Format(LocalizedStrings.Exception_ThirdParty_Databases, ex.Message);
                Logger.Instance.Warn(errorMsg);
            }

            return servers;
        }

        /// <summary>
        /// Reads from the local farm's property bag and returns null when SPFarm.Local is null.
        /// </summary>
        private static object GetFarmProperty(string key)
        {
            SPFarm farm = SPFarm.Local;
            if (farm != null)
            {
                return farm.Properties[key];
            }
            return null;
        }

        /// <summary>
        /// Always throws NotSupportedException after logging; callers need the VSS provider for
        /// components.
        /// </summary>
        public IList<VssComponent> GetVssComponents()
        {
            Logger.Instance.Info("This method is not supported in this provider because it is not needed here, please refer to the VSS provider for that purpose.");
            throw new NotSupportedException();
        }
    }
}
