/*
 * Exposes VSS backup operations as a WCF service and decides whether differential backups of
 * SharePoint content databases must escalate to full backups. The simple service methods pass
 * calls to the VSS cache, the backup-set helper or the SharePoint protection provider, logging any
 * exception before rethrowing it. IsDiffEscalationRequired reads the metadata file of the last
 * backup set and compares it with the selected components and with the differential base LSNs
 * reported by SQL Server. DefineEscalationStatus first calls RecoverLSN, which opens one storage
 * session per backup operation and sets each mapped FullBackupSet to Full, Differential or
 * NotNeeded. It then attaches those sets to the components and upgrades every selected component
 * to Full when all selected content databases and services already need one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using Melretro.IO;
using Melretro.Dorvetro.Service.Backup.VSS.Backup;
using Melretro.Dorvetro.Service.Backup.VSS.Cache;
using Melretro.Dorvetro.Service.Backup.VSS.Helpers;
using Melretro.Dorvetro.Service.Backup.VSS.ProtectionProviders;
using Melretro.Dorvetro.Service.Configuration.Settings;
using Melretro.Dorvetro.Service.VSS;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Extensions;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.SQL;
using Melretro.Dorvetro.Shared.VSS;
using Melretro.Dorvetro.Shared.VSS.ApplicationService;
using Melretro.Dorvetro.Shared.VSS.Exceptions;

namespace Melretro.Dorvetro.Service.Backup.VSS.Service
{
    /// <summary>
    /// Class to implement the service methods to access VSS data
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = Int32.MaxValue)]
    internal sealed class VssBackupService : ServiceBase, IVssBackupService
    {
        #region IVssBackupService methods

        /// <summary>
        /// Gets list of VSS Writer components on the managed server
        /// </summary>
        /// <returns>List of components</returns>
        public IList<VssComponent> GetVssComponents()
        {
            try
            {
                // The component list comes from the process-wide VssCacheManager singleton, so
                // this call does not enumerate writers itself.
                return VssCacheManager.Instance.GetVssComponents();
            }
            catch (Exception ex)
            {
                // Each public method logs and rethrows with a bare throw, which keeps the original
                // stack trace. Because the service behavior includes exception details in faults,
                // the client receives the details while the server log keeps its own record.
                Logger.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Gets the list of available vss backup sets (on the same machine it's run on) for given backup set request
        /// </summary>
        /// <param name="backupSetRequests">List of backup set requests: either we need all sets or they should match certain storage options and has a defined backuptype and purposetype</param>
        /// <returns>VssBackupSetList with the available backup sets</returns>
        public VssBackupSetList GetVssBackupSets(IList<VssBackupSetRequest> backupSetRequests)
        {
            try
            {
                // Matching of requests against storage options, backup type and purpose type is
                // done by VssBackupSetHelper, not here.
                return VssBackupSetHelper.GetVssBackupSets(backupSetRequests);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Registers Sharepoint VSS Writer at Sharepoint Server
        /// </summary>
        public void RegisterSharepointVssWriter(string managementServiceName)
        {
            try
            {
                // The management service name is passed unchanged to the SharePoint protection
                // provider singleton.
                VssSPProtectionProvider.Instance.RegisterSharepointVssWriter(managementServiceName);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Get the list of available farm config files on the same machine it's run
        /// </summary>
        /// <param name="storageOptions">The backup set storage options queries</param>
        /// <param name="backupSetPath">backup set path</param>
        /// <returns>The config file list available</returns>
        public List<string> GetFarmConfigFileList(StorageOptions storageOptions, string backupSetPath)
        {
            try
            {
                // Only lists the farm configuration file names found under the backup set path;
                // GetFarmConfigFile reads the content of one of them.
                return VssBackupSetHelper.GetFarmConfigFileList(storageOptions, backupSetPath);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Retrieve farm config content file of a backup set
        /// </summary>
        /// <param name="storageOptions">The backup set storage options queries</param>
        /// <param name="backupSetPath">The backup set path</param>
        /// <param name="configFilename">The farm config file</param>
        /// <returns>The content in Byte[]</returns>
        public byte[] GetFarmConfigFile(StorageOptions storageOptions, string backupSetPath, string configFilename)
        {
            try
            {
                // The configuration file is returned as raw bytes, so decoding it is left to the
                // caller.
                return VssBackupSetHelper.GetFarmConfigFile(storageOptions, backupSetPath, configFilename);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Method to check if data changed in escalated components
        /// </summary>
        /// <param name="backupSetRequest">VssBackupSetRequest with destination storage options</param>
        /// <param name="vssComponents">The list of components selected</param>
        /// <returns>true if there is data changed in escalated componentes</returns>
        public BackupEscalationInfo IsDiffEscalationRequired(VssBackupSetRequest backupSetRequest, IList<VssComponent> vssComponents)
        {
            // Stays empty unless a message is built below; when no mismatch is found it is still
            // empty at the final return.
            string result = string.Empty;

            StringBuilder componentsRemovedBuilder = new StringBuilder();

            try
            {
                // The session is opened from the request's storage options and disposed when this
                // block exits, including on the early returns.
                using (StorageSession storageSession = StorageSessionFactory.InitializeStorageSession(backupSetRequest.StorageOptions, false))
                {
                    // Check LSN from all databases
                    List<string> files = Melretro.IO.Helpers.GetFilesInDirectory(storageSession, backupSetRequest.BackupSetDirectory);
                    // Resolves which metadata file name is present in the backup set, preferring
                    // the plain name over the "_Full" variant (see GetMetadataFileName).
                    string fileName = GetMetadataFileName(storageSession, backupSetRequest);
                    // Suffix match, so "X_VssBackupMetadata.pb" is collected together with
                    // "VssBackupMetadata.pb"; every file collected is scanned in the LSN check
                    // below.
                    IEnumerable<string> metadataFiles = files.Where(filename => filename.EndsWith(fileName, StringComparison.InvariantCultureIgnoreCase));
                    // Only an exact name match counts as the primary metadata file, whose
                    // component list is compared with the current selection.
                    string metadataFile = metadataFiles.FirstOrDefault(filename => filename.Equals(fileName, StringComparison.InvariantCultureIgnoreCase));
                    // Without a primary metadata file nothing can be compared, so the method
                    // reports no escalation and returns the warning text instead of throwing.
                    if (string.IsNullOrEmpty(metadataFile))
                    {
                        result = string.Format(LocalizedStrings.DifferentialEscalation_MetadataFileNotFound, fileName, backupSetRequest.BackupSetDirectory);
                        Logger.Instance.Warn(result);
                        return new BackupEscalationInfo(BackupEscalationReason.None, result);
                    }

                    VssBackupSetMetadata vssBackupSetMetadata = VssBackupSetHelper.GetVssBackupSetMetadata(backupSetRequest.StorageOptions, backupSetRequest, metadataFile);

                    // Writer and non-writer components recorded in the last backup set; each kind
                    // is matched on different keys below.
                    IList<VssWriterComponent> vssWriterComponents = vssBackupSetMetadata.GetVssWriterComponents();
                    IList<VssNonWriterComponent> vssNonWriterComponents = vssBackupSetMetadata.GetNonWriterVssComponents();

                    List<string> componentsAdded = new List<string>();
                    List<string> componentsRemoved = new List<string>();

                    foreach (VssComponent vssComponent in vssComponents)
                    {
                        // A component that is no longer selected but whose schedule status is
                        // Modified has been dropped since the last backup, which counts as a
                        // mismatch.
                        if (!vssComponent.Selected && vssComponent.ScheduleStatus == ScheduleComponentStatus.Modified)
                        {
                            componentsRemoved.Add(vssComponent.Name);
                            continue;
                        }

                        if (vssComponent.Selected)
                        {
                            VssWriterComponent vssWriterComponent = vssComponent as VssWriterComponent;
                            if (vssWriterComponent != null)
                            {
                                // A selected writer component counts as added when no recorded
                                // writer component has both the same writer id and the same name.
                                if (!vssWriterComponents.Any(component => component.WriterId.Equals(vssWriterComponent.WriterId) && component.Name.Equals(vssWriterComponent.Name)))
                                {
                                    componentsRemovedBuilder.Append(string.Format("{0}, ", vssWriterComponent.Name));
                                    componentsAdded.Add(vssComponent.Name);
                                }
                            }

                            VssNonWriterComponent vssNonWriterComponent = vssComponent as VssNonWriterComponent;
                            if (vssNonWriterComponent != null)
                            {
                                // Non-writer components are matched on server name plus name
                                // instead of writer id.
                                if (!vssNonWriterComponents.Any(component => component.ServerName.Equals(vssNonWriterComponent.ServerName) && component.Name.Equals(vssNonWriterComponent.Name)))
                                {
                                    componentsRemovedBuilder.Append(string.Format("{0}, ", vssNonWriterComponent.Name));
                                    componentsAdded.Add(vssComponent.Name);
                                }
                            }
                        }
                    }

                    // Any added or removed component ends the check here with ComponentMismatch,
                    // so LSNs are only compared when the component set is unchanged.
                    if (componentsAdded.Count > 0 || componentsRemoved.Count > 0)
                    {
                        BackupEscalationInfo escalationInfo = new BackupEscalationInfo(BackupEscalationReason.ComponentMismatch, null);

                        if (componentsAdded.Count > 0)
                        {
                            // Example: with DB1 and DB2 added and DB3 removed, the message reads
                            // "Added content database: DB1,DB2Removed content database:DB3".
                            result = "Added content database: ";
                            result += string.Join(",", componentsAdded.ToArray());
                        }
                        if (componentsRemoved.Count > 0)
                        {
                            result += "Removed content database:";
                            result += string.Join(",", componentsRemoved.ToArray());
                        }

                        Logger.Instance.Debug(result);
                        escalationInfo.EscalationReasonMessage = result;
                        return escalationInfo;
                    }

                    // Counts the databases whose current LSN differs from the stored one; any
                    // count above zero selects the LsnValuesChanged result.
                    int searchLSNChanged = 0;
                    StringBuilder lsnChanged = new StringBuilder();
                    // Every suffix-matched metadata file is checked, not only the primary one, and
                    // each is reloaded from storage here.
                    foreach (string file in metadataFiles)
                    {
                        try
                        {
                            VssBackupSetMetadata metadataFileContent = VssBackupSetHelper.GetVssBackupSetMetadata(backupSetRequest.StorageOptions, backupSetRequest, file);

                            // The SharePoint connection map is rebuilt for every metadata file, so
                            // farm changes between files are picked up.
                            Dictionary<string, string> sqlConnections = LoadSqlConnectionFromSp();
                            // Check all databases for their DifferentialBaseLsn
                            foreach (VssBackupSetMetadataDifferentialLsnInfo differentialLsnInfo in metadataFileContent.DifferentialBaseLsnInfos)
                            {
                                try
                                {
                                    // An empty connection string means the database is not known
                                    // to the farm, and its LSN query is skipped.
                                    string conn = GetSqlConnectionForCdb(differentialLsnInfo.DatabaseName, sqlConnections);

                                    decimal? currentDifferentialBaseLsn = null;
                                    if (!string.IsNullOrEmpty(conn))
                                    {
                                        currentDifferentialBaseLsn = SharedHelper.GetDatabaseDifferentialBaseLsnFromSqlConnection(conn, differentialLsnInfo.DatabaseName);
                                    }
                                    
                                    // A null LSN, meaning no connection was found, is treated like
                                    // a matching LSN and only produces the "Skipping element"
                                    // warning.
                                    if(currentDifferentialBaseLsn != null)
                                    {
                                        if (!currentDifferentialBaseLsn.Value.Equals(differentialLsnInfo.DifferentialBaseLsn))
                                        {
                                            // DifferentialBaseLsn for the database didn't match and deliver the difference to CBB 
                                            result = string.Format("{0}\\{1}, ", differentialLsnInfo.SqlServerInstance, differentialLsnInfo.DatabaseName);
                                            // Example entry: "SQL1\DB1, "; the trailing separator
                                            // is trimmed when the final message is built.
                                            lsnChanged.Append(result);
                                            searchLSNChanged++;
                                            continue;
                                        }
                                    }
                                    // Reached when the LSN matched or could not be read;
                                    // mismatches skip this line through the continue above.
                                    Logger.Instance.Warn("Skipping element: " + differentialLsnInfo.DatabaseName);
                                }
                                catch (Exception ex)
                                {
                                    // A failing database is logged and skipped, so one unreachable
                                    // database does not stop the checks on the others.
                                    Logger.Instance.Error("Error: " + ex.Message, ex);
                                }
                            }
                        }
                        catch (Exception exceptionOpenning)
                        {
                            // A metadata file that cannot be read is logged at debug level and
                            // skipped; the remaining files are still checked.
                            Logger.Instance.Debug(string.Format(LocalizedStrings.DifferentialEscalation_MetadataFileCanNotBeOpenned, file, exceptionOpenning.Message), exceptionOpenning);
                        }
                    }

                    if (searchLSNChanged > 0)
                    {
                        // TrimEnd removes trailing commas and spaces, turning "SQL1\DB1, SQL1\DB2,
                        // " into "SQL1\DB1, SQL1\DB2".
                        result = string.Format(LocalizedStrings.DifferentialEscalation_LsnValuesChanged, lsnChanged.ToString().TrimEnd(", ".ToCharArray()));
                        Logger.Instance.Info(result);
                        return new BackupEscalationInfo(BackupEscalationReason.LsnValuesChanged, result);
                    }
                }

                return new BackupEscalationInfo(BackupEscalationReason.None, result);
            }
            catch (Exception ex)
            {
                // Unlike the other public methods, failures here are not rethrown; they become a
                // None result whose message explains that the check could not be performed.
                result = string.Format(LocalizedStrings.DifferentialEscalation_NotAbleToCheckEscalation, ex.Message);
                Logger.Instance.Debug(result, ex);
                return new BackupEscalationInfo(BackupEscalationReason.None, result);
            }
        }

        /// <summary>
        /// Method to define and change the Escalation status for the components
        /// </summary>
        /// <param name="farmId">The farm Id operation</param>
        /// <param name="escalationMapping">The mapping for escalation data source</param>
        /// <param name="components">The components list</param>
        /// <param name="storageOptions">The storage options to connect</param>
        /// <returns>True if all components are escalated, otherwise false</returns>
        public bool DefineEscalationStatus(Guid farmId, Dictionary<string, FullBackupSet> escalationMapping, ref IList<VssComponent> components, Dictionary<Guid, StorageOptions> storageOptions)
        {
            // Must run before the final check below, because it sets VssBackupTypeToDo on the
            // FullBackupSet objects in escalationMapping that are then attached to components by
            // reference.
            RecoverLSN(escalationMapping, storageOptions);

            // Fix dependencies
            foreach (VssComponent vssComponent in components)
            {
                // Unselected components get a placeholder set with an empty operation GUID marked
                // NotNeeded.
                if (!vssComponent.Selected)
                {
                    FullBackupSet fullBackupSetNoNeeded = new FullBackupSet(Guid.Empty, farmId);
                    fullBackupSetNoNeeded.VssBackupTypeToDo = VssBackupType.NotNeeded;
                    vssComponent.LastFullBackupConfig = fullBackupSetNoNeeded;
                }
                else if (vssComponent is VssNonWriterComponent)
                {
                    // Selected non-writer components are also NotNeeded; one instance is shared
                    // with their database and child components below.
                    FullBackupSet fullBackupSetNoNeeded = new FullBackupSet(Guid.Empty, farmId);
                    fullBackupSetNoNeeded.VssBackupTypeToDo = VssBackupType.NotNeeded;
                    vssComponent.LastFullBackupConfig = fullBackupSetNoNeeded;

                    VssAppServiceNonWriterComponent vssAppServiceNonWriterComponent = vssComponent as VssAppServiceNonWriterComponent;

                    if (vssAppServiceNonWriterComponent != null)
                    {
                        // Database and child components point to the same FullBackupSet object as
                        // their parent, so a later change to the parent's backup type also reaches
                        // them.
                        foreach (VssWriterComponent databaseComponent in vssAppServiceNonWriterComponent.DatabaseComponent)
                        {
                            databaseComponent.LastFullBackupConfig = fullBackupSetNoNeeded;
                        }

                        foreach (VssWriterComponent childComponent in vssAppServiceNonWriterComponent.ChildComponents)
                        {
                            childComponent.LastFullBackupConfig = fullBackupSetNoNeeded;
                        }
                    }
                }
                else
                {
                    VssWriterComponent vssWriterComponent = vssComponent as VssWriterComponent;

                    if (vssWriterComponent != null)
                    {
                        // Writer components with no previous full backup set in the mapping are
                        // treated as new.
                        if (!escalationMapping.ContainsKey(vssComponent.Name))
                        {
                            // Default behavior: Full backup set
                            FullBackupSet fullBackupSetBackup = new FullBackupSet(Guid.Empty, farmId);

                            // Only a new content database forces a Full backup, recorded with the
                            // ComponentAdded reason; other new writer components are marked
                            // NotNeeded.
                            if (vssWriterComponent.ComponentType == VssComponentType.ContentDB)
                            {
                                fullBackupSetBackup.VssBackupTypeToDo = VssBackupType.Full;
                                fullBackupSetBackup.BackupEscalationData = new BackupEscalationInfo(BackupEscalationReason.ComponentAdded, 
                                                                                                    string.Format("Content database {0} added, getting full backup of it.", vssComponent.Name));
                            } 
                            else
                            {
                                fullBackupSetBackup.VssBackupTypeToDo = VssBackupType.NotNeeded;
                            }

                            // The new set carries an empty operation GUID because there is no
                            // earlier full backup operation to refer to.
                            vssComponent.LastFullBackupConfig = fullBackupSetBackup;
                        }
                        else
                        {
                            // Define Backup set configuration
                            FullBackupSet fullBackupSetEM = escalationMapping[vssComponent.Name];

                            // Fill escalation backup set
                            vssComponent.LastFullBackupConfig = fullBackupSetEM;
                        }
                    }
                }
            }

            // Get selected content database and service components
            if (components
                .Where(c => c.Selected 
                            && (c.Category == VssComponentCategory.FarmContentDatabases || c.Category == VssComponentCategory.Service))
                .Select(d => d.LastFullBackupConfig.VssBackupTypeToDo == VssBackupType.Full)
                .DefaultIfEmpty(false)
                .All(isFull => isFull))
            {
                // All of them need a full backup, change all selected components to Full.
                components.Where(c => c.Selected).ToList().ForEach(cc => cc.LastFullBackupConfig.VssBackupTypeToDo = VssBackupType.Full);
                // The sets are shared by reference, so this also changes the matching
                // escalationMapping entries and the children of non-writer components. Example:
                // two selected content DBs at Full and a selected service at NotNeeded make All
                // false, so nothing changes. If no content DB or service is selected,
                // DefaultIfEmpty(false) makes the result false.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adjusts each FullBackupSet in escalationMapping in place; its keys are component names
        /// and each value's FullOperationGuid selects the storage options to open.
        /// </summary>
        private void RecoverLSN(Dictionary<string, FullBackupSet> escalationMapping, Dictionary<Guid, StorageOptions> storageOptionsByOperation)
        {
            // One session per backup operation GUID, so components from the same full backup share
            // a single connection to storage.
            Dictionary<Guid, StorageSession> storageSessionsByOperation = new Dictionary<Guid, StorageSession>();
            // Keys combine the backup set directory and file name, ignoring case under the current
            // culture; the cache lives only for this call and is shared by GetMetadataFiles and
            // UpdateBackupSetConfOfComponent.
            Dictionary<string, VssBackupSetMetadata> backupSetMetadataCache = new Dictionary<string, VssBackupSetMetadata>(StringComparer.CurrentCultureIgnoreCase);

            // A session that fails to open is logged and left out, so mapping entries for that
            // operation are skipped by the TryGetValue below and keep their current settings.
            StorageSessionsProcessor(storageOptionsByOperation, storageSessionByOp =>
            {
                storageSessionsByOperation[storageSessionByOp.Key] = StorageSessionFactory.InitializeStorageSession(storageSessionByOp.Value, false);
            });

            try
            {
                foreach (KeyValuePair<string, FullBackupSet> escalation in escalationMapping)
                {
                    FullBackupSet backupSetEM = escalation.Value;
                    StorageSession storageSession;
                    if (storageSessionsByOperation.TryGetValue(backupSetEM.FullOperationGuid, out storageSession))
                    {
                        try
                        {
                            IEnumerable<string> metadataFiles;
                            // Loads the primary metadata of the operation's backup set and picks
                            // the writer component whose name equals the mapping key
                            // (case-sensitive).
                            VssWriterComponent vssWriterComponent = GetMetadataFiles(storageSession, backupSetEM, backupSetMetadataCache, out metadataFiles).GetVssWriterComponents().FirstOrDefault(c => c.Name.Equals(escalation.Key));

                            UpdateBackupSetConfOfComponent(storageSession, escalation.Key, backupSetEM, metadataFiles, vssWriterComponent, backupSetMetadataCache);
                        }
                        catch (Exception ex)
                        {
                            // Any failure for one component is logged as a warning and the loop
                            // moves on to the next mapping entry.
                            Logger.Instance.Warn(String.Format("The backup set for the component '{0}' could not be found, a full backup configuration will be taken by default.", escalation.Key), ex);
                        }
                    }
                }
            }
            finally
            {
                // Runs in finally so every opened session is disposed even if the loop throws;
                // each dispose is guarded, so one failure does not leave the other sessions open.
                StorageSessionsProcessor(storageSessionsByOperation, storageSessionByOp => storageSessionByOp.Value.Dispose());
            }
        }

        /// <summary>
        /// Works for any sequence, here the key/value pairs of both dictionaries. A failure of the
        /// action on one item is logged as a warning and does not stop the remaining items.
        /// </summary>
        private static void StorageSessionsProcessor<T>(IEnumerable<T> itemsEnum, Action<T> action)
        {
            foreach (T item in itemsEnum)
            {
                try
                {
                    action(item);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warn(ex);
                }
            }
        }

        /// <summary>
        /// This method uses Farm Backup Object (through SharePoint) to get the connection string to the CDBs. Using this 
        /// approach the index of each SQL backup set component is the same as its corresponding metadata and, therefore,  
        /// the LSN info.
        /// </summary>
        public static Dictionary<string, string> LoadSqlConnectionFromSp()
        {
            // <Database, SQL Connection>
            Dictionary<string, string> sqlConnectionByDatabase = new Dictionary<string, string>();
            // If the local provider does not implement ISQLService, the cast gives null and an
            // empty map is returned, so every LSN lookup then finds no connection.
            ISQLService sqlService = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.Local) as ISQLService;

            if (sqlService != null)
            {
                // Get all sql servers from the SharePoint Farm
                foreach (SQLServer sqlServer in sqlService.GetSqlServers())
                {
                    // Fill SQL backup components
                    foreach (KeyValuePair<string, IList<string>> databases in sqlServer.ContentDBsByConnection)
                    {
                        foreach (string contentDB in databases.Value)
                        {
                            // Names are lowercased to match GetSqlConnectionForCdb; when a
                            // database appears under two connections, the last one enumerated
                            // overwrites the first.
                            sqlConnectionByDatabase[contentDB.ToLower()] = databases.Key;
                        }
                    }

                }
                if(sqlConnectionByDatabase.Count > 0)
                {
                    Logger.Instance.Debug("VSS: LSN: GetSqlConnection from SP");
                }
            }
            return sqlConnectionByDatabase;
        }

        /// <summary>
        /// Looks up a database name after lowercasing it, matching the keys built by
        /// LoadSqlConnectionFromSp.
        /// </summary>
        public static string GetSqlConnectionForCdb(string databaseName, Dictionary<string, string> sqlConnections)
        {
            string key = databaseName.ToLower();
            // An empty result, rather than null, tells callers to skip the LSN query for this
            // database.
            string conn = String.Empty ;
            if (sqlConnections.ContainsKey(key))
            {
                conn = sqlConnections[key];
            }
            else
            {
                Logger.Instance.Debug(string.Format("VSS: LSN: It's not found '{0}' on the sql connection list.", key));
            }
            return conn;
        }

        /// <summary>
        /// Sets VssBackupTypeToDo, LSNInfo, BackupStamp and BackupEscalationData on backupSetEM by
        /// comparing each matching metadata file with the live SQL LSN of one database.
        /// </summary>
        private static void UpdateBackupSetConfOfComponent(StorageSession storageSession, string escalationDatabaseName, FullBackupSet backupSetEM, IEnumerable<string> metadataFiles, VssWriterComponent vssWriterComponent, Dictionary<string, VssBackupSetMetadata> backupSetMetadataCache)
        {
            // Once set, a mismatch found in one metadata file stops later LSN entries, in this or
            // later files, from downgrading the set back to Differential.
            bool lsnMismatchFound = false;
            foreach (string file in metadataFiles)
            {
                try
                {
                    VssBackupSetMetadata backupSetMetadataEM;
                    // Same key form as in GetMetadataFiles, so the primary file already loaded
                    // there is reused from the cache instead of being read again.
                    string cacheKey = Path.Combine(backupSetEM.BackupSetDirectory, file);
                    if (!backupSetMetadataCache.TryGetValue(cacheKey, out backupSetMetadataEM))
                    {
                        backupSetMetadataEM = VssBackupSetHelper.GetVssBackupSetMetadata(storageSession, backupSetEM, file);
                        backupSetMetadataCache[cacheKey] = backupSetMetadataEM;
                    }
                    // Case-insensitive match on the database name, unlike the case-sensitive
                    // component lookups by name elsewhere in this class.
                    IEnumerable<VssBackupSetMetadataDifferentialLsnInfo> differentialLsnInfoEnum = backupSetMetadataEM.DifferentialBaseLsnInfos.Where(g => g.DatabaseName.Equals(escalationDatabaseName, StringComparison.InvariantCultureIgnoreCase));

                    if (differentialLsnInfoEnum.Count() == 0)
                    {
                        // No database found, needs a full backup
                        if (backupSetMetadataEM.BackupServerName.Equals(vssWriterComponent.LogicalPath, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Not same backup set, change it to Full
                            backupSetEM.VssBackupTypeToDo = VssBackupType.Full;
                            backupSetEM.BackupEscalationData = new BackupEscalationInfo(BackupEscalationReason.ComponentMismatch, 
                                                                                        "Last full backup set changed.");
                        }
                    }

                    // Connection map rebuilt per metadata file, as in IsDiffEscalationRequired.
                    Dictionary<string, string> sqlConnections = LoadSqlConnectionFromSp();
                    // Check all databases for their DifferentialBaseLsn
                    foreach (VssBackupSetMetadataDifferentialLsnInfo differentialLsnInfo in differentialLsnInfoEnum)
                    {
                        try
                        {
                            string conn = GetSqlConnectionForCdb(differentialLsnInfo.DatabaseName, sqlConnections);
                            decimal? currentDifferentialBaseLsn = null;
                            if (!string.IsNullOrEmpty(conn))
                            {
                                currentDifferentialBaseLsn = SharedHelper.GetDatabaseDifferentialBaseLsnFromSqlConnection(conn, differentialLsnInfo.DatabaseName);
                            }

                            // A null LSN, meaning the database has no known connection, falls
                            // through to the Differential branch and keeps the stored LSN.
                            if (currentDifferentialBaseLsn != null && !currentDifferentialBaseLsn.Value.Equals(differentialLsnInfo.DifferentialBaseLsn))
                            {
                                // DifferentialBaseLsn for the database didn't match
                                lsnMismatchFound = true;
                                backupSetEM.VssBackupTypeToDo = VssBackupType.Full;
                                backupSetEM.BackupEscalationData = new BackupEscalationInfo(BackupEscalationReason.LsnValuesChanged, 
                                                                                            string.Format("Component {0} escalated from differential to full backup due to a LSN mismatch.", differentialLsnInfo.DatabaseName));
                            }
                            else if (!lsnMismatchFound)
                            {
                                // Differential uses the stored base LSN and, when present, the
                                // backup stamp of the same-named component in this metadata file.
                                backupSetEM.VssBackupTypeToDo = VssBackupType.Differential;
                                backupSetEM.LSNInfo = differentialLsnInfo.DifferentialBaseLsn;

                                VssWriterComponent vssWriterComponentLocal = backupSetMetadataEM.VssComponents.FirstOrDefault(g => g.Name.Equals(escalationDatabaseName)) as VssWriterComponent;

                                if (vssWriterComponentLocal != null && vssWriterComponentLocal.BackupStamp != null)
                                {
                                    backupSetEM.BackupStamp = vssWriterComponentLocal.BackupStamp;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed LSN query means the database may be offline or removed: the
                            // set becomes NotNeeded with reason Unknown, and the component is
                            // marked Modified.
                            string escalationMessage = String.Format("Cannot get the Differential Base LSN from the component {0} It could indicate that the component is offline in the case of databases or it was removed.", differentialLsnInfo.DatabaseName);
                            backupSetEM.BackupEscalationData = new BackupEscalationInfo(BackupEscalationReason.Unknown, escalationMessage);
                            backupSetEM.VssBackupTypeToDo = VssBackupType.NotNeeded;
                            vssWriterComponent.ScheduleStatus = ScheduleComponentStatus.Modified;

                            Logger.Instance.Debug(string.Format("{0}. Error message {1}.", escalationMessage, ex.Message));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An unreadable metadata file is logged at debug level and skipped; the other
                    // files are still processed.
                    Logger.Instance.Debug(string.Format(LocalizedStrings.DifferentialEscalation_MetadataFileCanNotBeOpenned, file, ex.Message), ex);
                }
            }
        }

        /// <summary>
        /// Returns the primary metadata of the backup set from the shared cache and, through the
        /// out parameter, every file whose name ends with the metadata file name.
        /// </summary>
        private static VssBackupSetMetadata GetMetadataFiles(StorageSession storageSession, FullBackupSet backupSetEM, Dictionary<string, VssBackupSetMetadata> backupSetMetadataCache, out IEnumerable<string> metadataFiles)
        {
            // get metadata files
            List<string> files = Melretro.IO.Helpers.GetFilesInDirectory(storageSession, backupSetEM.BackupSetDirectory);
            string fileName = GetMetadataFileName(storageSession, backupSetEM);
            // Deferred query over the already listed names; it is enumerated later by
            // UpdateBackupSetConfOfComponent.
            metadataFiles = files.Where(filename => filename.EndsWith(fileName, StringComparison.InvariantCultureIgnoreCase));

            string metadataFile = metadataFiles.FirstOrDefault(filename => filename.Equals(fileName, StringComparison.InvariantCultureIgnoreCase));
            // A missing primary file only logs a warning here; the load below then tries the name
            // anyway and any failure reaches the caller's catch in RecoverLSN.
            if (string.IsNullOrEmpty(metadataFile))
            {
                string result = string.Format(LocalizedStrings.DifferentialEscalation_MetadataFileNotFound, fileName, backupSetEM.BackupSetDirectory);

                Logger.Instance.Warn(result);
            }

            VssBackupSetMetadata backupSetMetadataEM;
            string cacheKey = Path.Combine(backupSetEM.BackupSetDirectory, fileName);
            if (!backupSetMetadataCache.TryGetValue(cacheKey, out backupSetMetadataEM))
            {
                backupSetMetadataEM = VssBackupSetHelper.GetVssBackupSetMetadata(storageSession, backupSetEM, fileName);
                backupSetMetadataCache[cacheKey] = backupSetMetadataEM;
            }
            return backupSetMetadataEM;
        }

        /// <summary>
        /// Example for directory "Set1": if "Set1\VssBackupMetadata.pb" exists it returns
        /// "VssBackupMetadata.pb"; else if "Set1\VssBackupMetadata_Full.pb" exists it returns
        /// "VssBackupMetadata_Full.pb"; else it returns the combined path
        /// "Set1\VssBackupMetadata.pb".
        /// </summary>
        private static string GetMetadataFileName(StorageSession storageSession, IBackupSetInfo backupSetInfo)
        {
            string metadataFileName = Path.Combine(backupSetInfo.BackupSetDirectory, "VssBackupMetadata.pb");
            // Produces "VssBackupMetadata_Full.pb".
            string metadataFullFileName = string.Format("VssBackupMetadata{0}.pb", "_Full");

            if (storageSession.FileExists(metadataFileName))
            {
                // The combined path was needed only for the existence check; callers compare the
                // bare file name against directory listings.
                metadataFileName = "VssBackupMetadata.pb";
            }
            else if (storageSession.FileExists(Path.Combine(backupSetInfo.BackupSetDirectory, metadataFullFileName)))
            {
                metadataFileName = metadataFullFileName;
            }

            return metadataFileName;
        }
        #endregion
    }
}
