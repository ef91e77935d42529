/*
 * Keeps the state of the wizard that adds a farm. It also reads that farm's details from the
 * farm's configuration database and installs backup services on chosen servers. The constructor
 * resets every value and loads the active farm connections. GetFarmInformationFromConfigDatabase
 * then needs CentralAdminServer, UserName and Password to fill FarmId, FarmVersion and
 * FarmServers. GetDatabaseServers and InstallBackupServices both pass FarmId to
 * ApplicationModel.Instance, so they are meaningful only after that lookup has set it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.Service.Management;

namespace Melretro.Dorvetro.Application.ManagementModels
{
    /// <summary>
    /// Holds information that my be needed by the add new farm wizard
    /// </summary>
    public class DiscoverWizardModel
    {
        #region Members
        /// <summary>
        /// Stays null until the setter assigns it or a configuration lookup returns a result.
        /// </summary>
        private PBSerializedObjectList<LivePBServer> farmServers = null;
        /// <summary>
        /// Assigned only when GetDatabaseServers gets a non-empty server list, and the filtered
        /// result may itself be empty.
        /// </summary>
        private List<LivePBServer> databaseServers = null;
        private string centralAdminServer;
        /// <summary>
        /// With password, passed along with the server name to the configuration lookup and passed
        /// to the service installation.
        /// </summary>
        private string userName;
        private string password;
        #endregion

        #region Constructor
        public DiscoverWizardModel()
        {
            centralAdminServer = String.Empty;
            userName = String.Empty;
            password = String.Empty;
            FarmId = Guid.Empty;
            FarmName = String.Empty;
            OldFarmName = String.Empty;
            // A zero version stands in until the configuration lookup supplies the real one.
            FarmVersion = new Version();
            FarmAddedtoTreeViews = false;
            // Runs last in the constructor, so a failed lookup is logged and leaves an empty
            // connection list rather than stopping construction.
            GetActiveFarmConnections();
        }
        #endregion

        #region Public Properties

        public List<FarmConnectionInfo> ActiveFarmConnections { get; set; }
        public Guid FarmId { get; set; }
        public Version FarmVersion { get; set; }
        public string FarmName { get; set; }
        public string OldFarmName { get; set; }
        /// <summary>
        /// The shown methods read the centralAdminServer field behind CentralAdminServer, not this
        /// property.
        /// </summary>
        public string CentralAdministration { get; set; }
        public PBSerializedObjectList<LivePBServer> FarmServers 
        {
            get { return farmServers; }
            set { farmServers = value; }
        }

        public List<Melretro.Dorvetro.Shared.SPWrappers.Live.LivePBServer> DatabaseServers
        {
            get { return databaseServers; }
            set { databaseServers = value; }
            
        }
        #endregion

        #region Public Methods
        public string CentralAdminServer
        {
            get { return centralAdminServer;  }
            set { centralAdminServer = value; }
        }
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }
        public string Password
        {
            get { return password;  }
            set { password = value; }
        }

        /// <summary>
        /// Gets or sets the new farm connection info.
        /// </summary>
        /// <value>The info of the new farm connection.</value>
        public FarmConnectionInfo NewFarmConnectionInfo { get; set; }

        public bool FarmAddedtoTreeViews { get; set; }

        /// <summary>
        /// Gets farm information from the sp configuration database.
        /// Populates the list of content provider servers for the farm.
        /// </summary>
        public void GetFarmInformationFromConfigDatabase()
        {           
            // CentralAdminServer, UserName and Password must be set before this call, because they
            // are read from the fields at this moment.
            var pbc = ApplicationModel.Instance.GetFarmInformationFromConfigDatabase(centralAdminServer, userName, password);
            // On a null result FarmId, FarmVersion and FarmServers keep whatever values they held
            // before.
            if (pbc != null)
            {
                FarmId = pbc.FarmId;
                // The version text must parse as a dotted version, or the Version constructor
                // throws.
                FarmVersion = new Version(pbc.Version);
                farmServers = pbc.ContentProverServers;
            }
        }

        /// <summary>
        /// Install backup services on specified servers connect to farm 
        /// </summary>
        /// <param name="serversList">The servers list.</param>
        /// <returns>ServiceInstallationResult.</returns>
        public ServiceInstallationResult InstallBackupServices(IList<string> serversList)
        {
            // If the configuration lookup has not run, FarmId is still Guid.Empty here.
            return ApplicationModel.Instance.InstallBackupServices(FarmId, serversList, userName, password);            
        }
        /// <summary>
        /// Gets all the database servers( that are not vss servers) from configuration database.
        /// </summary>
        public void GetDatabaseServers()
        {
            try
            {
                // Keyed by FarmId, so this needs a prior successful configuration lookup.
                var servers = ApplicationModel.Instance.GetAllLiveServersForInitialConfiguration(FarmId);
                // A null or empty result leaves databaseServers unchanged.
                if (servers != null && servers.Count > 0)
                {
                    // Keeps a server only when all three hold: its role is DatabaseServer,
                    // IsDatabaseServer is true, and it is not virtual.
                    databaseServers =
                        (from s in servers
                         where (s as LivePBServer).Role == PBServerRole.DatabaseServer && (s as LivePBServer).IsDatabaseServer && !(s as LivePBServer).IsVirtualServer
                         select (s as LivePBServer)).ToList();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(e);
                // Logged and then rethrown, so the caller still sees the failure.
                throw;
            }
        }
        #endregion

        #region Private Methods
        private void GetActiveFarmConnections()
        {
            // Set before the call so ActiveFarmConnections is never null, even when the lookup
            // throws.
            ActiveFarmConnections = new List<FarmConnectionInfo>();
        try
            {
            var fcs = ApplicationModel.Instance.GetActiveFarmConnections();

            if (fcs != null)
            {
                // Removes in place any connection whose FarmId is Guid.Empty before exposing the
                // list.
                fcs.RemoveAll(fc => fc.FarmId == Guid.Empty);
                ActiveFarmConnections = fcs;
            }
            }
            catch (Exception e)
            {
                // Swallowed, unlike in GetDatabaseServers.
                Logger.Instance.Warn(e);
            }
        }

        #endregion
    }
}
