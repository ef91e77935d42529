using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Melretro.Dorvetro.Application.ManagementModels.Utility;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    /// <summary>
    /// The root ApplicationModel instance serves as a singleton for accessing title-wide
    /// data like user options, array lists, and app-wide global settings.
    /// </summary>
    public sealed partial class ApplicationModel : ThreadSafeModel, IDisposable
    {
        #region Singleton
        /// <summary>
        /// The singleton that provides access to title-wide information.
        /// </summary>
        public static ApplicationModel Instance
        {
            get
            {
                return instance;
            }
        }
        #endregion

        #region Private Datamembers
        private Form mainForm;
        private ApplicationLaunchMilestone applicationLaunchMilestone = ApplicationLaunchMilestone.Prelaunch;
        private Dictionary<Guid, PBSerializedObjectList<LivePBWebApplication>> farmWebApps;
        private readonly Dictionary<Guid, PBSerializedObjectList<LivePBServer>> allLiveServers;
        private PBSerializedObjectList<LivePBWebApplication> populatedWebApps;
        private Dictionary<Guid, Guid> backupSetOperationConfigIds;
        private PartialBackupSetList partialBackupSetList;
        private VssBackupSetList vssBackupSetList;
        private Guid selectedWebAppId = Guid.Empty;
        private Guid selectedServerId = Guid.Empty;
        private PBObjectSorter pbObjectSorter = new PBObjectSorter();
        private TodayStatusModel todayStatusModel = new TodayStatusModel();
        private Dictionary<Guid, RequestConfigBase> requestExecutions = new Dictionary<Guid, RequestConfigBase>();
        private Dictionary<Guid, Dictionary<Guid, PBSerializedObject>> partialBackupSetObjects = new Dictionary<Guid, Dictionary<Guid, PBSerializedObject>>();
        private readonly Sync<string> lastErrorMessage = new Sync<string>(string.Empty);
        private readonly Sync<bool> requestedByUser = new Sync<bool>();
        private readonly Sync<bool> cancel_GetOperationConfigs = new Sync<bool>();
        private readonly Sync<bool> cancel_GetAlerts = new Sync<bool>();
        private readonly Sync<bool> cancel_GetSchedule = new Sync<bool>();
        private readonly Sync<List<Guid>> loadingObjects;
        private readonly Sync<Dictionary<Guid, BackupSetLoadStatus>> backupSetLoadStatuses;
        private readonly Sync<Dictionary<Guid, bool>> backupSetFullControl;
        private readonly Sync<Dictionary<Guid, FarmConnection>> farmConnections;
        private FarmConnection activeFarmConnection;
        private DateTime? lastModifiedDateForAlerts;
        private DateTime? lastModifiedDateForTodaysAlerts;
        private DateTime? lastModifiedDateForOperations;
        private DateTime? lastModifiedDateForTodaysOperations;
        private DateTime? lastModifiedDateForBackupOperations;
        private NavigationMode navigationMode;
        private bool areAllBackupServicesRunning;
        #endregion

        #region Constructor
        private ApplicationModel()
        {
            loadingObjects = new Sync<List<Guid>>();
            loadingObjects.Value = new List<Guid>();
            backupSetLoadStatuses = new Sync<Dictionary<Guid, BackupSetLoadStatus>>();
            backupSetLoadStatuses.Value = new Dictionary<Guid, BackupSetLoadStatus>();
            backupSetFullControl = new Sync<Dictionary<Guid, bool>>();
            backupSetFullControl.Value = new Dictionary<Guid, bool>();
            backupSetOperationConfigIds = new Dictionary<Guid, Guid>();
            farmWebApps = new Dictionary<Guid, PBSerializedObjectList<LivePBWebApplication>>();
            allLiveServers = new Dictionary<Guid, PBSerializedObjectList<LivePBServer>>();
            farmConnections = new Sync<Dictionary<Guid, FarmConnection>>();
            farmConnections.Value = new Dictionary<Guid, FarmConnection>();
            activeFarmConnection = null;
            areAllBackupServicesRunning = true;
        }
        #endregion

        #region Public Datamembers

        /// <summary>
        /// The main form. This is only used for to allow older code that needs to manipulate
        /// the UI with this.
        /// </summary>
        public Form MainForm
        {
            get
            {
                return mainForm;
            }
            set
            {
                if (mainForm != null)
                {
                    throw new InvalidOperationException("MainForm can only be assigned once.");
                }
                mainForm = value;
            }
        }

        /// <summary>
        /// Represents the applications current launch milestone.
        /// </summary>
        public ApplicationLaunchMilestone ApplicationLaunchMilestone
        {
            get
            {
                return applicationLaunchMilestone;
            }
            set
            {
                if (value != applicationLaunchMilestone)
                {
                    applicationLaunchMilestone = value;
                    EventHelper.Raise(ApplicationLaunchMilestoneChanged, this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Holder for the WebApps (PBWebApplication) associated with SharePoint farm
        /// </summary>
        public Dictionary<Guid, PBSerializedObjectList<LivePBWebApplication>> WebApps
        {
            get
            {
                return farmWebApps;
            }
        }

        /// <summary>
        /// Holder for the Servers (PBServer)s associated with SharePoint farm
        /// </summary>
        public Dictionary<Guid, PBSerializedObjectList<LivePBServer>> AllLiveServers
        {
            get
            {
                return allLiveServers;
            }
        }
        /// <summary>
        ///
        ///  Holder for the current best backup configurations for the 
        ///  set of backup sets in the "selected object". Used to keep track
        ///  of an effective backup configuration for the purpose of determining 
        ///  the semantics of the policy and schedule screens
        ///
        /// </summary>
        public Dictionary<Guid, Guid> BackupSetOperationConfigIds
        {
            get
            {
                return backupSetOperationConfigIds;
            }
        }

        /// <summary>
        /// Holder for the Backup metadata (BackupSets) associated with SharePoint farm
        /// </summary>
        public PartialBackupSetList PartialBackupSetList
        {
            get
            {
                return partialBackupSetList;
            }
        }

        /// <summary>
        /// Holder for the VSS Backup metadata (VSSBackupSets) associated with SharePoint farm
        /// </summary>
        public VssBackupSetList VssBackupSetList
        {
            get
            {
                return vssBackupSetList;
            }
        }

        /// <summary>
        /// Holder for the populated WebApps (PBWebApplication) associated with SharePoint farm
        /// </summary>
        public PBSerializedObjectList<LivePBWebApplication> PopulatedWebApps
        {
            get
            {
                return populatedWebApps;
            }
        }

        /// <summary>
        /// Id of the currently selected WebApp.
        /// </summary>
        public Guid SelectedWebAppId
        {
            get
            {
                return selectedWebAppId;
            }
            set
            {
                if (value != selectedWebAppId)
                {
                    selectedWebAppId = value;
                    EventHelper.Raise(SelectedWebAppIdChanged, this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Id of the currently selected Server.
        /// </summary>
        public Guid SelectedServerId
        {
            get
            {
                return selectedServerId;
            }
            set
            {
                selectedServerId = value;
            }
        }


        /// <summary>
        /// The TodayStatus container for the current Active Farm.
        /// Warning: This model will get replaced when the Active Connection is changed.
        /// Therefore it should be retrieved right before it is used. Do not hold onto it (ex. call it in the constructor to be assigned a member)
        /// Because it will no longer represent the current Active Farm
        /// </summary>
        public TodayStatusModel TodayStatusModel
        {
            get
            {
                return todayStatusModel;
            }
        }
        #endregion

        #region Thread-safety

        /// <summary>
        /// The most recent error message that occurred.
        /// </summary>
        public string LastErrorMessage
        {
            get
            {
                return lastErrorMessage.Value;
            }
            set
            {
                lastErrorMessage.Value = value;
            }
        }

        /// <summary>
        /// Indicates whether the refresh was requested by user.
        /// </summary>
        public bool RequestedByUser
        {
            get
            {
                return requestedByUser.Value;
            }
            set
            {
                requestedByUser.Value = value;
            }
        }

        /// <summary>
        /// Gets or sets the cancel_ get operation configs.
        /// </summary>
        /// <value>The cancel_ get operation configs.</value>
        public bool Cancel_GetOperationConfigs
        {
            get
            {
                return cancel_GetOperationConfigs.Value;
            }
            set
            {
                cancel_GetOperationConfigs.Value = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to cancel get alerts.
        /// </summary>
        /// <value><c>true</c> if cancel get alerts; otherwise, <c>false</c>.</value>
        public bool Cancel_GetAlerts
        {
            get
            {
                return cancel_GetAlerts.Value;
            }
            set
            {
                cancel_GetAlerts.Value = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to cancel get scheule.
        /// </summary>
        /// <value><c>true</c> if cancel_ get schedule; otherwise, <c>false</c>.</value>
        public bool Cancel_GetSchedule
        {
            get
            {
                return cancel_GetSchedule.Value;
            }
            set
            {
                cancel_GetSchedule.Value = value;
            }
        }

        /// <summary>
        /// Gets or sets the loading objects.
        /// </summary>
        /// <value>The loading objects.</value>
        public List<Guid> LoadingObjects
        {
            get
            {
                return loadingObjects.Value;
            }
            set
            {
                loadingObjects.Value = value;
            }
        }

        /// <summary>
        /// Gets or sets the backup set load statuses.
        /// </summary>
        /// <value>The backup set load statuses.</value>
        public Dictionary<Guid, BackupSetLoadStatus> BackupSetLoadStatuses
        {
            get
            {
                return backupSetLoadStatuses.Value;
            }
            set
            {
                backupSetLoadStatuses.Value = value;
            }
        }

        public Dictionary<Guid, bool> BackupSetFullControl
        {
            get
            {
                return backupSetFullControl.Value;
            }
            set
            {
                backupSetFullControl.Value = value;
            }
        }

        /// <summary>
        /// Gets or sets the active farm connection.
        /// </summary>
        /// <value>The active farm connection.</value>
        public FarmConnection ActiveFarmConnection
        {
            get
            {
                return activeFarmConnection;
            }
            set
            {
                activeFarmConnection = value;
            }
        }

        /// <summary>
        /// Gets or sets the farm connections.
        /// </summary>
        /// <value>The farm connections.</value>
        public Dictionary<Guid, FarmConnection> FarmConnections
        {
            get
            {
                return farmConnections.Value;
            }
            set
            {
                farmConnections.Value = value;
            }
        }
        /// <summary>
        /// Holds the navigation model for CM UI
        /// </summary>
        public NavigationMode NavigationMode
        {
            get
            {
                return navigationMode;
            }
            set
            {
                navigationMode = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether all services are running
        /// </summary>
        public bool AreAllBackupServicesRunning
        {
            get
            {
                return areAllBackupServicesRunning;
            }
            set
            {
                areAllBackupServicesRunning = value;
            }
        }
        #endregion

        #region Event Handlers for External Use
        /// <summary>
        /// The event raised when the lauch milestone changes.
        /// </summary>
        public event EventHandler<EventArgs> ApplicationLaunchMilestoneChanged;

        /// <summary>
        /// Occurs when application initialization is complete.
        /// </summary>
        public event EventHandler<EventArgs> ApplicationInitializationComplete;

        /// <summary>
        /// Occurs when the currently selected WebApp changes.
        /// </summary>
        public event EventHandler<EventArgs> SelectedWebAppIdChanged;

        /// <summary>
        /// Occurs when the WebApp is populated.
        /// </summary>
        public event EventHandler<EventArgs> WebAppPopulated;

        /// <summary>
        /// The event raised after a backup set finishes converting.
        /// </summary>
        public event EventHandler<EventArgs> BackupSetListChanged;

        /// <summary>
        /// The event raised when the refresh status changes.
        /// </summary>
        public event EventHandler<EventArgs> RefreshStatusChanged;

        /// <summary>
        /// The event raised when the management service changes.
        /// </summary>
        public event EventHandler<EventArgs> ManagementServiceChanged;

        /// <summary>
        /// The event raised after a backup set finishes converting.
        /// </summary>
        public event EventHandler<EventArgs> ConvertBackupSetCompleted;

        /// <summary>
        /// The event raised when the loading status should be shown.
        /// </summary>
        public event EventHandler<EventArgs> ShowLoadingStatus;

        /// <summary>
        /// The event raised when the Current View should be shown. Should be subscribed to by <see cref="IDataPanel">DataPanel</see> displaying the current View(s)
        /// </summary>
        public event EventHandler<EventArgs> ShowCurrentView;
        #endregion

        #region Public Methods
        /// <summary>
        /// Initializes the dorvetro application updating the IApplicationLaunchModel.
        /// </summary>
        public void InitializeApplication()
        {
            Logger.Instance.Debug("Current User: "  +WindowsIdentity.GetCurrent().Name);
            Logger.Instance.Debug("InitializeApplication: Starting application.");
            SetLaunchMilestone(ApplicationLaunchMilestone.ApplicationStarted);

            Logger.Instance.Debug("InitializeApplication: Loading preferences.");
            SetLaunchMilestone(ApplicationLaunchMilestone.LoadedUserPreferences);

            Logger.Instance.Debug("InitializeApplication: Contacting Management Service.");
            SetLaunchMilestone(ApplicationLaunchMilestone.ContactedManagementService);

            Logger.Instance.Debug("InitializeApplication: Verifying repository connection.");
            SetLaunchMilestone(ApplicationLaunchMilestone.VerifiedRepositoryConnection);

            Logger.Instance.Debug("InitializeApplication: Loading home page status.");
            SetLaunchMilestone(ApplicationLaunchMilestone.LoadedHomepageStatus);

            Logger.Instance.Debug("InitializeApplication: Loading resources.");
            SetLaunchMilestone(ApplicationLaunchMilestone.LoadedResources);

            Logger.Instance.Debug("InitializeApplication: Finishing launch.");
            SetLaunchMilestone(ApplicationLaunchMilestone.FinishedLaunch);

            Logger.Instance.Debug("InitializeApplication: Completed.");
        }

        /// <summary>
        /// Raises the application initialization complete event.
        /// </summary>
        public void OnApplicationInitializationComplete()
        {
            if (ApplicationInitializationComplete != null)
            {
                ApplicationInitializationComplete(this, EventArgs.Empty);
            }
        }

        #region Private Methods
        /// <summary>
        /// Sets the launch milestone.
        /// </summary>
        /// <param name="milestone">The milestone.</param>
        private void SetLaunchMilestone(ApplicationLaunchMilestone milestone)
        {
            ApplicationLaunchMilestone = milestone;
        }

        /// <summary>
        /// Shutdowns the dorvetro ui.
        /// </summary>
        public void Shutdown()
        {
            Logger.Instance.Close();
        }

        #endregion
        #endregion

        #region Service Management

        /// <summary>
        /// Checks the heart beat for management service.
        /// </summary>
        /// <param name="managementService">The management service.</param>
        /// <param name="farmId">The DataSourceFarm Id to check the services for</param>
        /// <param name="useVssComponenets">Is this farm VSS enabled</param>
        /// <returns></returns>
        public BackupServicesStatus CheckHeartBeatForManagementService(Uri managementService, Guid farmId, bool useVssComponenets)
        {
            BackupServicesStatus backupServicesStatus = null;
            try
            {
                backupServicesStatus = GetManagementService(managementService).GetNonRunningBackupServices(farmId, useVssComponenets);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(GetManagementServiceConnectionException(ex));

                if (ActiveFarmConnection != null && managementService == ActiveFarmConnection.ManagementServiceEndpoint)
                {
                    ActiveFarmConnection.Status = FarmConnectionStatus.NotConnected;
                }
                areAllBackupServicesRunning = true;
            }

            return backupServicesStatus;
        }

        /// <summary>
        /// The function the ManageServiceState Active timer calls
        /// Is responsible for regularly checking the status of all Backup Services accesible to the Management Service
        /// </summary>
        /// <returns>
        /// Returns a collection of all backup services state
        /// </returns>
        public List<BackupServicesStatus> UpdateServicesStatus()
        {
            var backupServicesStatuses = new List<BackupServicesStatus>();
            var nonRunningServers = new Dictionary<string, List<string>>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                AreAllBackupServicesRunning = true;

                // Loop through all servers and keep track of non running services ON FARMS OTHER THAN THE ACTIVE FARM
                foreach (var farmConnection in FarmConnections.Values)
                {
                    BackupServicesStatus backupServicesStatus = CheckHeartBeatForManagementService(
                        farmConnection.ManagementServiceEndpoint, farmConnection.ActiveFarm,
                        NavigationMode == NavigationMode.FullFarm);

                    if (backupServicesStatus != null)
                    {
                        backupServicesStatuses.Add(backupServicesStatus);
                    }

                    if (farmConnection != ActiveFarmConnection)
                    {
                        if (backupServicesStatus == null)
                        {
                            Logger.Instance.Warn(String.Format("The management service on '{0}' cannot be contacted.", farmConnection.ManagementServiceEndpoint.Authority));
                            nonRunningServers[farmConnection.ManagementServiceEndpoint.Authority] = null;
                            farmConnection.Status = FarmConnectionStatus.NotConnected;
                            
                        }
                        else
                        {
                            if (backupServicesStatus.PrimaryBackupServerStatus == ServerStatus.Failed)
                            {
                                areAllBackupServicesRunning = false;
                                nonRunningServers[farmConnection.ManagementServiceEndpoint.Authority] = new List<string> { backupServicesStatus.PrimaryServerName };
                            }
                            foreach (KeyValuePair<Guid, IDictionary<string, ServerStatus>> status in backupServicesStatus.ServicesStatus)
                            {
                                foreach (KeyValuePair<string, ServerStatus> statusDescription in status.Value)
                                {
                                    if (statusDescription.Value == ServerStatus.Failed)
                                    {
                                        Logger.Instance.Warn(String.Format("The backup service on '{0}' has not performed a heart beat to the management service on '{1}' more thatn 5 minutes ago.", statusDescription.Key, farmConnection.ManagementServiceEndpoint.Authority));
                                    }
                                }
                            }
                        }
                        // Don't override the remote connection exception status if this farm is actually connected
                        if (farmConnection.Status < FarmConnectionStatus.RemoteConnectionFailure)
                        {
                            farmConnection.Status = FarmConnectionStatus.Connected;
                        }
                    }
                }

            }

            catch (Exception ex)
            {
                Logger.Instance.Error(GetManagementServiceConnectionException(ex));

                ActiveFarmConnection.Status = FarmConnectionStatus.NotConnected;
                areAllBackupServicesRunning = true;
            }
            return backupServicesStatuses;
        }

        /// <summary>
        /// Using Service Broker get's a proxy to the Management Service
        /// </summary>
        /// <returns>Proxy to the Management Service</returns>
        public IManagementServiceConsole GetManagementService()
        {
            return GetManagementService(activeFarmConnection.ManagementServiceEndpoint);
        }

        /// <summary>
        /// Using Service Broker get's a proxy to the Management Service
        /// </summary>
        /// <param name="managementServiceEndpoint"></param>
        /// <returns>Proxy to the Management Service</returns>
        public IManagementServiceConsole GetManagementService(Uri managementServiceEndpoint)
        {
            for (int i = 3; i > 0; i--)
            {
                Logger.Instance.Debug("try to connect: " + (i - 2));
                try
                {
                    return ManagementServiceConsoleBroker.GetProxy(managementServiceEndpoint);
                }
                catch
                {
                    Thread.Sleep(5000);
                }
            }
            throw GetManagementServiceConnectionException(new Exception("Error trying to connect with the server"));
        }

        private PBException GetManagementServiceConnectionException(Exception ex)
        {
            return new PBApplicationException("There was an error connecting to the Management Service. Make sure the Management Service is running and make sure the Management Service account is a local administrator on the Management Service computer.", ex);
        }

        public string GetManagementServiceHost()
        {
            if (activeFarmConnection != null)
            {
                return GetManagementServiceHost(activeFarmConnection.ManagementServiceEndpoint);
            }
            return "localhost";
        }

        public string GetManagementServiceHost(Uri managementServiceEndpoint)
        {
            if (managementServiceEndpoint == null || String.IsNullOrEmpty(managementServiceEndpoint.Host))
            {
                return "localhost";
            }
            return managementServiceEndpoint.Host;
        }

        public uint GetManagementServicePort()
        {
            if (activeFarmConnection != null)
            {
                return (uint)GetManagementServicePort(activeFarmConnection.ManagementServiceEndpoint);
            }
            return SharedConstants.ManagementServiceTcpPortDefault;
        }

        public int GetManagementServicePort(Uri managementServiceEndpoint)
        {
            if (managementServiceEndpoint == null || managementServiceEndpoint.Port <= 0)
            {
                return SharedConstants.ManagementServiceTcpPortDefault;
            }
            return managementServiceEndpoint.Port;
        }

        /// <summary>
        /// Compares the versions of CM and the management service
        /// </summary>
        /// <param name="managementService"></param>
        public void CheckManagementServiceVersion(IManagementServiceConsole managementService)
        {
            if (managementService != null)
            {
                Version managementServiceVersion = managementService.GetVersion();
                Version executingAssemblyVersion =
                    new Version(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion);
                if (executingAssemblyVersion.Major != managementServiceVersion.Major ||
                    executingAssemblyVersion.Minor != managementServiceVersion.Minor)
                {
                    Logger.Instance.Debug(string.Format("Executing Assembly Version: {0}", executingAssemblyVersion));
                    Logger.Instance.Debug(string.Format("Management Service Version: {0}", managementServiceVersion));
                    if (managementServiceVersion < executingAssemblyVersion)
                    {
                        throw new ManagementServiceIncompatibleException(
                            "The Management Service is an older version.");
                    }
                    else if (managementServiceVersion > executingAssemblyVersion)
                    {
                        throw new ManagementServiceIncompatibleException(
                            "The Management Service is a newer version.");
                    }
                }
            }
        }

        /// <summary>
        /// Gets all web application belonging to farm from the management service.
        /// The results are store below...
        /// </summary>
        /// <param name="farmConnection"></param>
        /// <param name="farmId"></param>
        /// <returns></returns>
        public Exception GetWebApplications(FarmConnection farmConnection, Guid farmId)
        {
            //the following msg is too noisy for verbose
            Logger.Instance.Debug( string.Format("GetWebApplications({0})", farmConnection));
            Exception exception = null;
            try
            {
                var webApplications = GetManagementService(farmConnection.ManagementServiceEndpoint).GetLiveWebApplications(farmConnection.GetUserName(), farmId);
                Logger.Instance.Debug(string.Format("   GetLiveWebApplications() returned {0} item(s).", webApplications.Count));
                foreach (LivePBWebApplication item in webApplications)
                {
                    Logger.Instance.Debug(string.Format("      WebApp: {0}: {1}", item.Name, item.Id));
                }
                farmWebApps[ farmId] = webApplications;
            }
            catch (Exception ex)
            {
                exception = GetFriendlyException(ex);
            }
            return exception;
        }

        /// <summary>
        /// Retrieves the specific web application.
        /// </summary>
        /// <param name="webServiceId"></param>
        /// <param name="webApplicationId">The web application id.</param>
        /// <param name="farmId"></param>
        /// <returns></returns>
        public Exception GetWebApplication(Guid webServiceId, Guid webApplicationId, Guid farmId)
        {
            Logger.Instance.Debug("GetWebApplication(" + webApplicationId + ")");
            Exception exception = null;
            //the following info messages are too noisy for verbose
            try
            {
                // if the populate webapps container has been initialized then don't retrieve the same webapp twice. Else get it from server.
                if (populatedWebApps != null && populatedWebApps.ContainsKey(webApplicationId))
                {
                    Logger.Instance.Debug("   GetWebApplication() did not retrieve web app from server because it exists in the populated web apps.");
                }
                else if (!farmWebApps.ContainsKey(ActiveFarmConnection.Id))
                {
                    Logger.Instance.Debug("   GetWebApplication() did not retrieve web app from server because the active farm connection does not exist in farmWebApps." + ActiveFarmConnection);
                }
                else if (!farmWebApps[ActiveFarmConnection.Id].ContainsKey(webApplicationId))
                {
                    Logger.Instance.Debug("   GetWebApplication() did not retrieve web app from server because the web app does not exist in the active farm: " + ActiveFarmConnection);
                }
                else
                {
                    var app = GetManagementService().GetLiveWebApplication(webServiceId, webApplicationId, ActiveFarmConnection.GetUserName(), farmId);
                    Logger.Instance.Debug("   GetWebApplication() retrieved web app '" + (app != null ? app.Name : null) + "' from server.");
                    if (app != null)
                    {
                        if (populatedWebApps == null)
                        {
                            populatedWebApps = new PBSerializedObjectList<LivePBWebApplication>();
                        }
                        if (populatedWebApps != null && !populatedWebApps.ContainsKey(app.Id))
                        {
                            populatedWebApps.Add(app);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exception = GetFriendlyException(ex);
            }

            try
            {
                //if the webapplication had been loading, remove it from the loading-objects collection.
                if (LoadingObjects.Contains(webApplicationId))
                {
                    LoadingObjects.Remove(webApplicationId);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
            EventHelper.Raise(WebAppPopulated, this, EventArgs.Empty);
            return exception;
        }

        public LivePBWebApplication GetLiveWebApplication(Guid webServiceId, Guid webApplicationId, string username, Guid farmId)
        {
            try
            {
                return GetManagementService().GetLiveWebApplication(webServiceId, webApplicationId, username, farmId);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex);
            }
            return null;
        }

        /// <summary>
        /// Gets all farm servers belonging to farm from the management service. Used in EnterpriseView clients
        /// </summary>
        public void GetAllFarmServers(FarmConnection farmConnection, Guid farmId)
        {
            Logger.Instance.Verbose(String.Format("GetFarmServers({0}, {1})", farmConnection, farmId));
            try
            {
                PBSerializedObjectList<LivePBServer> liveServers = GetManagementService(farmConnection.ManagementServiceEndpoint).GetAllLiveServers(farmId);
                if (liveServers != null)
                {
                    Logger.Instance.Verbose(String.Format("GetAllLiveServers() returned {0} items.", liveServers.Count));
                    this.allLiveServers[farmId] =  liveServers;
                }
                else
                {
                    this.allLiveServers[farmId] = new PBSerializedObjectList<LivePBServer>();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
            }
        }

        /// <summary>
        /// Gets all farm servers belonging to farm from the management service in every DB and store the returned info in allLiveServers above.
        /// </summary>
        public Exception GetAllFarmServers(FarmConnection farmConnection)
        {
            //the following msg is too noisy for verbose
            Logger.Instance.Debug(String.Format("GetFarmServers({0})", farmConnection));
            Exception exception = null;
            allLiveServers.Clear();
            try
            {
                PBSerializedObjectList<LivePBServer> liveServers = GetManagementService(farmConnection.ManagementServiceEndpoint).GetAllLiveServers(Guid.Empty);
                //the following msg is too noisy for verbose
                if (liveServers != null)
                {
                    Logger.Instance.Debug(String.Format("   GetAllLiveServers() returned {0} items.", liveServers.Count));
                    foreach (PBSerializedObject item in liveServers)
                    {
                        LivePBServer server = (LivePBServer)item;
                        if (!allLiveServers.ContainsKey(server.FarmId))
                        {
                            allLiveServers[server.FarmId] = new PBSerializedObjectList<LivePBServer>();
                        }
                        allLiveServers[server.FarmId].Add(server);
                    }
                }
            }
            catch (Exception ex)
            {
                exception = GetFriendlyException(ex);
                Logger.Instance.Debug(exception);
                return exception;
            }
            return exception;
        }

        /// <summary>
        ///
        /// Gets the farm components in Point backup Vss compnent format, based
        /// on the active farm
        /// </summary>
        public IList<VssComponent> GetFarmComponents()
        {
            return GetFarmComponents(activeFarmConnection, activeFarmConnection.ActiveFarm);
        }

        /// <summary>
        /// Gets the farm components in Point backup Vss compnent format, based
        /// on the farm connection
        /// </summary>
        /// <returns></returns>
        public IList<VssComponent> GetFarmComponents(FarmConnection farmConnection, Guid farmId)
        {
            try
            {
                Logger.Instance.Debug(string.Format("GetFarmComponents({0})", farmConnection));

                return GetManagementService(farmConnection.ManagementServiceEndpoint).GetVssComponents(
                        farmId);
            }
            catch (Exception ex)
            {
                throw GetFriendlyException(ex);
            }
        }

        /// <summary>
        ///
        /// Gets the coverage map in Point backup Vss compnent format, based
        /// on the given management service endpoint and farm
        /// </summary>
        public IList<VssComponent> GetVssCoverageMap(
            Uri managementServiceEndpoint, Guid farmId)
        {
            try
            {
                Logger.Instance.Debug(string.Format("GetVssCoverageMap({0})", managementServiceEndpoint));
                return GetManagementService(managementServiceEndpoint).GetVssCoverageMap(farmId);
            }
            catch (Exception ex)
            {
                throw GetFriendlyException(ex);
            }
        }
        #endregion
    }
}
