/*
 * Implements a WCF service that lets clients of a backup product query and manage a SharePoint
 * farm and its SQL Server databases. It lists content databases, builds SQL and partial backup
 * sets, browses live farm objects, runs file-level partial restores, upgrades backup set folders
 * through an external utility, installs farm solutions, and reports database sizes. Most
 * operations delegate to static helpers or factories, log any exception through Shared.Logger and
 * rethrow it with `throw;` so the client still gets the fault. A few methods swallow errors and
 * return a fallback value instead: IsContentDatabase, IsBackupSetAvailable,
 * RetrieveFarmGeneralInfo and ValidateDomainUsers. The class declares no instance fields, so its
 * calls do not depend on one another's order.
 */
using Melretro.IO;
using Melretro.IO.Exceptions;
using Melretro.Dorvetro.Service.Backup.Partial.Restore;
using Melretro.Dorvetro.SharePoint.Installer;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.SPWrappers.Live;
using Melretro.Dorvetro.Shared.SQL;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.Text.RegularExpressions;

namespace Melretro.Dorvetro.Service.Backup.Partial.Service
{
	/// <summary>
	/// IncludeExceptionDetailInFaults sends server exception details to WCF clients inside faults,
	/// and MaxItemsInObjectGraph at int.MaxValue lifts the serializer's object-count limit so large
	/// replies, such as long backup set lists, are not rejected.
	/// </summary>
	[ServiceBehavior(IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = int.MaxValue)]
	internal sealed class ContentBackupService : ServiceBase, IContentBackupService
	{
	    /// <summary>
	    /// One shared instance, created by the static initializer when the type is first used.
	    /// </summary>
	    public static ContentBackupService Instance = new ContentBackupService();

        #region [ Methods ]

        /// <summary>
        /// Connects to the server with the given credentials and no database name, reads every
        /// database name from master.sys.databases, and skips the four system databases. It then
        /// probes each remaining name with IsContentDatabase. Example: master, Reports and
        /// WSS_Content give ["WSS_Content"] if only WSS_Content has an AllDocs table. The result is
        /// empty when nothing qualifies.
        /// </summary>
        public List<string> GetContentDatabases(string sqlServerName, string sqlUserName, string sqlUserPassword)
        {
            List<string> databases = new List<string>();
            using (var sqlConnection = Shared.Helpers.SharedHelper.BackupSQLConnection(sqlServerName, sqlUserName, sqlUserPassword, null))
            {
                // ORDER BY keeps the returned list sorted by name, because names are appended in
                // read order.
                SqlCommand command = new SqlCommand("SELECT [Name] FROM master.sys.databases ORDER BY [Name]", sqlConnection);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var dbName = reader["Name"].ToString();
                        // Lower-casing makes the system-database check ignore case, so "Master" or
                        // "MSDB" are skipped too.
                        var dbNameLower = dbName.ToLower();
                        if (!(dbNameLower == "model" || dbNameLower == "master" || dbNameLower == "tempdb" || dbNameLower == "msdb"))
                        {
                            // IsContentDatabase opens its own connection to dbName, so the probe
                            // does not run on sqlConnection while its reader is still open.
                            if (IsContentDatabase(dbName, sqlServerName, sqlUserName, sqlUserPassword))
                            {
                                databases.Add(dbName);
                            }
                        }
                    }
                }
            }

            return databases;
        }

        /// <summary>
        /// Treats a database as a content database when it holds a user table (type 'U') named
        /// AllDocs. Any failure is caught and yields false: a refused login, an offline database or
        /// an unparsable count. An unreachable database is then left out of GetContentDatabases
        /// instead of failing the whole listing.
        /// </summary>
        private static bool IsContentDatabase(string dbName, string sqlServerName, string sqlUserName, string sqlUserPassword)
        {
            try
            {
                using (var sqlConnection = Shared.Helpers.SharedHelper.BackupSQLConnection(sqlServerName, sqlUserName, sqlUserPassword, dbName))
                {
                    //Check that AllDocs table exists
                    using (SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM sys.all_objects WHERE name = 'AllDocs' AND type='U'", sqlConnection))
                    {
                        // COUNT(*) comes back as a scalar and is parsed through its string form.
                        // Any value above zero counts as found.
                        int res = int.Parse(command.ExecuteScalar().ToString());
                        if (res > 0)
                            return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

	    /// <summary>
	    /// This method and the next two pass straight through to SQLHelper without the
	    /// log-and-rethrow wrapper, so their exceptions reach the client unlogged by this class.
	    /// </summary>
	    public List<SQLBackupSet> GetSQLBackupSets(BackupSetFilter backupSetFilter, IDictionary<string, IList<string>> selectedSqlServers)
	    {
	        return SQLHelper.BuildBackupSetsFromSQLInstance(backupSetFilter, selectedSqlServers);
	    }

	    public List<SQLBackupSet> BuildBackupSetsFromSQLFiles(IList<string> bakFilesPath, string connectionString, SQLBackupPreferences backupsetPreferences, bool onlyCheckPassword)
	    {
	        return SQLHelper.BuildBackupSetsFromSQLFiles(bakFilesPath, connectionString, backupsetPreferences, onlyCheckPassword);
	    }

	    public SQLBackupSet RebuildSqlBackupSet(SQLBackupSet backupSet)
	    {
	        return SQLHelper.RebuildSqlBackupSet(backupSet);
	    }

	    /// <summary>
	    /// Either returns true or lets the exception from CreateSQLConnection propagate. The
	    /// connection it opens is disposed at once, because only a successful open is being tested.
	    /// </summary>
	    public bool TestContentDBSqlConnection(ISqlConnectionDataProvider sqlConnectionDataProvider)
	    {
	        var success = false;
	        using (Shared.Helpers.SharedHelper.CreateSQLConnection(sqlConnectionDataProvider.EncryptedSqlConnection))
	        {
	            success = true;
	        }
	        return success;
	    }

	    public Version GetFarmBuildVersion()
	    {
	        return SPObjectHelper.GetFarmBuildVersion();
	    }

	    public bool IsLocalFarmMoss()
        {
            return SPObjectHelper.IsMoss();
        }
	    
	    #region [ Live objects explorer ]

        /// <summary>
        /// Live-object methods below share one pattern: delegate to the factory or helper, log any
        /// exception, then `throw;` so the original stack trace reaches the WCF fault.
        /// </summary>
        public PBSerializedObjectList<LivePBServer> GetLiveServers()
        {
            try
            {
                return LivePBObjectFactory.GetLiveServers();
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        public IList<SQLServer> GetSQLServers()
        {
            try
            {
                return SPObjectHelper.GetSQLServers();
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        public string GetServerNetBiosName(string serverName)
        {
            try
            {
                return LivePBObjectFactory.GetServerNetBiosName(serverName);
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        public SQLServerInformation GetSQLServerInformation(ISqlConnectionDataProvider sqlCredentials)
        {
            try
            {
                return SQLHelper.GetSqlServerInformation(sqlCredentials);
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// The URL argument is not consulted; every call yields AllowSameName.
        /// </summary>
        public HostNamedSSLCapabilities GetHNSCRestoreRestricctions(string hostNamedUrl)
        {
            try
            {
                return HostNamedSSLCapabilities.AllowSameName;
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        public IDictionary<string, string> GetDBServersNetBiosNames(IEnumerable<string> servers)
        {
            try
            {
                return LivePBObjectFactory.GetDBServersNetBiosNames(servers);
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        public PBSerializedObjectList<LivePBServer> GetAllLiveServers()
        {
            try
            {
                return LivePBObjectFactory.GetAllLiveServers();
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        public PBSerializedObjectList<LivePBWebApplication> GetLiveWebApplications(string username)
        {
            try
            {
                return LivePBObjectFactory.GetLiveWebApplications(username);
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        public LivePBWebApplication GetLiveWebApplication(Guid webServiceId, Guid webApplicationId, string username)
        {
            try
            {
                return LivePBObjectFactory.GetLiveWebApplication(webServiceId, webApplicationId, username);
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Every call throws NotSupportedException; no live web object is built.
        /// </summary>
        public LivePBWeb GetLiveWeb(Guid siteId, Guid webId, string username)
        {
			throw new NotSupportedException("Removed because we do not support displaying live objects down to the list item level currently");
        }

        public PBSerializedObjectList<LivePBList> GetLiveDocumentLibraries(Guid siteId, Guid webId, string username)
        {
            try
            {
                return LivePBObjectFactory.GetLiveDocumentLibraries(siteId, webId, username);
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

		public bool IsUserSPFarmAdmin(string username)
		{
			try
			{
				return SPSecurityHelper.IsUserSPFarmAdmin(username);
			}
			catch (Exception e)
			{
				Shared.Logger.Instance.Error(e);
				throw;
			}
		}

		public bool IsUserFullControlByPolicy(Guid webAppId, string webAppName, string username)
		{
			try
			{
				return SPSecurityHelper.IsUserFullControlByPolicy(webAppId, webAppName, username);
			}
			catch (Exception e)
			{
				Shared.Logger.Instance.Error(e);
				throw;
			}
		}

	    #endregion

        #region Backup management

	    /// <summary>
	    /// Runs a partial restore synchronously and returns the restored file's bytes. It accepts
	    /// only List and ListItem restore types. The type check and the license check of the
	    /// heartbeat sender for the management service run outside the try, so those exceptions are
	    /// thrown without being logged here. The out parameters are assigned only on the success
	    /// path; on failure the exception is rethrown.
	    /// </summary>
	    public OperationStatusCode GetFileData(PartialRestoreOperationConfig restoreConfig, out string output, out byte[] fileBytes)
	    {
	        if (!(restoreConfig.RestoreType == PartialRestoreType.List || restoreConfig.RestoreType == PartialRestoreType.ListItem))
	        {
	            throw new NotSupportedException();
	        }

	        // The license is checked before any restore work starts, so an unlicensed service
	        // never builds or executes an operation.
	        var sender = HeartbeatManager.Instance.GetSender(restoreConfig.ManagementServiceName);
	        if (!sender.IsLicensed)
	        {
				throw new LicensingException(Melretro.Dorvetro.Service.Backup.LocalizedStrings.Exception_BackupServiceNotLicensed);
            }

            try
            {
                // The wrapper config is kept in a local because the operation fills its FileBytes
                // during Execute and they are read back afterwards.
                var config = new InternalPartialRestoreOperationConfig(restoreConfig);
                var partialRestoreOperation = new PartialRestoreOperation(config);
                partialRestoreOperation.Execute();
                output = partialRestoreOperation.Output;
                // Joins messages after the operation's output. Example: Output "Done" with
                // messages "A" and "B" becomes "Done" + NewLine + NewLine + "A" + NewLine + "B",
                // leaving a blank line before the messages. Output is also written back onto the
                // operation object.
                if (partialRestoreOperation.OperationMessages.Count > 0)
                {
                    partialRestoreOperation.Output += Environment.NewLine;
                    foreach (var operationMessage in partialRestoreOperation.OperationMessages)
                    {
                        partialRestoreOperation.Output = partialRestoreOperation.Output + Environment.NewLine + operationMessage.MessageText;
                    }
                    output = partialRestoreOperation.Output;
                }

                // Must follow Execute, since that is when the restore puts the file content into
                // the config.
                fileBytes = config.FileBytes;

                return partialRestoreOperation.StatusCode;
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
	    }

        public PartialBackupSetList GetPartialBackupSets(List<PartialBackupSetRequest> partialBackupSetRequests)
        {
            try
            {
                return PartialBackupSetHelper.GetPartialBackupSets(partialBackupSetRequests);
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        public PBCompressedObject GetPartialBackupSetCompressedObject(PartialBackupSetRequest backupSetRequest, Guid objectGuid, string objectFileName)
        {
            try
            {
                return PartialBackupSetHelper.GetPartialBackupSetCompressedObject(backupSetRequest, objectGuid, objectFileName);
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        public List<Shared.Service.Backup.Partial.PartialBackupSetObjectInfo> GetPartialBackupSetCompressedObjectGuids(PartialBackupSetRequest backupSetRequest)
	    {
            try
            {
                return PartialBackupSetHelper.GetPartialBackupSetCompressedObjectGuids(backupSetRequest);
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// isGromingProcess is passed to the helper unchanged.
        /// </summary>
        public DeleteBackupSetMessage DeletePartialBackupSet(PartialBackupSetRequest partialBackupSetRequest, bool isGromingProcess)
        {
            try
            {
                return PartialBackupSetHelper.DeletePartialBackupSet(partialBackupSetRequest, isGromingProcess);
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Hands the whole request list to the shared DeleteOperationManager. Only exceptions
        /// raised by Run itself are logged and rethrown here.
        /// </summary>
        public void DeletePartialBackupSetsBackground(List<BackupSetRequest> partialBackupSetsRequest)
        {
            try
            {
                DeleteOperationManager.Instance.Run(partialBackupSetsRequest);
            }
            catch (Exception ex)
            {
                Shared.Logger.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// The storage session is disposed by the using block even when opening the directory
        /// throws.
        /// </summary>
        public void OpenBackupSetDirectory(StorageOptions storageOptions, string backupSetDirectory)
        {
            try
            {
                using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
                {
                    Shared.Helpers.SharedHelper.OpenBackupSetDirectory(storageSession, backupSetDirectory);
                }
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Performs the same steps as OpenBackupSetDirectory but reports failure as a return value:
        /// null means the directory opened, and otherwise the caught exception, already logged, is
        /// returned instead of thrown.
        /// </summary>
        public Exception IsBackupSetAvailable(StorageOptions storageOptions, string backupSetDirectory)
        {
            Exception ex = null;
            try
            {
                using (var storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
                {
                    Shared.Helpers.SharedHelper.OpenBackupSetDirectory(storageSession, backupSetDirectory);
                }
            }
            catch (Exception e)
            {
                ex = e;
                Shared.Logger.Instance.Error(e);
            }
            return ex;
        }

        /// <summary>
        /// Runs UpgradeBackupSets.exe from an UpgradeBackupSets folder beside the entry assembly
        /// against one backup set, waits for it, and turns a nonzero exit code into a PBException
        /// that carries the utility's standard-error text.
        /// </summary>
        public void UpgradeBackupSetDirectory(string backupSetRoot, Guid backupSetGuid)
        {
            try
            {
                //Build command
                var assemblyDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                // The utility's folder also becomes its working directory, so it resolves its own
                // relative files there.
                var upgradeUtilityDirectory = Path.Combine(assemblyDirectory, "UpgradeBackupSets");
				var upgradeUtilityFileName = Path.Combine(upgradeUtilityDirectory, "UpgradeBackupSets.exe");
                if (!File.Exists(upgradeUtilityFileName))
                {
					// The host name goes into the message so it shows which machine lacks the
					// utility.
					throw new PBException(string.Format(Melretro.Dorvetro.Service.Backup.LocalizedStrings.Exception_UpgradeBackupSetUtilityNotInstalled, Dns.GetHostName()));
                }

                // The root path is quoted because it may contain spaces. The Guid's default format
                // has only hex digits and hyphens, so it needs no quoting. Example: root C:\Sets\A
                // 1 gives -backupsetroot "C:\Sets\A 1" -backupsetguid followed by the Guid.
                var arguments = string.Format("-backupsetroot {0} -backupsetguid {1}", QuoteArgument(backupSetRoot), backupSetGuid);
                // Adds the debug switch to the utility's arguments when the service itself runs
                // with Debug on in its config.
                if (BackupServer.Instance.ServiceConfig.Debug)
                {
                    arguments += " -debug";
                }

                //Start process
                var startInfo = new ProcessStartInfo(upgradeUtilityFileName)
                {
                    Arguments = arguments,
                    ErrorDialog = false,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    WorkingDirectory = upgradeUtilityDirectory
                };                
                // Redirecting standard error requires UseShellExecute to be false, which is set in
                // startInfo above.
                var process = Process.Start(startInfo);

                //Wait for it to finish
                var error = process.StandardError.ReadToEnd();
                // Standard error is read to the end before waiting. Waiting first could block both
                // processes if the child filled the pipe buffer and stalled writing to it.
                process.WaitForExit();

                //Check exit code
                if (process.ExitCode != 0)
                {
					// Exit code 0 is taken as success; any other value fails with the captured
					// error text.
					throw new PBException(string.Format(Melretro.Dorvetro.Service.Backup.LocalizedStrings.Exception_UpgradeBackupSetFailed, backupSetGuid, error));
                }
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Quotes one argument so the usual Windows command-line parsing gives it back unchanged.
        /// Null or empty becomes "", which still fills the argument's slot.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }

            // Doubles the backslashes that precede a quote and escapes the quote itself. Example:
            // a\"b becomes a\\\"b, which parses back to a\"b.
            var escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
            // Doubles trailing backslashes so they do not escape the closing quote. Example:
            // C:\Data\ becomes "C:\Data\\", which parses back to C:\Data\.
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        #endregion

        #region [ Deployment Helper ]

        /// <summary>
        /// Gathers two values, each guarded separately, so one failing leaves only that value
        /// empty: the URL of the first site collection of Central Administration and the current
        /// Windows identity's account name. Failures are logged at verbose level with the stack
        /// trace only.
        /// </summary>
        public FarmGeneralInfo RetrieveFarmGeneralInfo()
        {
            var adminUrl = "";
            var farmAdmin = "";

            try
            {
                var caWebApp = SPAdministrationWebApplication.Local;
                if (caWebApp != null)
                {
                    // Sites[0] throws when Central Administration has no site collections; the
                    // catch below then keeps adminUrl as "".
                    adminUrl = caWebApp.Sites[0].Url;
                }
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Verbose(string.Format("Error while retrieving Central Administration Url: {0}", e.StackTrace));
            }

            try
            {
                // This is the account the calling thread runs as, which is reported as the farm
                // administrator.
                var id = WindowsIdentity.GetCurrent();
                if (id != null)
                {
                    farmAdmin = id.Name;
                }
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Verbose(string.Format("Error while retrieving farm administrator User Name: {0}", e.StackTrace));
            }
            return new FarmGeneralInfo(adminUrl, farmAdmin, "");
        }

        /// <summary>
        /// Returns sizes in bytes for the selected databases that exist as content databases in the
        /// local farm. Each key uses the caller's spelling, and matching ignores case. Example:
        /// selecting "wss_content" when the farm has WSS_Content at 1048576 bytes gives
        /// {"wss_content": 1048576}. Names not found in the farm are simply absent.
        /// </summary>
        public IDictionary<string, long> RetrieveDatabasesSize(List<string> selectedDatabases)
        {
            {
                IDictionary<string, long> resultDictionary = new Dictionary<string, long>();
                // Flattens every instance of every database service in the local farm into one
                // sequence of databases, keeping those whose TypeName is "Content Database".
                foreach (var database in from databaseService in new SPDatabaseServiceCollection(SPFarm.Local)
                                         from databaseServiceInstance in databaseService.Instances.Cast<SPDatabaseServiceInstance>()
                                         from database in databaseServiceInstance.Databases
                                         where database.TypeName.Equals("Content Database")
                                         select database)
                {
                    // FirstOrDefault yields null when no selected name matches this farm database;
                    // the check below then skips it.
                    var selectedDBName = selectedDatabases.FirstOrDefault(delegate(string selectedDb)
                    {
                        return string.Compare(selectedDb, database.Name, true) == 0;
                    });

                    // ContainsKey keeps the first size when two farm databases match the same
                    // selected name, so Add cannot throw on a duplicate key.
                    if (!(String.IsNullOrEmpty(selectedDBName)) && !resultDictionary.ContainsKey(selectedDBName))
                    {
                        resultDictionary.Add(selectedDBName, (long)database.DiskSizeRequired);
                    }
                }

                return resultDictionary;
            }
        }

        /// <summary>
        /// Only the two known solutions are probed; any other enum value returns false without
        /// touching the farm.
        /// </summary>
        public bool DetectSharePointSolution(SharePointSolution solution)
        {
            try
            {
                switch (solution)
                {
                    case SharePointSolution.SelfServiceRecovery:
                        return InstallActions.DetectSelfServiceRecovery();
                    case SharePointSolution.PowerShellExtensions:
                        return InstallActions.DetectPowerShellExtensions();
                }

                return false;
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Setup files are located beside this service's own assembly. The site collection URLs are
        /// used only for SelfServiceRecovery. An unknown solution value does nothing and raises no
        /// error.
        /// </summary>
        public void DeploySharePointSolution(SharePointSolution solution, IList<string> siteCollectionUrls)
        {
            try
            {
                var setupAssemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                switch (solution)
                {
                    case SharePointSolution.SelfServiceRecovery:
                        InstallActions.InstallSelfServiceRecovery(setupAssemblyDirectory, siteCollectionUrls);
                        break;
                    case SharePointSolution.PowerShellExtensions:
                        InstallActions.InstallPowerShellExtensions(setupAssemblyDirectory);
                        break;
                }
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Repairs from the same assembly folder used by DeploySharePointSolution; an unknown
        /// solution value does nothing.
        /// </summary>
        public void RepairSharePointSolution(SharePointSolution solution)
        {
            try
            {
                var setupAssemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                switch (solution)
                {
                    case SharePointSolution.SelfServiceRecovery:
                        InstallActions.RepairSelfServiceRecovery(setupAssemblyDirectory);
                        break;
                    case SharePointSolution.PowerShellExtensions:
                        InstallActions.RepairPowerShellExtensions(setupAssemblyDirectory);
                        break;
                }
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

	    /// <summary>
	    /// Needs no setup folder, unlike deploy and repair; an unknown solution value does nothing.
	    /// </summary>
	    public void RemoveSharePointSolution(SharePointSolution solution)
        {
            try
            {
                switch (solution)
                {
                    case SharePointSolution.SelfServiceRecovery:
                        InstallActions.UninstallSelfServiceRecovery();
                        break;
                    case SharePointSolution.PowerShellExtensions:
                        InstallActions.UninstallPowerShellExtensions();
                        break;
                }
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        public Dictionary<string, object> GetFarmProperties(IList<string> farmPropertyKeys)
        {
            try
            {
                return InstallActions.GetFarmProperties(farmPropertyKeys);
            }catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        public Guid GetFarmId()
        {
            try
            {
                return SPObjectHelper.GetFarmId();
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

	    public void SaveFarmProperties(IDictionary<string, object> farmProperties)
	    {
            try
            {
                InstallActions.SaveFarmProperties(farmProperties);
            }catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
	    }

        public void RemoveFarmProperties(IList<string> farmPropertyKeys)
        {
            try
            {
                InstallActions.RemoveFarmProperties(farmPropertyKeys);
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Has no side effects; a client that gets true knows the service endpoint is answering.
        /// </summary>
        public bool Ping()
        {
            return true;
        }

        /// <summary>
        /// Compares machineName as a whole string, ignoring case, with each farm server's Name and
        /// Address. Any match means the machine belongs to this farm.
        /// </summary>
        public Guid DiscoverFarmId(string machineName)
        {
            // Machine name format examples:
            // 1. machine.domain.com:80     - used for not HNSC web applications
            // 2. http://machine.domain.com - used for HNSC web applications with SSL for the url
            // 3. machine                   - used for shdw and backup restore
            if (SPFarm.Local.Servers.FirstOrDefault(s => s.Name.Equals(machineName, StringComparison.CurrentCultureIgnoreCase) || s.Address.Equals(machineName, StringComparison.CurrentCultureIgnoreCase)) != null)
            {
                // The farm id is taken from the running BackupServer instead of being looked up
                // again in SharePoint.
                return BackupServer.Instance.FarmId;
            }

            // empty value is used to rewrite the original backup set guid from the machine in the farm
            return Guid.Empty;
        }

        #endregion

        /// <summary>
        /// Unlike most methods here, a failure is logged with the full exception text and not
        /// rethrown, and an empty dictionary is returned.
        /// </summary>
        public IDictionary<string, bool> ValidateDomainUsers(IList<string> usersList)
        {
            try
            {
                return Shared.Helpers.AccountsHelper.ValidateDomainUsers(usersList);
            }
            catch (Exception e)
            {
                Shared.Logger.Instance.Error(string.Format("Error problems by validating users: {0}", e));
            }

            return new Dictionary<string, bool>();
        }
        #endregion [ Methods ]

		#region [DBs size helper]
	    /// <summary>
	    /// Walks every database of every database service instance in the local farm. It adds each
	    /// one's DiskSizeRequired to a farm-wide total, and content databases to a second total as
	    /// well. Example: a 100 MB configuration database and a 400 MB content database give totals
	    /// of 500 MB and 400 MB. Both totals are formatted by FormatBytes and returned as strings
	    /// under fixed keys.
	    /// </summary>
	    public Dictionary<string, string> GetFarmSizeDetailsBck()
		{
			ulong allDataBasesize = 0;
			ulong allContentDbSize = 0;

			Dictionary<string, string> sizeDetails = new Dictionary<string, string>();
			SPServerCollection servers = new SPServerCollection(SPFarm.Local);

			foreach (SPDatabase database in
			from databaseService
			in new SPDatabaseServiceCollection(SPFarm.Local)
			from databaseServiceInstance in databaseService.Instances.Cast<SPDatabaseServiceInstance>()
			from database in databaseServiceInstance.Databases
			select database)
			{
				// Content databases are recognized here by their SPContentDatabase type, while the
				// other methods compare TypeName text.
				if (database as SPContentDatabase != null)
				{
					allContentDbSize += database.DiskSizeRequired;
				}

				allDataBasesize += database.DiskSizeRequired;
			}

			// The ulong totals are converted to double only for FormatBytes, which yields display
			// strings instead of numbers.
			sizeDetails.Add(("AllDataBaseSize"), Convert.ToString(Shared.Helpers.SharedHelper.FormatBytes((double)allDataBasesize)));
			sizeDetails.Add(("AllContentDbSize"), Convert.ToString(Shared.Helpers.SharedHelper.FormatBytes((double)allContentDbSize)));

			return sizeDetails;
		}

	    /// <summary>
	    /// Scans the farm's non-content databases and returns the name of the first whose TypeName
	    /// is "Configuration Database", or an empty string when none is found.
	    /// </summary>
	    public string RetrieveConfigurationDatabase()
	    {
	        List<ApplicationDatabase> applicationDatabaseList = new List<ApplicationDatabase>();
	        foreach (var database in from databaseService
	            in new SPDatabaseServiceCollection(SPFarm.Local)
	            from databaseServiceInstance in databaseService.Instances.Cast<SPDatabaseServiceInstance>()
	            from database in databaseServiceInstance.Databases
	            where database.TypeName.Equals("Content Database") == false
	            select database)
	        {
	            applicationDatabaseList.Add(new ApplicationDatabase(database.Id, database.Name, database.TypeName));
	            if (database.TypeName.Equals("Configuration Database"))
	            {
	                return database.Name;
	            }
	        }

	        return string.Empty;
	    }

		/// <summary>
		/// Collects the farm's build version, id and configuration database name, then hands them
		/// with serverName to the shared helper. If no configuration database is found, an empty
		/// name is passed on.
		/// </summary>
		public List<ApplicationServiceComponent> GetApplicationServiceComponents(string serverName)
		{
			SPFarm farm = SPFarm.Local;
			string configDB;
			string farmBuildVersion = farm.BuildVersion.ToString();
			Guid farmId = farm.Id;

			//Obtain config database
			configDB = RetrieveConfigurationDatabase();
			
			return Shared.Helpers.SharedHelper.GetAppServicesBaseClassId(serverName, configDB, farmId, farmBuildVersion);
		}
	    #endregion [DBs size helper]
	}
}
