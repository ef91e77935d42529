/*
 * Builds in-memory snapshots of a SharePoint farm that a backup service can show and select from.
 * It collects servers (farm servers, third-party SQL servers, AlwaysOn replicas and cluster nodes)
 * and a content tree of web applications, sites, webs, document libraries and folders, each with
 * its permissions. A server's NetBIOS name comes from asking its SQL instance, with fallbacks
 * through DNS, address resolution and the farm's own data. Permission checks mostly mark objects
 * as not selectable instead of dropping them, so the tree still shows what exists. It also finds
 * the configuration database through the registry to read the pairing values of host-named sites.
 */
using System;
using System.ServiceProcess;
using System.ServiceModel;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.Win32;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using System.Net.NetworkInformation;
using Brabefen.SharePointDiscoverTools;
using Microsoft.SharePoint.Taxonomy;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.SQL;
using System.Collections;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    /// <summary>
    /// Has no fields, so each call reads SPFarm.Local afresh and returns newly built wrapper
    /// objects.
    /// </summary>
    internal static class LivePBObjectFactory
    {
        #region GetNetBiosName

        /// <summary>
        /// Looks the name up in two sources in turn: first the farm's servers, then the SQL servers
        /// found by third-party discovery. Returns the first match.
        /// </summary>
        internal static string GetServerNetBiosName(string serverName)
        {
            try
            {
                // The name match ignores case under the invariant culture. A farm hit is resolved
                // through the SPServer overload, which may query SQL.
                SPServer spServer = SPFarm.Local.Servers.FirstOrDefault(pbServer => pbServer.Name.Equals(serverName, StringComparison.InvariantCultureIgnoreCase));
                if (spServer != null)
                {
                    return GetServerNetBiosName(spServer);
                }

                // Unlike the farm lookup, this comparison is exact and case-sensitive. A
                // discovered server's CommunicationMetadata is returned as its name without any
                // further lookup.
                var otherAvailableSQLServers = (ThirdPartyDiscoveryManager.Instance.DiscoverSQLServers()).FirstOrDefault(s => s.Name == serverName);
                if (otherAvailableSQLServers != null)
                {
                    return otherAvailableSQLServers.CommunicationMetadata;
                }

            }
            catch (Exception e)
            {
                // Any failure in either lookup, including a failing discovery call, is wrapped
                // with the server name in a localized message.
                throw new PBException(string.Format(LocalizedStrings.Error_GettingNetBiosName, serverName), e);
            }
            // Reached only when neither source matched. It sits outside the try, so callers get
            // this exception with no inner exception.
            throw new PBException($"Could not find any SharePoint Server with name '{serverName}'");
        }

        /// <summary>
        /// Reads the distinct Pairing values stored for the host-named site's path in the SiteMap
        /// table of the database found through the registry. It folds them into a bit set, and
        /// returns None when no row was found.
        /// </summary>
        public static HostNamedSSLCapabilities CheckHostNamedSCSSLCapabilities(string hostNamedUrl)
        {
            //Set the HostName SSL capabilities and if detected set the components
            //Query the contentDb and check the Pairing value. If the property is set, then this could be a Custom website.
            string connectionString = GetConnectionStringFromConfigDatabase();
            // The path must match exactly. Single quotes in the URL are doubled so the value stays
            // inside one T-SQL string literal.
            string query =
            $"SELECT DISTINCT ([Pairing]) FROM [dbo].[SiteMap] WHERE Path = '{hostNamedUrl?.Replace("'", "''")}'";

            // Each pairing value p read from the database sets bit p of this bit set.
            int result = 0;
            try
            {
                using (var sqlQuery = new SqlQuery(connectionString, query))
                {
                    while (sqlQuery.Read())
                    {
                        byte pairing = sqlQuery.GetValue<byte>("Pairing");
                        // Example: rows with pairing 0 and 2 give 1 | 4 = 5.
                        result = result | (1 << pairing);
                    }
                }
            }
            catch (Exception e)
            {
                // The message goes to the verbose log. The wrapped exception keeps the original as
                // its inner exception.
                Logger.Instance.Verbose(e.Message);
                throw new PBException($"Could not read the pairing value for host named site '{hostNamedUrl}'", e);
            }

            if (result != 0)
            {
                // The bit set is narrowed to a byte before it becomes the enum, so only bits 0 to
                // 7 carry over.
                return (HostNamedSSLCapabilities)(byte)result;
            }
            else
            {
                //We didn't found a pairing value in the database means only SSL is being used
                return HostNamedSSLCapabilities.None;
            }
        }

        /// <summary>
        /// Reads the config database DSN from this machine's registry, trying the 15.0 key first
        /// and then the 14.0 key. Returns null when neither has a value.
        /// </summary>
        private static string GetConnectionStringFromConfigDatabase()
        {
            try
            {
                var connectionString = WmiHelper.GetRegistryStringValue(Environment.MachineName, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0\Secure\ConfigDB", "dsn", null);
                if (connectionString == null)
                {
                    connectionString = WmiHelper.GetRegistryStringValue(Environment.MachineName, RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0\Secure\ConfigDB", "dsn", null);
                }
                return connectionString;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Maps each given name that belongs to a farm server to that server's NetBIOS name. Names
        /// whose NetBIOS form is the same, ignoring case, are left out. The result is empty when
        /// nothing differs.
        /// </summary>
        internal static IDictionary<string, string> GetDBServersNetBiosNames(IEnumerable<string> servers)
        {
            var netBiosNames = new Dictionary<string, string>();
            // Only servers with the WebFrontEnd or Invalid role are looked at. A given name that
            // belongs to a server with any other role never gets an entry.
            foreach (SPServer server in SPFarm.Local.Servers.Where(
                                        pbServer => pbServer.Role == SPServerRole.WebFrontEnd
                                                 || pbServer.Role == SPServerRole.Invalid))
            {
                try
                {
                    // Matching ignores case under the current culture. The caller's spelling, not
                    // the farm's, becomes the dictionary key.
                    var s = servers.FirstOrDefault(x => x.Equals(server.Name, StringComparison.CurrentCultureIgnoreCase));
                    if (s != null)
                    {
                        var netbios = GetServerNetBiosName(server);
                        // Example: given "sqla" resolving to "SQL01" stores sqla -> SQL01, while
                        // "sqla" resolving to "SQLA" stores nothing.
                        if (!netbios.Equals(s, StringComparison.CurrentCultureIgnoreCase))
                        {
                            netBiosNames[s] = netbios;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The first server that fails aborts the whole method, so no partial
                    // dictionary is returned.
                    throw new PBException(string.Format(LocalizedStrings.Error_GettingNetBiosName, server.Name), ex);
                }
            }
            return netBiosNames;
        }
        #endregion

        #region Live Servers

        /// <summary>
        /// Lists every farm server, fully built, followed by the third-party SQL servers that no
        /// farm server already covers.
        /// </summary>
        internal static PBSerializedObjectList<LivePBServer> GetLiveServers()
        {
            var servers = new PBSerializedObjectList<LivePBServer>();

            var serverNames = new List<String>();

            // Fetched before the farm check, so third-party servers are still returned when
            // SPFarm.Local is null.
            var thirdPartyServers = SPProtectionProviderManager
                                           .GetProtectionProvider(SPProtectionProviderType.ThirdPartyWriter)
                                           .GetThirdPartySQLDatabaseServers();
            if (SPFarm.Local != null)
            {
                foreach (SPServer spServer in SPFarm.Local.Servers)
                {
                    // Building each entry includes a NetBIOS lookup that can open a SQL
                    // connection, so this loop costs one such lookup per farm server.
                    var pbServer = ConstructLivePBServer(spServer);
                    servers.Add(pbServer);
                    // Storing server names.
                    serverNames.Add(pbServer.DisplayName.ToUpper());
                }
            }

            foreach (var thirdPartyServer in thirdPartyServers)
            {
                // A third-party server whose display name matches a farm server's is dropped, so
                // the farm entry wins. Duplicates among the third-party servers themselves are all
                // kept.
                if (!serverNames.Contains(thirdPartyServer.DisplayName.ToUpper()))
                {
                    servers.Add(thirdPartyServer);
                }
            }

            return servers;
        }

        /// <summary>
        /// Extends the live server list with AlwaysOn and clustering data. It takes one database
        /// from each database server to run the checks against, and the helpers add any replica and
        /// node entries straight into the list.
        /// </summary>
        internal static PBSerializedObjectList<LivePBServer> GetAllLiveServers()
        {
            PBSerializedObjectList<LivePBServer> servers = GetLiveServers();
            var processedServersId = new List<Guid>();

            #region SPContentDatabase

            // Flattens all databases of all database service instances of every database service
            // in the farm into one sequence.
            foreach (var database in new SPDatabaseServiceCollection(SPFarm.Local)
                                               .SelectMany(databaseService => databaseService.Instances.Cast<SPDatabaseServiceInstance>(), (databaseService, databaseServiceInstance) => new { databaseService, databaseServiceInstance })
                                               .SelectMany(b => b.databaseServiceInstance.Databases, (b, database) => database))
            {
                try
                {
                    // Only the first database seen on a server is used, and later databases on the
                    // same server are skipped.
                    if (processedServersId.Contains(database.Server.Id))
                    {
                        continue;
                    }

                    // The AlwaysOn check runs before the cluster check, against the same list that
                    // the cluster helper then extends.
                    RetrieveAlawaysOnConfiguration(database, servers);

                    // The server is marked before the cluster check runs, so if that check throws,
                    // later databases on the same server do not retry it.
                    processedServersId.Add(database.Server.Id);

                    SharedHelper.CheckIfDBIsClusteredAndAddNodes(database.DatabaseConnectionString, database.Server.Id, servers, null);
                }
                catch (Exception e)
                {
                    // Errors are logged at debug level only, and the loop moves on to the next
                    // database.
                    Logger.Instance.Debug(e);
                }
            }

            #endregion


            return servers;
        }

        /// <summary>
        /// Marks the list entry for the database's server as AlwaysOn when SQL reports a primary
        /// replica, renames it to show that replica and adds the replica nodes. It does nothing for
        /// a null list or a server missing from the list.
        /// </summary>
        internal static void RetrieveAlawaysOnConfiguration(SPDatabase database, PBSerializedObjectList<LivePBServer> pbServers)
        {
            if (pbServers == null || !pbServers.ContainsKey(database.Server.Id))
                return;

            LivePBServer pbServer = pbServers[database.Server.Id];
            try
            {
                string primaryReplica = SharedHelper.GetAlwaysOnPrimaryReplica(database.NormalizedDataSource, database.DatabaseConnectionString);

                // A null or empty primary replica means the server is not AlwaysOn.
                pbServer.IsSQLAlwaysOn = !string.IsNullOrEmpty(primaryReplica);

                if (pbServer.IsSQLAlwaysOn)
                {
                    // Example: server "SQLA" with primary replica "SQLB" is shown as "SQLA
                    // (SQLB)".
                    pbServer.DisplayName = $"{pbServer.Name} ({primaryReplica})";
                    pbServer.PrimaryReplica = primaryReplica;
                    //Add AlwaysOn nodes
                    SharedHelper.AddReplicaNodes(database.DatabaseConnectionString, pbServer, pbServers);
                }
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown, so the entry keeps whatever flags were
                // already set, and IsSQLAlwaysOn may already be true.
                Logger.Instance.Debug($"Could not retrieve AlawaysOn configuration for the server {database.Server.Id}", e);
            }
        }

        #endregion

        #region Live Web Applications

        /// <summary>
        /// Returns a shallow entry, with ids and names only and no sites, for each web application
        /// of each web service that is not the Central Administration application. Throws when the
        /// username is null or empty.
        /// </summary>
        internal static PBSerializedObjectList<LivePBWebApplication> GetLiveWebApplications(string username)
        {
            if (string.IsNullOrEmpty(username)) throw new PBException("Username cannot be null");

            var webApplications = new PBSerializedObjectList<LivePBWebApplication>();

            foreach (SPWebService webService in new SPWebServiceCollection(SPFarm.Local))
            {
                foreach (SPWebApplication webApp in webService.WebApplications)
                {

                    if (!webApp.IsAdministrationWebApplication)
                    {
                        var pbWebApp = new LivePBWebApplication(webApp.Id, webService.Id, webApp.Name, webApp.DisplayName);

                        webApplications.Add(pbWebApp);
                    }
                }
            }

            return webApplications;
        }

        /// <summary>
        /// Finds one web application by web service id and web application id, then builds its full
        /// site and web tree with the user's permission marks.
        /// </summary>
        internal static LivePBWebApplication GetLiveWebApplication(Guid webServiceId, Guid webApplicationId, string username)
        {
            if (string.IsNullOrEmpty(username)) throw new PBException("Username cannot be null");

            var webServices = new SPWebServiceCollection(SPFarm.Local);
            SPWebService webService;

            // The collection indexer may throw or return null for an unknown id. Both cases end in
            // the same PBException.
            try
            {
                webService = webServices[webServiceId];
            }
            catch
            {
                throw new PBException($"No web service exists in the local farm for ID {webServiceId}");
            }

            if (webService == null)
            {
                throw new PBException($"No web service exists in the local farm for ID {webServiceId}");
            }

            var webApps = webService.WebApplications;
            SPWebApplication webApp;

            try
            {
                webApp = webApps[webApplicationId];
            }
            catch
            {
                throw new PBException($"No web application exists in the local farm for ID {webApplicationId}");
            }

            if (webApp == null)
            {
                throw new PBException($"No web application exists in the local farm for ID {webApplicationId}");
            }

            // This is the costly part, since every site and web of the application is opened and
            // built.
            return ConstructLivePBWebApplication(webApp, username);
        }
        #endregion



        #region Live document libraries

        /// <summary>
        /// Returns the document libraries of one web, after checking that the user is an
        /// administrator of that web. Throws PBException when the check fails.
        /// </summary>
        internal static PBSerializedObjectList<LivePBList> GetLiveDocumentLibraries(Guid siteId, Guid webId, string username)
        {
            LivePBWeb rootWeb = null;

            using (var site = new SPSite(siteId))
            {
                // The web is taken from the site by id and disposed together with the site when
                // the using blocks end.
                using (var web = site.AllWebs[webId])
                {
                    if (!SPSecurityHelper.IsUserWebSiteAdmin(web, username))
                    {
                        throw new PBException(string.Format(ErrorMessages.INSUFFICIENT_PERMISSIONS_EXCEPTION, username, web.Name));
                    }
                    else
                    {
                        // Built while the site and web are open. The returned wrappers are plain
                        // objects that stay valid after disposal.
                        rootWeb = ConstructLivePBWebDocumentLibraryLevel(web, site);
                    }
                }
            }

            if (rootWeb != null)
            {
                return rootWeb.Lists;
            }

            throw new PBException(string.Format("Could not get web site document libraries for web site {0} using user {1}", webId, username));
        }

        #endregion

        #region Construct PB Objects

        /// <summary>
        /// Creates a standalone server entry with role Single for a server that is not found
        /// through an SPServer.
        /// </summary>
        internal static LivePBServer ConstructLivePBServer(string name, string displayName, string address, Guid farmId)
        {
            // Ordinal, case-sensitive comparison, so display name "SQLA" with address "sqla" is
            // not treated as an alias.
            bool isAlias = string.Equals(displayName, address);
            bool isFQDNorIp = SharedHelper.IsFQDNorIp(name);
            // A new random id is made on every call, so the same server gets a different id each
            // time it is built.
            return new LivePBServer(Guid.NewGuid(), name, displayName, address, PBServerRole.Single, farmId)
            {
                IsSQLAlias = isAlias,
                IsFQDNorIp = isFQDNorIp
            };
        }

        /// <summary>
        /// Gets the SPServer properties to populate a LivePBServer.
        /// </summary>
        private static SPServerInformation retrieveSPServerInformation(SPServer spServer)
        {
            // The NetBIOS lookup runs here, once for each server built through
            // ConstructLivePBServer(SPServer).
            return new SPServerInformation(spServer.Id, spServer.Name)
            {
                NetbiosName = GetServerNetBiosName(spServer),
                IsFQDNorIp = SharedHelper.IsFQDNorIp(spServer.Name)
            };
        }

        /// <summary>
        /// Get the Net Bios Name (DB Instance Name) from a SPServer.
        /// </summary>
        /// <remarks>
        /// It is getting the SPDatabaseInstance and gets the SPDatabase first available.
        /// It gets the data from SPDatabase.
        /// If there is not SPDatabase, it builds the connection string from the SPDatabaseInstance.
        /// </remarks>
        private static string GetServerNetBiosName(SPServer spServer)
        {
            // serverName starts as the SharePoint name. It is the result whenever the DNS retry is
            // skipped or a later fallback throws, because only successful steps overwrite it.
            var serverName = spServer.Name;

            Logger.Instance.Verbose("GetServerNetBiosName input: " + serverName);

            // Only the first visible database service instance is used. A server without one is
            // resolved by the helper alone, with no SQL query.
            var databaseServiceInstance = spServer.ServiceInstances.FirstOrDefault(instance => !instance.Hidden && instance is SPDatabaseServiceInstance) as SPDatabaseServiceInstance;

            if (databaseServiceInstance == null)
            {
                return SharedHelper.GetNetBiosName(serverName);
            }

            // The first database of the instance supplies a full connection string when there is
            // one.
            var database = databaseServiceInstance.Databases.FirstOrDefault();

            string connectionString = String.Empty;

            if (database == null)
            {
                // Without a database, the connection uses the instance's data source with Windows
                // authentication and no catalog, so SQL Server's default database for the login is
                // used.
                var connectionStringBuilder = new SqlConnectionStringBuilder
                {
                    DataSource = databaseServiceInstance.NormalizedDataSource,
                    IntegratedSecurity = true
                };

                connectionString = connectionStringBuilder.ConnectionString;
            }
            else
            {
                connectionString = database.DatabaseConnectionString;
                var sqlConector = new System.Data.SqlClient.SqlConnectionStringBuilder(database.DatabaseConnectionString);
                // Logs the parsed parts of the database's connection string for diagnostics.
                Logger.Instance.Verbose($"source: {sqlConector.DataSource}, Security: {sqlConector.IntegratedSecurity}, User: {sqlConector.UserID}, Catalog: {sqlConector.InitialCatalog}, Timeout: {sqlConector.ConnectTimeout}");
            }
            try
            {

                // Parsing can throw on a malformed connection string. That error goes straight to
                // the outer catch and its fallback.
                var sqlConnection = new SqlConnectionStringBuilder(connectionString);
                var message = string.Format("Connection details to check netbiosname - Source: '{0}', Sec: '{1}', Catalog: {2}",
                                sqlConnection.DataSource,
                                sqlConnection.IntegratedSecurity,
                                sqlConnection.InitialCatalog
                            );
                Logger.Instance.Verbose(message);

                try
                {
                    // Asks SQL Server for its physical NetBIOS name. An empty result is not an
                    // error here and is handled by the last fallback below.
                    serverName = GetServerNameFromSQLInstance(connectionString);
                }
                catch (SqlException ex)
                {
                    // Only a SqlException leads to the DNS retry. Any other error skips it and
                    // goes to the outer fallback.
                    Logger.Instance.Verbose("An exception ocurred, retrieving server data from DB.");
                    Logger.Instance.Verbose(ex.Message);

                    //The connection to SQL Server from Getting Started is Failing because the SQL Instance is set as Alias, appending the client DNS Suffix instead of the Primary Suffix.
                    //We need to check this and try another connection using the DNS Name.
                    try
                    {
                        // Example: DataSource "sqlalias.corp\INST" gives the host "sqlalias.corp".
                        // If DNS returns "SQL01", the retry connects to "SQL01\INST".
                        var serverNameWithoutInstance = sqlConnection.DataSource.Split("\\".ToArray())[0];
                        var computerName = SharedHelper.GetComputerNameFromDns(serverNameWithoutInstance);
                        // The retry happens only when DNS gives a different, non-empty name.
                        // Otherwise no exception follows, and the SharePoint name is returned
                        // without the outer fallback.
                        if (!string.IsNullOrEmpty(computerName) && serverNameWithoutInstance != computerName)
                        {
                            sqlConnection.DataSource = sqlConnection.DataSource.Replace(serverNameWithoutInstance, computerName);
                            serverName = GetServerNameFromSQLInstance(sqlConnection.ConnectionString);
                        }
                    }
                    catch (Exception dnsRetryException)
                    {
                        Logger.Instance.Verbose("Could not retrieve the Netbios name using on the server" + dnsRetryException.StackTrace);
                        // Rethrows the first SqlException, not the retry error, so the outer catch
                        // logs the original SQL failure before falling back.
                        throw ex;
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when the connection string cannot be parsed, when a non-SQL error
                // occurs, or when the DNS retry fails.
                var message = string.Format(LocalizedStrings.Warning_UnableToRetriveNetBiosName, spServer.Name);
                Logger.Instance.Warn(message, e);

                try
                {
                    Logger.Instance.Debug($"Trying to get server using the deprecated approach. spServerName: {spServer.Name}");
                    // Falls back to resolving the SharePoint name directly. A null or empty answer
                    // is treated as an offline server and the SharePoint name is kept.
                    serverName = SharedHelper.ResolveAddress(spServer.Name);
                    if (string.IsNullOrEmpty(serverName))
                    {
                        Logger.Instance.Warn($"The ResolveAddress method is return null for server: {spServer.Name} - the server is offline");
                        serverName = spServer.Name;
                    }
                }
                catch (Exception ex)
                {
                    // A failing resolution is only logged, and serverName still holds the
                    // SharePoint name.
                    Logger.Instance.Warn("Could not retrieve the server using the registry " + ex.StackTrace);
                }
            }

            // Even without Net Bios Name, server needs to appear in Live Data
            if (string.IsNullOrEmpty(serverName))
            {
                Logger.Instance.Verbose("Netbios name could not be retreived from DB nor Registry.");
                Logger.Instance.Verbose("Using SPServer address as Netbios: " + spServer.Address);
                serverName = spServer.Address;
            }

            Logger.Instance.Verbose("GetServerNetBiosName output: " + serverName);

            return serverName;
        }

        /// <summary>
        /// SERVERPROPERTY('ComputerNamePhysicalNetBIOS') returns the machine that hosts the
        /// instance, which for a failover cluster is the currently active node. Returns an empty
        /// string when no row comes back, and a NULL value also becomes an empty string through
        /// DBNull.ToString. Connection errors surface as SqlException to the caller.
        /// </summary>
        private static string GetServerNameFromSQLInstance(string sqlConnectionString)
        {
            using (var sqlConnection = new SqlConnection(sqlConnectionString))
            {
                using (var sqlCommand = new SqlCommand("SELECT serverproperty('ComputerNamePhysicalNetBIOS') as serverName", sqlConnection))
                {
                    sqlConnection.Open();
                    using (var sqlDataReader = sqlCommand.ExecuteReader())
                    {
                        if (sqlDataReader.Read())
                        {
                            return sqlDataReader["serverName"].ToString();
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds the full entry for a farm server: NetBIOS name, mapped role, farm id and its
        /// visible service instances.
        /// </summary>
        internal static LivePBServer ConstructLivePBServer(SPServer spServer)
        {
            var serverInformation = retrieveSPServerInformation(spServer);

            Logger.Instance.Verbose($"New Live Server Id={serverInformation.ServerId}, ServerName={serverInformation.ServerName}, DisplayName={serverInformation.DisplayName}, NetbiosName={serverInformation.NetbiosName}, Role={spServer.Role.ToString()}, FarmId={spServer.Farm.Id}");

            var pbServer = new LivePBServer(
                                        serverInformation.ServerId,
                                        serverInformation.ServerName,
                                        serverInformation.DisplayName,
                                        serverInformation.NetbiosName,
                                        ToPBServerRole(spServer.Role),
                                        spServer.Farm.Id
                                    )
            {
                IsSQLAlias = serverInformation.IsAlias,
                IsFQDNorIp = serverInformation.IsFQDNorIp
            };

            // Hidden service instances are left out of the entry and never count toward
            // IsDatabaseServer.
            foreach (SPServiceInstance spServiceInstance in spServer.ServiceInstances)
            {
                if (!spServiceInstance.Hidden)
                {
                    var pbServiceInstance = ConstructLivePBServiceInstance(spServiceInstance);
                    pbServer.ServiceInstances.Add(pbServiceInstance);

                    // The server is flagged as a database server only when a visible instance
                    // reports exactly this type name. The comparison is ordinal.
                    if (pbServiceInstance.NonLocalizedObjectTypeName.Equals("SPDatabaseServiceInstance"))
                    {
                        pbServer.IsDatabaseServer = true;
                    }
                }
            }

            return pbServer;
        }

        /// <summary>The role of a SharePoint server as the shared layer names it.</summary>
        internal static PBServerRole ToPBServerRole(SPServerRole role)
        {
            // Only WebFrontEnd and Application have their own values. Every other role, Invalid
            // included, maps to Single.
            switch (role)
            {
                case SPServerRole.WebFrontEnd: return PBServerRole.WebFrontEnd;
                case SPServerRole.Application: return PBServerRole.SPapplication;
                default: return PBServerRole.Single;
            }
        }

        internal static LivePBServiceInstance ConstructLivePBServiceInstance(SPServiceInstance spServiceInstance)
        {
            // The status is stored as the enum's text, for example "Online", and the last argument
            // is the runtime class name of the instance.
            return new LivePBServiceInstance(spServiceInstance.Id, spServiceInstance.Name, spServiceInstance.DisplayName, spServiceInstance.TypeName, $"{spServiceInstance.Status}", spServiceInstance.GetType().Name);
        }

        /// <summary>
        /// Builds a web application with its sites. The user's permission decides whether the
        /// application and its children are marked selectable. Failures are logged, and what was
        /// built up to that point is returned.
        /// </summary>
        internal static LivePBWebApplication ConstructLivePBWebApplication(SPWebApplication spWebApplication, string username)
        {
            var pbWebApplication = new LivePBWebApplication(spWebApplication.Id, spWebApplication.WebService.Id, spWebApplication.Name, spWebApplication.DisplayName);
            var userHasPermissions = true;

            // A user who has full control through policy or is a farm admin may select everything.
            // Otherwise each site and web is checked on its own further down.
            if (!SPSecurityHelper.IsUserFullControlByPolicy(spWebApplication, username) && !SPSecurityHelper.IsUserSPFarmAdmin(username))
            {
                pbWebApplication.SelectedAllowed = false;
                userHasPermissions = false;
            }

            // Guid.Empty means the application has no SSP site, so the skip below never fires.
            Guid sspSiteId = SPObjectHelper.GetSSPSiteCollectionId(spWebApplication);

            try
            {
                var sites = spWebApplication.Sites;
                if (sites != null)
                {
                    foreach (SPSite spSite in sites)
                    {
                        // The using block disposes every SPSite, including the ones left through
                        // continue.
                        using (spSite)
                        {
                            #region SSP Site checking
                            if (sspSiteId != Guid.Empty)
                            {
                                if (spSite.ID.Equals(sspSiteId))
                                {
                                    continue;
                                }
                            }

                            #endregion

                            #region Ignore Service Cache which is a SystemSite as an End User
                            if (!string.IsNullOrEmpty(spSite.Url))
                            {
                                // The check is case-sensitive and matches any URL that contains
                                // this path, nested paths included.
                                if (spSite.Url.Contains("/sites/Office_Viewing_Service_Cache"))
                                {
                                    continue;
                                }
                            }
                            #endregion

                            #region Add SPSite

                            // A site id that is already present is skipped, so a repeated id never
                            // throws on Add.
                            if (!pbWebApplication.Sites.ContainsKey(spSite.ID))
                            {
                                try
                                {
                                    pbWebApplication.Sites.Add(ConstructLivePBSite(spSite, username, userHasPermissions));
                                }
                                catch (Exception ex)
                                {
                                    // A failing site is only logged. Enumeration goes on with the
                                    // next site.
                                    Logger.Instance.Warn($"Can not build LivePBSite for site {spSite.Url}.", ex);
                                }
                            }

                            #endregion
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while enumerating the sites themselves stops the loop, and the sites
                // added so far are kept.
                Logger.Instance.Warn($"Can not populate LivePBWebApplication sites for web app {spWebApplication.Name}.", ex);
            }

            return pbWebApplication;
        }

        /// <summary>
        /// Creates the site entry. Its web tree is built only when the user is allowed to see it.
        /// </summary>
        internal static LivePBSite ConstructLivePBSite(SPSite spSite, string username, bool hasPermissions)
        {
            var pbSite = new LivePBSite(
                spSite.ID,
                spSite.WebApplication.Id,
                spSite.WebApplication.Name,
                spSite.Url);

            // When hasPermissions is true the site collection admin check is skipped. When it is
            // false, a non-admin gets a site with no RootWeb, and so no entries in AllWebs.
            if (!hasPermissions && !SPSecurityHelper.IsUserSiteCollectionAdmin(spSite, username, false))
            {
                pbSite.SelectedAllowed = false;
            }
            else
            {
                // The flag passed down stays the web-application-level one. It does not become
                // true because the user is a site collection admin.
                pbSite.RootWeb = ConstructLivePBWeb(spSite.RootWeb, spSite, pbSite, username, hasPermissions);
            }

            return pbSite;
        }

        /// <summary>
        /// Builds one web and, recursively, all its child webs. Each web goes both into the site's
        /// flat AllWebs list and into its parent's Webs tree.
        /// </summary>
        internal static LivePBWeb ConstructLivePBWeb(SPWeb spWeb, SPSite spSite, LivePBSite pbSite, string username, bool hasPermissions)
        {
            var pbWeb = new LivePBWeb(
                spWeb.ID,
                spWeb.ParentWebId,
                spSite.ID,
                spSite.WebApplication.Id,
                spSite.WebApplication.Name,
                spWeb.Name,
                spWeb.Title,
                spWeb.Url,
                spWeb.ServerRelativeUrl,
                spWeb.IsRootWeb,
                spWeb.HasUniqueRoleDefinitions,
                spWeb.HasUniqueRoleAssignments);

            // Role data is read before the permission check, so webs marked as not selectable
            // still carry their groups, users and assignments.
            AddRoleAssignmentsToWeb(pbWeb, spWeb);

            // Added before the children, so AllWebs is in depth-first preorder, for example root,
            // A, A1, B.
            pbSite.AllWebs.Add(pbWeb);

            // Each web is checked on its own. Being admin of a parent web does not make its
            // children selectable.
            if (!hasPermissions && !SPSecurityHelper.IsUserWebSiteAdmin(spWeb, username, false))
            {
                pbWeb.SelectedAllowed = false;
            }

            // Children of a web that is not selectable are still visited and may themselves be
            // selectable.
            foreach (SPWeb childWeb in spWeb.Webs)
            {
                try
                {
                    // Each child SPWeb is disposed after its branch is built, whether or not the
                    // build throws.
                    using (childWeb)
                    {
                        pbWeb.Webs.Add(ConstructLivePBWeb(childWeb, spSite, pbSite, username, hasPermissions));
                    }
                }
                catch (Exception e)
                {
                    // A failing child branch is only logged at debug level and left out of the
                    // tree.
                    Logger.Instance.Debug(e);
                }
            }

            return pbWeb;
        }

        /// <summary>
        /// Builds a web entry one level deep, holding its document libraries with their folder
        /// trees and no child webs.
        /// </summary>
        internal static LivePBWeb ConstructLivePBWebDocumentLibraryLevel(SPWeb spWeb, SPSite spSite)
        {
            var pbWeb = new LivePBWeb(
                 spWeb.ID,
                 spWeb.ParentWebId,
                 spSite.ID,
                 spSite.WebApplication.Id,
                 spSite.WebApplication.Name,

                 spWeb.Name,
                 spWeb.Title,
                 spWeb.Url,
                 spWeb.ServerRelativeUrl,

                 spWeb.IsRootWeb,
                 spWeb.HasUniqueRoleDefinitions,
                 spWeb.HasUniqueRoleAssignments);

            AddRoleAssignmentsToWeb(pbWeb, spWeb);

            var spLists = spWeb.Lists;
            // Set before enumeration so that the root folders are loaded along with the lists.
            spLists.IncludeRootFolder = true;

            foreach (SPList spList in spLists)
            {
                // A list is kept only if it passes the backup-validity check and is also a
                // document library.
                if (SPObjectHelper.IsListValidForBackup(spList, true))
                {
                    if (spList is SPDocumentLibrary)
                    {
                        pbWeb.Lists.Add(ConstructLivePBList(spList, spWeb, pbWeb));
                    }
                }
            }

            return pbWeb;
        }

        /// <summary>
        /// Builds a list entry with its role assignments and its root folder tree.
        /// </summary>
        internal static LivePBList ConstructLivePBList(SPList spList, SPWeb spWeb, LivePBWeb livePBWeb)
        {
            var pbList = new LivePBList(
                spList.ID,
                spList.Title,
                spList.Description,
                spList.RootFolder.Url,
                spList.Hidden,
                spList.ParentWeb.ID,

                (int)spList.BaseTemplate,
                spList.HasUniqueRoleAssignments);

            // The web entry is passed so that members and role definitions already collected on
            // the web are reused.
            AddRoleAssignmentsToList(pbList, spList, livePBWeb);

            if (spList.RootFolder != null)
            {
                // Builds the whole folder tree under the list's root folder.
                pbList.RootFolder = ConstructLivePBFolder(spList.RootFolder, spWeb);
            }

            return pbList;
        }

        /// <summary>
        /// Recursively builds a folder and the subfolders that are kept. Recursion stops at a
        /// folder that reports IsSpecialListsFolder.
        /// </summary>
        internal static LivePBFolder ConstructLivePBFolder(SPFolder spFolder, SPWeb parentWeb)
        {
            var pbFolder = new LivePBFolder(
                                    spFolder.UniqueId,
                                    parentWeb.ID,
                                    spFolder.ParentListId,
                                    spFolder.ParentFolder.UniqueId,
                                    spFolder.ContainingDocumentLibrary,
                                    spFolder.Name,
                                    spFolder.Url
                                );

            if (pbFolder.IsSpecialListsFolder)
            {
                return pbFolder;
            }

            foreach (SPFolder subFolder in spFolder.SubFolders)
            {
                // A subfolder that belongs to no list is followed only when its name is exactly
                // "Lists", case-sensitive. One that belongs to a list is followed only when that
                // list is a document library.
                if (subFolder.ParentListId.Equals(Guid.Empty))
                {
                    if (!string.IsNullOrEmpty(subFolder.Name) && subFolder.Name.Equals("Lists"))
                    {
                        pbFolder.SubFolders.Add(ConstructLivePBFolder(subFolder, parentWeb));
                    }
                }
                else if (parentWeb.Lists[subFolder.ParentListId] is SPDocumentLibrary)
                {
                    pbFolder.SubFolders.Add(ConstructLivePBFolder(subFolder, parentWeb));
                }
            }

            return pbFolder;
        }

        #endregion
        #region Role Assignments

        /// <summary>
        /// Copies the web's role definitions, groups, users and role assignments into the entry.
        /// Each part is copied only when the web has its own, not inherited, definitions or
        /// assignments.
        /// </summary>
        private static void AddRoleAssignmentsToWeb(LivePBWeb pbWeb, SPWeb spWeb)
        {
            #region Role Definitions

            // A web that inherits definitions gets none here, so assignments further down create
            // new definition objects instead of reusing these.
            if (pbWeb.HasUniqueRoleDefinitions)
            {
                foreach (SPRoleDefinition spRoleDefinition in spWeb.RoleDefinitions)
                {
                    var pbRoleDefinition = new LivePBRoleDefinition(
                                                            spRoleDefinition.Id,
                                                            (int)spRoleDefinition.BasePermissions,
                                                            spRoleDefinition.Name,
                                                            spRoleDefinition.Description,
                                                            spRoleDefinition.Order,
                                                            (PBRoleType)spRoleDefinition.Type);

                    pbWeb.RoleDefinitions.Add(pbRoleDefinition);
                }
            }

            #endregion
            #region Role Assignments

            if (pbWeb.HasUniqueRoleAssignments)
            {
                #region Add All Groups to PBWeb

                // Every group and every user of the web is listed, not only those holding an
                // assignment.
                foreach (SPGroup spGroup in spWeb.Groups)
                {
                    var pbGroup = new LivePBGroup(
                                            spGroup.ID,
                                            spGroup.Name,
                                            spGroup.Description);

                    pbWeb.Groups.Add(pbGroup);
                }

                #endregion

                #region Add All Users to PBWeb

                foreach (SPUser spUser in spWeb.Users)
                {
                    var pbUser = new LivePBUser(
                                            spUser.ID,
                                            spUser.LoginName,
                                            spUser.Name,
                                            spUser.Sid,
                                            spUser.IsSiteAdmin,
                                            spUser.IsDomainGroup);

                    pbWeb.Users.Add(pbUser);
                }

                #endregion

                #region Assign RoleDefinitionBindings By Member

                // For each assignment the member is matched to an entry already collected, and
                // each bound role definition is matched the same way.
                foreach (SPRoleAssignment spRoleAssigment in spWeb.RoleAssignments)
                {
                    PBRoleAssignment pbRoleAssigment = null;

                    #region Member Eval

                    // A member is either a group or a user. Any other member type leaves
                    // pbRoleAssigment null, and that assignment is skipped.
                    SPGroup spGroup = spRoleAssigment.Member as SPGroup;
                    if (spGroup != null)
                    {
                        var pbGroup = new LivePBGroup(
                                                spGroup.ID,
                                                spGroup.Name,
                                                spGroup.Description);

                        // When the group is already collected, the existing instance is used by
                        // id, so the assignment and the Groups list share one object. An unknown
                        // group becomes a new object that is not added to Groups.
                        if (pbWeb.Groups.Contains(pbGroup))
                        {
                            pbRoleAssigment = new LivePBRoleAssignment(pbWeb.Groups[pbGroup.Id]);
                        }
                        else
                        {
                            pbRoleAssigment = new LivePBRoleAssignment(pbGroup);
                        }
                    }

                    SPUser spUser = spRoleAssigment.Member as SPUser;
                    if (spUser != null)
                    {
                        var pbUser = new LivePBUser(
                                                spUser.ID,
                                                spUser.LoginName,
                                                spUser.Name,
                                                spUser.Sid,
                                                spUser.IsSiteAdmin,
                                                spUser.IsDomainGroup);

                        if (pbWeb.Users.Contains(pbUser))
                        {
                            // Users follow the same rule: known users share the instance already
                            // in Users, and unknown ones get a new object.
                            pbRoleAssigment = new LivePBRoleAssignment(pbWeb.Users[pbUser.Id]);
                        }
                        else
                        {
                            pbRoleAssigment = new LivePBRoleAssignment(pbUser);
                        }
                    }

                    #endregion

                    if (pbRoleAssigment != null)
                    {
                        #region Assign RoleDefinitionBindings

                        foreach (SPRoleDefinition spRoleDefinition in spRoleAssigment.RoleDefinitionBindings)
                        {
                            var pbRoleDefinition = new LivePBRoleDefinition(
                                                                    spRoleDefinition.Id,
                                                                    (int)spRoleDefinition.BasePermissions,
                                                                    spRoleDefinition.Name,
                                                                    spRoleDefinition.Description,
                                                                    spRoleDefinition.Order,
                                                                    (PBRoleType)spRoleDefinition.Type);

                            // A known definition is reused by id. Otherwise a new copy is bound,
                            // which always happens when the web inherits its definitions.
                            if (pbWeb.RoleDefinitions.Contains(pbRoleDefinition))
                            {
                                pbRoleAssigment.RoleDefinitionBindings.Add(pbWeb.RoleDefinitions[pbRoleDefinition.Id]);
                            }
                            else
                            {
                                pbRoleAssigment.RoleDefinitionBindings.Add(pbRoleDefinition);
                            }
                        }

                        #endregion

                        pbWeb.RoleAssignments.Add(pbRoleAssigment);
                    }
                }

                #endregion
            }

            #endregion
        }

        /// <summary>
        /// Copies a list's own role assignments, matching members and definitions against the web
        /// entry. Lists that inherit their permissions get none.
        /// </summary>
        private static void AddRoleAssignmentsToList(LivePBList livePBList, SPList spList, LivePBWeb livePBWeb)
        {
            #region Role Assignments

            if (livePBList.HasUniqueRoleAssignments)
            {
                #region Assign RoleDefinitionBindings By Member

                foreach (SPRoleAssignment spRoleAssigment in spList.RoleAssignments)
                {
                    PBRoleAssignment pbRoleAssigment = null;

                    #region Member Eval

                    SPGroup spGroup = spRoleAssigment.Member as SPGroup;
                    if (spGroup != null)
                    {
                        var pbGroup = new LivePBGroup(
                                                spGroup.ID,
                                                spGroup.Name,
                                                spGroup.Description);

                        // The lookup goes to the web entry's collections, which are empty unless
                        // the web has unique assignments. In that case every member becomes a new
                        // object.
                        if (livePBWeb.Groups.Contains(pbGroup))
                        {
                            pbRoleAssigment = new LivePBRoleAssignment(livePBWeb.Groups[pbGroup.Id]);
                        }
                        else
                        {
                            pbRoleAssigment = new LivePBRoleAssignment(pbGroup);
                        }
                    }

                    SPUser spUser = spRoleAssigment.Member as SPUser;
                    if (spUser != null)
                    {
                        var pbUser = new LivePBUser(
                                                spUser.ID,
                                                spUser.LoginName,
                                                spUser.Name,
                                                spUser.Sid,
                                                spUser.IsSiteAdmin,
                                                spUser.IsDomainGroup);

                        if (livePBWeb.Users.Contains(pbUser))
                        {
                            pbRoleAssigment = new LivePBRoleAssignment(livePBWeb.Users[pbUser.Id]);
                        }
                        else
                        {
                            pbRoleAssigment = new LivePBRoleAssignment(pbUser);
                        }
                    }

                    #endregion

                    if (pbRoleAssigment != null)
                    {
                        #region Assign RoleDefinitionBindings

                        foreach (SPRoleDefinition spRoleDefinition in spRoleAssigment.RoleDefinitionBindings)
                        {
                            var pbRoleDefinition = new LivePBRoleDefinition(
                                                                    spRoleDefinition.Id,
                                                                    (int)spRoleDefinition.BasePermissions,
                                                                    spRoleDefinition.Name,
                                                                    spRoleDefinition.Description,
                                                                    spRoleDefinition.Order,
                                                                    (PBRoleType)spRoleDefinition.Type);


                            // Definitions are reused only when the web entry holds its own
                            // definitions.
                            if (livePBWeb.RoleDefinitions.Contains(pbRoleDefinition))
                            {
                                pbRoleAssigment.RoleDefinitionBindings.Add(livePBWeb.RoleDefinitions[pbRoleDefinition.Id]);
                            }
                            else
                            {
                                pbRoleAssigment.RoleDefinitionBindings.Add(pbRoleDefinition);
                            }
                        }

                        #endregion

                        livePBList.RoleAssignments.Add(pbRoleAssigment);
                    }
                }

                #endregion
            }

            #endregion
        }

        /// <summary>
        /// Follows the same steps as the list version, for a single list item with unique
        /// permissions. Members and definitions are matched against the web entry in the same way.
        /// </summary>
        private static void AddRoleAssignmentsToListItem(LivePBListItem livePBListItem, SPListItem spListItem, LivePBWeb livePBWeb)
        {
            #region Role Assignments

            if (livePBListItem.HasUniqueRoleAssignments)
            {
                #region Assign RoleDefinitionBindings By Member

                foreach (SPRoleAssignment spRoleAssigment in spListItem.RoleAssignments)
                {
                    PBRoleAssignment pbRoleAssigment = null;

                    #region Member Eval

                    SPGroup spGroup = spRoleAssigment.Member as SPGroup;
                    if (spGroup != null)
                    {
                        var pbGroup = new LivePBGroup(
                                                spGroup.ID,
                                                spGroup.Name,
                                                spGroup.Description);

                        // As for lists, a member missing from the web entry is wrapped as a new
                        // object and is not added to the web.
                        if (livePBWeb.Groups.Contains(pbGroup))
                        {
                            pbRoleAssigment = new LivePBRoleAssignment(livePBWeb.Groups[pbGroup.Id]);
                        }
                        else
                        {
                            pbRoleAssigment = new LivePBRoleAssignment(pbGroup);
                        }
                    }

                    SPUser spUser = spRoleAssigment.Member as SPUser;
                    if (spUser != null)
                    {
                        var pbUser = new LivePBUser(
                                                spUser.ID,
                                                spUser.LoginName,
                                                spUser.Name,
                                                spUser.Sid,
                                                spUser.IsSiteAdmin,
                                                spUser.IsDomainGroup);

                        if (livePBWeb.Users.Contains(pbUser))
                        {
                            pbRoleAssigment = new LivePBRoleAssignment(livePBWeb.Users[pbUser.Id]);
                        }
                        else
                        {
                            pbRoleAssigment = new LivePBRoleAssignment(pbUser);
                        }
                    }

                    #endregion

                    if (pbRoleAssigment != null)
                    {
                        #region Assign RoleDefinitionBindings

                        foreach (SPRoleDefinition spRoleDefinition in spRoleAssigment.RoleDefinitionBindings)
                        {
                            var pbRoleDefinition = new LivePBRoleDefinition(
                                                                    spRoleDefinition.Id,
                                                                    (int)spRoleDefinition.BasePermissions,
                                                                    spRoleDefinition.Name,
                                                                    spRoleDefinition.Description,
                                                                    spRoleDefinition.Order,
                                                                    (PBRoleType)spRoleDefinition.Type);

                            if (livePBWeb.RoleDefinitions.Contains(pbRoleDefinition))
                            {
                                pbRoleAssigment.RoleDefinitionBindings.Add(livePBWeb.RoleDefinitions[pbRoleDefinition.Id]);
                            }
                            else
                            {
                                pbRoleAssigment.RoleDefinitionBindings.Add(pbRoleDefinition);
                            }
                        }

                        #endregion

                        // Assignments are added in the order SharePoint enumerates them.
                        livePBListItem.RoleAssignments.Add(pbRoleAssigment);
                    }
                }

                #endregion
            }

            #endregion
        }

        #endregion
    }
}
