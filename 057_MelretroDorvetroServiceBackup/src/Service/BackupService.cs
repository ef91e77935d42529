/*
 * Exposes the backup service's operations over WCF: configuration reads and writes, the farm ID,
 * log grooming and archiving, submitting, aborting and completing operations, free-space queries
 * and importing existing backup sets. The class keeps no instance state of its own. BackupServer
 * holds the config, the farm ID and the queue of waiting operations, OperationManager tracks the
 * running ones, and ManagementServiceManager, together with the heartbeat and status sender
 * managers, tracks the management services this service reports to. Before doing any work,
 * submission and import register the calling management service if it is new, then require its
 * heartbeat sender to report a license. Several public methods log an exception and rethrow it, so
 * the fault reaches the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Description;
using Melretro.Dorvetro.Shared.Service.Management;
using System.Threading;
using System.IO;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Configuration;
using Melretro.Dorvetro.Service.Backup.Status;
using Melretro.Dorvetro.Shared.SQL;
using Melretro.IO;
using Melretro.Dorvetro.Shared.Helpers;

namespace Melretro.Dorvetro.Service.Backup.Service
{
    /// <summary>
    /// IncludeExceptionDetailInFaults sends the details of the exceptions rethrown below to WCF
    /// clients, and setting MaxItemsInObjectGraph to Int32.MaxValue removes the serializer's limit
    /// on the number of objects in a message.
    /// </summary>
    [ServiceBehavior(MaxItemsInObjectGraph = Int32.MaxValue, IncludeExceptionDetailInFaults = true)]
    sealed class BackupService : ServiceBase, IBackupService
    {
        #region BackupService Members

        /// <summary>
        /// Serializes reading the config reference with writing config values. In
        /// GetBackupServiceConfig the lock covers only the read of the reference, not any later use
        /// of the returned object.
        /// </summary>
        private static readonly object serviceConfigLock = new object();

        /// <summary>
        /// Created eagerly and shared; every call it serves works through the singletons below.
        /// </summary>
        public static readonly BackupService Instance = new BackupService();

        public void GroomLogs(int numberOfLogsToRetain)
        {
            // The retain count goes straight to the logger, which chooses which aged files to
            // delete.
            Logger.Instance.DeleteAgedLogFiles(numberOfLogsToRetain);
        }

        public void DeleteMountedDatabase(string encryptedSqlConnection, string encryptedSqlDatabaseName)
        {
            SQLHelper.DeleteMountedDatabase(encryptedSqlConnection , encryptedSqlDatabaseName);
        }

        public BackupServiceConfig GetBackupServiceConfig()
        {
            // Returns whatever BackupServer.Instance.ServiceConfig yields. The lock makes this
            // read wait while SetBackupServiceConfig or SyncIntervalValues is writing values.
            lock (serviceConfigLock)
            {
                return BackupServer.Instance.ServiceConfig;
            }
        }

        /// <summary>
        /// Merges refreshed intervals into the current config and persists it only when SyncValues
        /// reports a change, so an unchanged sync neither writes nor logs. The merge itself runs
        /// outside serviceConfigLock; only WriteValues is serialized with SetBackupServiceConfig.
        /// </summary>
        internal void SyncIntervalValues(RefreshIntervals serviceConfiguration)
        {
            BackupServiceConfig currConfig = GetBackupServiceConfig();
            bool updated = currConfig.SyncValues(serviceConfiguration);

            if(!updated)
            {
                return;
            }

            Logger.Instance.Verbose(string.Format("Updating Heartbeat Interval '{0}'", currConfig.HeartbeatInterval));
            Logger.Instance.Verbose(string.Format("Updating Vss Components Refresh Interval '{0}'", currConfig.VssComponentsRefreshInterval));
            Logger.Instance.Verbose(string.Format("Updating Live Servers Refresh Interval '{0}'", currConfig.LiveServersRefreshInterval));
            lock (serviceConfigLock)
            {
                currConfig.WriteValues();
            }
        }

        /// <summary>
        /// Writes the supplied config and applies it to the operation manager under a single lock,
        /// so a concurrent interval sync cannot interleave with them. The result is the negation of
        /// ApplyBackupServiceConfig's return value: true from it gives false here. A null config
        /// raises PBException, which is logged and rethrown like any other failure.
        /// </summary>
        public bool SetBackupServiceConfig(BackupServiceConfig serviceConfig)
        {
            try
            {
                if (serviceConfig == null)
                {
                    throw new PBException("BackupServiceConfig object cannot be null!");
                }

                lock (serviceConfigLock)
                {
                    serviceConfig.WriteValues();
                    bool updated = OperationManager.Instance.ApplyBackupServiceConfig(serviceConfig);
                    return !updated;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                throw;
            }
        }

        public bool IsBackupServiceRegisteredWithMultipleFarms()
        {
            try
            {
                // Counts registered management services rather than farms, so two entries give
                // true. Any failure is logged at debug level and reported as false.
                return ManagementServiceManager.Instance.GetAllServices().Length > 1;
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(e);
            }

            return false;
        }

        public void UpdateFarmId(Guid farmId)
        {
            BackupServer.Instance.FarmId = farmId;
        }

        public Guid GetFarmId()
        {
            return BackupServer.Instance.FarmId;
        }

        public bool IsServiceBusy()
        {
            return OperationManager.Instance.IsBusy;
        }

        public bool IsAllowedForMultipleExecutions(Guid requestId)
        {
            try 
	        {	        
                return OperationManager.Instance.IsAllowedForMultipleExecutions(requestId);
	        }
	        catch (Exception e)
	        {
                Logger.Instance.Error(e);
                throw;
	        }
        }

        public bool IsOperationExecuting(Guid operationGuid)
        {
            // Only operations the OperationManager is running count. A queued operation gives
            // false, and so does any exception from the lookup.
            try
            {
                Operation o = OperationManager.Instance.FindOperation(operationGuid);
                return o != null;
            }
            catch
            {
                return false;
            }
        }

        public void AbortOperation(Guid operationGuid)
        {
            try
            {
                // An operation that is not running is looked for in the waiting queue, and
                // removing it there cancels it before it starts. A guid found in neither place
                // raises PBException, which is logged and rethrown to the client.
                Operation o = OperationManager.Instance.FindOperation(operationGuid);
                if (o == null)
                {
                    // If operation is not running, then it might be queued and cancelled while waiting in queue.
                    // if we could not remove it, the operation guid is not known.
                    if(!BackupServer.Instance.BackupOperationsQueue.Remove(operationGuid))
                    {
                        throw new PBException(string.Format(LocalizedStrings.Exception_InvalidOperationGuid, operationGuid));
                    }

                    return;
                }

                // A running operation is stopped through the OperationManager, not through the
                // queue.
                OperationManager.Instance.AbortSingleOperation(o);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                throw;
            }
        }

        public void NotifyOperationCompletion(Guid operationGuid, bool successful)
        {
            try
            {
                OperationManager.Instance.SignalOperationCompletion(operationGuid, successful);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// All three outputs stay zero unless the storage is a disk; a null storageOptions counts
        /// as disk.
        /// </summary>
        public void GetDirectoryFreeSpace(StorageOptions storageOptions, string path, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes)
        {
            try
            {
                // Out parameters must be assigned on every path, and these zeros are what callers
                // get for non-disk storage.
                freeBytesAvailable = 0;
                totalBytes = 0;
                totalFreeBytes = 0;

                if (storageOptions == null || storageOptions.StorageType == StorageDevice.Disk)
                {
                    Melretro.IO.File.Helpers.GetFreeSpaceEx(path, out freeBytesAvailable, out totalBytes, out totalFreeBytes);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Registers a management service the first time it is seen, keyed by the short computer
        /// name obtained from DNS. A new entry also gets heartbeat and status senders, and the
        /// calling thread then blocks for five seconds. A name that is already known returns at
        /// once with no delay.
        /// </summary>
        static void CheckForNewMangementServiceInfo(string mgmtServiceName, int tcpPort)
        {
            string mgmtServiceShortName = SharedHelper.GetComputerNameFromDns(mgmtServiceName);

            if (!ManagementServiceManager.Instance.ServiceExists(mgmtServiceShortName))
            {
                ManagementServiceInfo info = new ManagementServiceInfo(mgmtServiceShortName, tcpPort, BackupServiceCapability.StorageManagement);
                ManagementServiceManager.Instance.AddService(info);
                HeartbeatManager.Instance.StartSender(info);
                StatusSenderManager.Instance.StartSender(info);
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// The logs are archived first, then the logger's compressed archive is returned to the
        /// client as a stream.
        /// </summary>
        public MemoryStream ArchiveServiceDebugLogs()
        {
            Logger.Instance.Archive();
            return Logger.Instance.GetCompressedArchive();
        }

        /// <summary>
        /// Registers the management service if it is new, then requires a licensed heartbeat sender
        /// for it and throws LicensingException otherwise. After that, an operation needing
        /// exclusive execution is always queued, as is any operation submitted while
        /// OperationManager reports its concurrency limit reached. Every other operation starts at
        /// once on its own thread.
        /// </summary>
        public void SubmitOperation(OperationConfig operationConfig)
        {
            CheckForNewMangementServiceInfo(operationConfig.ManagementServiceName, operationConfig.ManagementServiceTcpPort);

            if(!HeartbeatManager.Instance.GetSender(operationConfig.ManagementServiceName).IsLicensed)
            {
                throw new LicensingException(LocalizedStrings.Exception_BackupServiceNotLicensed);
            }

            if (operationConfig.NeedsExclusiveExecution || OperationManager.Instance.IsAtConcurrentOperationLimit())
            {
                BackupServer.Instance.BackupOperationsQueue.Enqueue(operationConfig);
            }
            else
            {
                executeOperation(operationConfig);
            }
        }

        /// <summary>
        /// Starts a dedicated foreground thread that runs the queue's worker on this config
        /// directly, without the config passing through the queue. SubmitOperation returns without
        /// waiting for the thread.
        /// </summary>
        void executeOperation(OperationConfig operationConfig)
        {
            System.Threading.Thread thread = new Thread(() => BackupServer.Instance.BackupOperationsQueue.processItemWorker(operationConfig));
            thread.Start();
        }

        /// <summary>
        /// Scans each subdirectory of backupSetRoot, hands it to the matching protection provider
        /// for import and returns how many sets were imported. Example: with both providers loaded
        /// and three directories, one holding a .pbmd file, one holding VssBackupMetadata_Diff.pb
        /// and one empty, the result is 2.
        /// </summary>
        public int ImportBackupSets(StorageOptions storageOptions, string backupSetRoot, string managementServiceName, int managementServiceTcpPort)
        {
            CheckForNewMangementServiceInfo(managementServiceName, managementServiceTcpPort);

            if (!HeartbeatManager.Instance.GetSender(managementServiceName).IsLicensed)
            {
                throw new LicensingException(LocalizedStrings.Exception_BackupServiceNotLicensed);
            }

            Exception ex = null;           
            int importedSetCount = 0;

            ISPProtectionProvider contentProtectionProvider;
            ISPProtectionProvider storeProtectionProvider;
            List<string> backupSetDirs;

            try
            {
                // Each provider is loaded on its own, and any failure leaves it null. A missing
                // provider then only causes its kind of directory to be skipped; the whole import
                // does not fail.
                contentProtectionProvider = null;
                try
                {
                    contentProtectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.Content);
                }
                catch { }
                storeProtectionProvider = null;
                try
                {
                    storeProtectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.Store);
                }
                catch { }

                // The storage session stays open for the whole scan and is disposed when it ends,
                // including on an exception.
                using (StorageSession storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions, false))
                {
                    SharedHelper.OpenBackupSetDirectory(storageSession, backupSetRoot);

                    // PBShared's StorageDevice has no blob storage, where an empty root meant the container's root:
                    // if (storageOptions.StorageType == StorageDevice.BlobStorage && String.IsNullOrEmpty(backupSetRoot))
                    // {
                    //     char fullPathSplitter = Path.DirectorySeparatorChar;
                    //     backupSetRoot = fullPathSplitter.ToString();
                    // }

                    backupSetDirs = Melretro.IO.Helpers.GetSubdirectories(storageSession, backupSetRoot);
                    // With "_Full" substituted, this gives VssBackupMetadata_Full.pb.
                    String pathFormated = String.Format("VssBackupMetadata{0}.pb", "_Full");

                    foreach (string backupSetDir in backupSetDirs)
                    {
                        try
                        {
                            string backupSetDirPath = Path.Combine(backupSetRoot, backupSetDir);
                            List<string> files = Melretro.IO.Helpers.GetFilesInDirectory(storageSession, backupSetDirPath);

                            // The .pbmd test comes first, so a directory holding both kinds of
                            // metadata is imported only by the content provider.
                            if (files.Any(f => f.EndsWith(".pbmd", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                if (contentProtectionProvider != null)
                                {
                                    contentProtectionProvider.ImportBackupSet(storageOptions, backupSetRoot, backupSetDir, managementServiceName);
                                    ++importedSetCount;
                                }
                                else
                                {
                                    Logger.Instance.Info(string.Format("Skipping directory {0}, content provider not loaded.", backupSetDirPath));
                                }
                            }
                            else if (files.Any(f => f.Equals("VssBackupMetadata.pb", StringComparison.InvariantCultureIgnoreCase)) ||
                                     files.Any(f => f.Equals("VssBackupMetadata_Full.pb", StringComparison.InvariantCultureIgnoreCase)) ||
                                     files.Any(f => f.Equals("VssBackupMetadata_Diff.pb", StringComparison.InvariantCultureIgnoreCase)) ||
                                     files.Any(f => f.Equals(pathFormated, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                if (storeProtectionProvider != null)
                                {
                                    storeProtectionProvider.ImportBackupSet(storageOptions, backupSetRoot, backupSetDir, managementServiceName);
                                    ++importedSetCount;
                                }
                                else
                                {
                                    Logger.Instance.Info(string.Format("Skipping directory {0}, VSS provider not loaded.", backupSetDirPath));
                                }
                            }
                            else
                            {
                                Logger.Instance.Info(string.Format("Skipping directory {0}, no metadata files detected.", backupSetDirPath));
                            }
                        }
                        catch (Exception importException)
                        {                            
                            // A failing directory does not stop the scan: its error is logged as a
                            // warning and kept, and a later failure replaces an earlier one.
                            Logger.Instance.Warn(importException);
                            ex = importException;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures outside the per-directory loop, such as opening the session or listing
                // the directories, are logged as errors and rethrown.
                Logger.Instance.Error(e);
                throw;
            }

            // Once every directory has been tried, the last per-directory failure is thrown, so
            // the caller gets that exception instead of the count even when other sets were
            // imported.
            if (ex != null)
            {
                throw ex;
            }

            return importedSetCount;
        }

        #endregion
    }
}
