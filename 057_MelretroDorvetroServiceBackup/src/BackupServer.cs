/*
 * Runs the backup service's whole lifetime as a single shared instance. Initialize reads and saves
 * the configuration, connects to the management services, records the installed Windows services
 * and portal products, and loads the persisted status queue. It then registers the backup endpoint
 * and starts background threads for provider start-up and host-identifier gathering. Heartbeat
 * senders start only after the three static provider wait handles are signalled or the timeout
 * passes, so those events order provider start-up before heartbeats. Shutdown works roughly in
 * reverse and ends with a final status snapshot. Assigning ServiceConfig restarts the status
 * senders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Net;
using System.Security.Principal;
using Bamboo.Prevalence;
using Bamboo.Prevalence.Util;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Service.Backup.Status;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Microsoft.Win32;

namespace Melretro.Dorvetro.Service.Backup
{
    /// <summary>
    /// Only the static Instance exists, because the constructor is private. Initialize must run
    /// before anything reads ServiceConfig, StatusQueue or the sender managers.
    /// </summary>
    internal sealed class BackupServer : IDisposable
    {
        #region Constants
        /// <summary>
        /// Taken from the file version of the executing assembly's file, not its assembly version.
        /// It is logged at startup and sent as text in every heartbeat.
        /// </summary>
        internal static readonly Version ServiceCurrentVersion = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
        /// <summary>
        /// Number of seconds StartHeartbeatSenders waits for all three provider handles before it
        /// starts heartbeats anyway.
        /// </summary>
        private const int ProviderInitializationTimeout = 120;
        #endregion

        #region Members
        /// <summary>
        /// A manual-reset event, so once Shutdown sets it, it stays signalled for every waiter.
        /// Shutdown also disposes it.
        /// </summary>
        private static readonly ManualResetEvent _StopHandle = new ManualResetEvent( false );
        internal readonly BackupOperationsQueue BackupOperationsQueue = new BackupOperationsQueue();
        private static readonly BackupServer instance = new BackupServer();
        /// <summary>
        /// Each provider handle is passed to its provider's Start. InitializeProtectionProviders
        /// sets it itself when that start throws, so StartHeartbeatSenders does not wait the full
        /// timeout for a provider that failed.
        /// </summary>
        private static readonly ManualResetEvent contentProviderWaitHandle = new ManualResetEvent(false);
        private static readonly ManualResetEvent vssProviderWaitHandle = new ManualResetEvent(false);
        private static readonly ManualResetEvent cdbProviderWaitHandle = new ManualResetEvent(false);


        /// <summary>
        /// In the code shown, this is set only when the content provider fails to start.
        /// </summary>
        public static readonly ManualResetEvent readyToStarServerManagerWaitHandle = new ManualResetEvent(false);

        /// <summary>PrevalentServer service configuration (specified in config file)</summary>
        private Melretro.Dorvetro.Shared.Service.Backup.BackupServiceConfig serviceConfig;
        /// <summary>
        /// Serializes ServiceConfig assignments, so one sender restart finishes before the next
        /// begins. The getter reads the field without this lock.
        /// </summary>
        private readonly object serviceConfigLock = new object();

        /// <summary>Service Configuration or Status Prevalent Engine</summary>
        private PrevalenceEngine prevalenceEngine;
        /// <summary>Prevalence Status Snapshot Thread</summary>
        private SnapshotTaker snapshotTaker;

        /// <summary>Queue that stores backup and restore operations status</summary>
        private StatusQueue statusQueue;

        /// <summary>
        /// Set from the current Windows identity in Initialize, and logged at debug level.
        /// </summary>
        private string serviceUsername;

        /// <summary>List of installed services at system</summary>
        private readonly List<string> installedServices = new List<string>();

        /// <summary>Product SKUs.  Maps product ID's to names.</summary>
        private readonly Hashtable productSkus = new Hashtable();

        /// <summary>List of SharePoint products installed at the system</summary>
        private readonly Hashtable installedSharePointProducts = new Hashtable();

        /// <summary>Indicates if current service has Microsoft Sharepoint Administration privileges</summary>
        private bool serviceUserIsFarmAdministrator;

        /// <summary>
        /// Set to true while the content provider is being started. It goes back to false only if
        /// that start throws.
        /// </summary>
        private bool isContentProtectionProvider = false;
        internal readonly Dictionary<Guid, SharePointVersion> SpVersionByFarm = new Dictionary<Guid, SharePointVersion>();
        /// <summary>
        /// Guid.Empty until it is assigned through FarmId. Every heartbeat carries its current
        /// value.
        /// </summary>
        private Guid farmId = Guid.Empty;
        #endregion

        #region Constructors
        private BackupServer()
        {
        }
        #endregion

        #region Properties
        public static ManualResetEvent StopHandle
        {
            get { return _StopHandle; }
        }

        internal BackupServiceConfig ServiceConfig
        {
            get { return serviceConfig; }
            // The lock is held while ApplyServiceConfig restarts the status senders, so two quick
            // assignments cannot interleave their stop and start.
            set
            {
                lock (serviceConfigLock)
                {
                    serviceConfig = value;
                    ApplyServiceConfig();
                }
            }
        }

        internal StatusQueue StatusQueue
        {
            get { return statusQueue; }
        }

        internal String ServiceUsername
        {
            get { return serviceUsername; }
        }

        internal List<String> InstalledServices
        {
            get { return installedServices; }
        }

        internal bool ServiceUserIsFarmAdministrator
        {
            get { return serviceUserIsFarmAdministrator; }
            set { serviceUserIsFarmAdministrator = value; }
        }

        internal Hashtable InstalledSharePointProducts
        {
            get { return installedSharePointProducts; }
        }

        internal static BackupServer Instance { get { return instance; } }

        /// <summary>
        /// Uses the same lock(this) as FarmId, so these two flags are read and written under one
        /// monitor.
        /// </summary>
        internal bool IsContentProtectionProvider
        {
            get { lock (this) return isContentProtectionProvider; }
            private set { lock (this) isContentProtectionProvider = value; }
        }

        /// <summary>The SharePoint version of this server's farm, as the content provider found it.</summary>
        internal SharePointVersion SharePointVersion
        {
            get
            {
                SharePointVersion version;
                return SpVersionByFarm.TryGetValue(FarmId, out version) ? version : SharePointVersion.Unknown;
            }
        }

        internal Guid FarmId
        {
            get
            {
                lock (this)
                {
                    return farmId;
                }
            }

            set
            {
                lock (this)
                {
                    farmId = value; 
                }
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Holds the tasks added through AddAsyncTask. Dispose() or the finalizer disposes them.
        /// </summary>
        private readonly List<AsyncTask> m_ContentProviderTask = new List<AsyncTask>();
        /// <summary>
        /// The order matters: the status queue is loaded after ManagementServiceManager is
        /// initialized, and the heartbeat senders start only after the provider thread has begun.
        /// Any exception is logged as fatal and rethrown, so the service fails to start.
        /// </summary>
        internal void Initialize()
        {
            Thread.CurrentThread.Name = "main";

            // Initialize logger
            Logger.Instance.Initialize("Brabefen SharePoint Backup Service");
            // The identity is disposed right away; only its name is kept.
            using (WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent())
            {
                if (windowsIdentity != null)
                {
                    serviceUsername = windowsIdentity.Name;
                    Logger.Instance.Debug(string.Format("Service username: {0}", serviceUsername));
                }
            }

            // Read config file
            try
            {
                // Read configuration
                serviceConfig = new BackupServiceConfig();
                /*PBService*/
                serviceConfig.ReadValues();
                /*Service*/
                serviceConfig.WriteValues();
                // When Debug is on, logging also goes to the debug file and the whole
                // configuration is dumped.
                if (serviceConfig.Debug)
                {
                    Logger.Instance.LogToDebugFile();
                    Logger.Instance.Debug(serviceConfig.ToString());
                }

                // Initialize management service communication
                ManagementServiceManager.Instance.Initialize();

                Logger.Instance.Debug(string.Format(SharedResources.VersionDebugString, Assembly.GetExecutingAssembly().GetName(), ServiceCurrentVersion));

                // Get all the installed services in the system
                GetServicesInstalled();
                // This and the previous call fill the lists read later through InstalledServices
                // and InstalledSharePointProducts. A registry failure here is only logged, so
                // startup goes on.
                GetInstalledSharePointProducts();

                // Read service state (needs to be initialized after ManagemenServiceManager)
                StatusQueueHelper.InitializePrevalentStatusQueue(serviceConfig, out this.statusQueue, out this.prevalenceEngine, out this.snapshotTaker);

                // register backup service

                Broker.RegisterService<Service.BackupService, IBackupService>(serviceConfig.BackupServiceEndpoint);

                // Providers start on a background thread so Initialize can go on. IsBackground
                // keeps this thread from holding the process open.
                Thread providerInitThread = new Thread(InitializeProtectionProviders);
                providerInitThread.IsBackground = true;
                providerInitThread.Name = "Protection Provider Initialization";
                providerInitThread.Start();

                // This thread may retry every 60 seconds until DNS answers. Running it in the
                // background keeps startup from waiting on name resolution.
                Thread gatherServerIdThread = new Thread(GatherServerIdentifiers);
                gatherServerIdThread.IsBackground = true;
                gatherServerIdThread.Name = "Gather Server Identifiers";
                gatherServerIdThread.Start();

                // start sending 
                StartHeartbeatSenders();
                // The heartbeat start before this line blocks Initialize for up to
                // ProviderInitializationTimeout seconds. Status senders start only when SendStatus
                // is enabled.
                StartStatusSenders();

                // Start back up queues
                BackupOperationsQueue.Start(numberOfConsumers: 1, queueLocationName: "QueueBackupService");

                // Write start service event and log it
                Logger.Instance.Info( string.Format( SharedResources.EventLog_ServiceStarted, DateTime.Now ) );
            }
            catch (Exception ex)
            {
                Logger.Instance.Fatal( "Backup service could not startup!", ex );
                // Rethrows so the caller sees the failure as well as the log.
                throw;
            }
        }

        /// <summary>
        /// Aborts the running operations first, so queue consumers can finish inside the 10-second
        /// join.
        /// </summary>
        internal void Shutdown()
        {
            OperationManager.Instance.AbortAllOperations();

            // Signals every waiter on StopHandle before the queue is joined.
            _StopHandle.Set();

            if (BackupOperationsQueue != null)
            {
                // Waits 10,000 ms for the consumers. The queue is aborted only if the join times
                // out, and disposed in either case.
                if (!BackupOperationsQueue.Join(10 * 1000))
                {
                    BackupOperationsQueue.Abort();
                }
                BackupOperationsQueue.Dispose();
            }

            _StopHandle.Dispose();

            StopHeartbeatSenders();
            StopStatusSenders();

            // Each provider is stopped in its own try block, so a failure in one still lets the
            // others stop. Failures are logged only at debug level.
            try
            {
                ISPProtectionProvider protectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.CONTENT);
                protectionProvider.Stop();
            }
            catch
            {
                Logger.Instance.Debug("Cannot stop content protection provider");
            }

            try
            {
                ISPProtectionProvider protectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.CDB);
                protectionProvider.Stop();
            }
            catch
            {
                Logger.Instance.Debug("Cannot stop CDB protection provider");
            }

            try
            {
                ISPProtectionProvider protectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.VSS);
                protectionProvider.Stop();
            }
            catch
            {
                Logger.Instance.Debug("Cannot stop VSS protection provider");
            }

            // A final snapshot saves the status queue state, so the next start can load it.
            prevalenceEngine.TakeSnapshot();
            snapshotTaker.Dispose();

            // Write end service event and log it
            Logger.Instance.Info( string.Format( SharedResources.EventLog_ServiceStopped, DateTime.Now ) );
            Logger.Instance.Close();
        }

        /// <summary>
        /// Matches case-insensitively against every identifier gathered so far, so "SRV01" matches
        /// "srv01". A null or empty name gives false. Before the DNS lookup succeeds, only the
        /// machine name is known.
        /// </summary>
        internal bool IsLocalMachine( String serverName )
        { 
            if( string.IsNullOrEmpty( serverName ) )
                return false;
            foreach( String identifier in ServerIdentifierManager.Instance.GetServerIdentifiers() )
            {
                if( serverName.Equals( identifier, StringComparison.CurrentCultureIgnoreCase ) )
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The machine name is added before any DNS lookup, so IsLocalMachine recognises it even
        /// while resolution keeps failing.
        /// </summary>
        private static void GatherServerIdentifiers()
        {
            // we have to add it manually, since we cannot resolve to something that is not out there (yet)
            ServerIdentifierManager.Instance.AddServerIdentifier(Environment.MachineName);
            // Loops until one lookup succeeds. Identifiers added before an exception stay, and the
            // next pass adds them again.
            while (true)
            {
                try
                {
                    IPHostEntry entry = Dns.GetHostEntry( Environment.MachineName );
                    ServerIdentifierManager.Instance.AddServerIdentifier( entry.HostName );
                    foreach( string alias in entry.Aliases )
                    {
                        ServerIdentifierManager.Instance.AddServerIdentifier( alias );
                    }
                    foreach( IPAddress ipAddress in entry.AddressList )
                    {
                        // Loopback addresses are left out, so only the host's other addresses
                        // count as local.
                        if( !IPAddress.IsLoopback( ipAddress ) )
                        {
                            ServerIdentifierManager.Instance.AddServerIdentifier( ipAddress.ToString() );
                        }
                    }
                    break;
                }
                catch( Exception ex )
                {
                    Logger.Instance.Warn( "Error gathering server identifiers.  Retrying in 60 seconds...", ex );
                    Thread.Sleep( TimeSpan.FromSeconds( 60 ) );
                }
            }
        }

        /// <summary>
        /// Starts the providers one after another on the initialization thread. Each one's wait
        /// handle is released whether its start works or throws.
        /// </summary>
        private void InitializeProtectionProviders()
        {
            try
            {
                // Set before Start, so readers see true while the content provider is starting.
                IsContentProtectionProvider = true;
                ISPProtectionProvider protectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.CONTENT);
                protectionProvider.Start(contentProviderWaitHandle);
            }
            catch (Exception ex)
            {
                // Releasing the handle on failure stops the heartbeat wait from using up the full
                // timeout.
                contentProviderWaitHandle.Set();

                Logger.Instance.Info( "Cannot start content protection provider. If this server does not have SharePoint installed, this message is expected and does not indicate a problem.", ex );
                IsContentProtectionProvider = false;
                readyToStarServerManagerWaitHandle.Set();
           }

            try
            {
                ISPProtectionProvider protectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.CDB);
                protectionProvider.Start(cdbProviderWaitHandle);
            }
            catch (Exception ex)
            {
                cdbProviderWaitHandle.Set();

                Logger.Instance.Info( "Cannot start content database protection provider. If this server does not have SharePoint installed, this message is expected and does not indicate a problem.", ex );

            }

            try
            {
                ISPProtectionProvider protectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.VSS);
                protectionProvider.Start(vssProviderWaitHandle);
            }
            catch (Exception ex)
            {
                vssProviderWaitHandle.Set();

                Logger.Instance.Info("Cannot start VSS protection provider. This backup service cannot be used for farm component protection.", ex);
            }
        }


        
        // will get the services installed in startup
        private void GetServicesInstalled()
        {
            // get services running; a host without a service control manager (Mono) lists none
            ServiceController[] serviceControllers;
            try
            {
                serviceControllers = ServiceController.GetServices();
            }
            catch (NotImplementedException ex)
            {
                Logger.Instance.Warn("The installed services cannot be listed on this host.", ex);
                return;
            }
            // Each controller is disposed once its service name has been recorded.
            foreach (ServiceController serviceController in serviceControllers)
            {
                using (serviceController)
                {
                    installedServices.Add(serviceController.ServiceName);
                }
            }
        }

        /// <summary>
        /// Called from the ServiceConfig setter while serviceConfigLock is held. It reads the newly
        /// assigned serviceConfig.
        /// </summary>
        private void ApplyServiceConfig()
        {
            Logger.Instance.Debug(string.Format("BackupServer:  Pending backup service configuration has been applied: {0}", serviceConfig));

            // restart services
            StopStatusSenders();
            StartStatusSenders();
        }

        private void StartStatusSenders()
        {
            // When SendStatus is false, nothing is started, so a config change that turns it off
            // leaves status sending stopped after ApplyServiceConfig.
            if (serviceConfig.SendStatus)
            {
                foreach (ManagementServiceInfo info in ManagementServiceManager.Instance.GetAllServices())
                {
                    StatusSenderManager.Instance.StartSender(info);
                }
            }
        }

        private static void StartHeartbeatSenders()
        {
            WaitHandle[] handles = { cdbProviderWaitHandle, contentProviderWaitHandle, vssProviderWaitHandle };
            // The result of WaitAll is ignored: the senders start after the wait whether or not
            // all three handles were signalled.
            WaitHandle.WaitAll(handles, TimeSpan.FromSeconds(ProviderInitializationTimeout));

            foreach (ManagementServiceInfo info in ManagementServiceManager.Instance.GetAllServices())
            {
                Logger.Instance.Debug(string.Format("Starting sender '{0}' with capabiltes {1}", info.Name, info.Capabilities));
                HeartbeatManager.Instance.StartSender(info);
            }
        }

        private static void StopStatusSenders()
        {
            StatusSenderManager.Instance.Stop();
        }

        private static void StopHeartbeatSenders()
        {
            HeartbeatManager.Instance.Stop();
        }

        /// <summary>
        /// Get installed SharePoint 2010 and 2013 products in local system
        /// </summary>
        private void GetInstalledSharePointProducts()
        {
            #region code: initialize SKU ( Sharepoint 2010 products )

            // The table is filled only while it is empty, so a later call does not hit
            // Hashtable.Add's duplicate-key exception.
            if (productSkus.Count == 0)
            {
                productSkus.Add("926E4E17-087B-47D1-8BD7-91A394BC6196", "Office Web Companions 2010");
                productSkus.Add("ED21638F-97FF-4A65-AD9B-6889B93065E2", "Project Server 2010");
                productSkus.Add("84902853-59F6-4B20-BC7C-DE4F419FEFAD", "Project Server 2010 Trial");
                productSkus.Add("08460AA2-A176-442C-BDCA-26928704D80B", "Search Server 2010");
                productSkus.Add("BC4C1C97-9013-4033-A0DD-9DC9E6D6C887", "Search Server 2010 Trial");
                productSkus.Add("1328E89E-7EC8-4F7E-809E-7E945796E511", "Search Server Express 2010");
                productSkus.Add("BEED1F75-C398-4447-AEF1-E66E1F0DF91E", "SharePoint Foundation 2010");
                productSkus.Add("D5595F62-449B-4061-B0B2-0CBAD410BB51", "SharePoint Server 2010 Enterprise");
                productSkus.Add("88BED06D-8C6B-4E62-AB01-546D6005FE97", "SharePoint Server 2010 Enterprise Trial");
                productSkus.Add("3FDFBCC8-B3E4-4482-91FA-122C6432805C", "SharePoint Server 2010 Standard");
                productSkus.Add("B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0", "SharePoint Server 2010 Standard Trial");
            }

            #endregion

            #region code: get products installed (SP 2010-2013)

            // Reads every value under the 14.0 and 15.0 registry keys and treats each value's data
            // as a SKU string. Only SKUs present in productSkus are recorded. If a SKU shows up
            // twice, Add throws and the catch below ends the scan with a warning.
            try
            {
                // for SP 2010
                using (RegistryKey wssExtensionsKey2010 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Shared Tools\\Web Server Extensions\\14.0\\WSS\\InstalledProducts", false))
                {
                    // A missing key opens as null and is skipped.
                    if (wssExtensionsKey2010 != null)
                        foreach (string valueName in wssExtensionsKey2010.GetValueNames())
                        {
                            string sku = wssExtensionsKey2010.GetValue(valueName) as string;
                            // Values that are not strings, and SKUs not found in productSkus, are
                            // skipped.
                            if (sku != null && productSkus[sku] != null)
                                installedSharePointProducts.Add(sku, productSkus[sku]);
                        }
                }

                // for SP 2013
                using (RegistryKey wssExtensionsKey2013 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Shared Tools\\Web Server Extensions\\15.0\\WSS\\InstalledProducts", false))
                {
                    if (wssExtensionsKey2013 != null)
                        foreach (string valueName in wssExtensionsKey2013.GetValueNames())
                        {
                            string sku = wssExtensionsKey2013.GetValue(valueName) as string;
                            // Looks up the same productSkus table as the 14.0 key above.
                            if (sku != null && productSkus[sku] != null)
                                installedSharePointProducts.Add(sku, productSkus[sku]);
                        }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(string.Format("Could not determine which SharePoint products are installed on this server because of: {0}", ex.Message), ex);
            }

            #endregion

        }
        #endregion

        #region Dispose

        private bool disposed;

        /// <summary>
        /// Disposes the snapshot taker and closes the three static provider handles.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The async tasks are disposed on both paths; the other resources are released only when
        /// called from Dispose(), not from the finalizer. Any later call does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (snapshotTaker != null)
                    {
                        this.snapshotTaker.Dispose();
                    }
                    if (contentProviderWaitHandle != null)
                    {
                        contentProviderWaitHandle.Close();
                    }
                    if (cdbProviderWaitHandle != null)
                    {
                        cdbProviderWaitHandle.Close();
                    }
                    if (vssProviderWaitHandle != null)
                    {
                        vssProviderWaitHandle.Close();
                    }
                }
                m_ContentProviderTask.ForEach(t => t.Dispose());
            }
            disposed = true;
        }

        #endregion

        /// <summary>
        /// Disposes the async tasks, through Dispose(false), when Dispose() was not called first.
        /// </summary>
        ~BackupServer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Adds the task to the list that Dispose() or the finalizer disposes.
        /// </summary>
        public void AddAsyncTask(AsyncTask task)
        {
            m_ContentProviderTask.Add(task);
        }
    }
}
