/*
 * Loads the StatusQueue through a transparent Bamboo.Prevalence engine whose files live in the
 * status cache folder next to the running assembly, retrying until the load succeeds. If loading
 * throws, or the restored object lacks its dictionary, the whole folder is deleted and a fresh
 * engine is created, so any stored statuses are dropped rather than blocking startup. Once loaded,
 * the queue of each known management service is exercised with TestEnqueueDequeue. A snapshot
 * taker is then started, and a failure to create it is only logged.
 */
using System;
using Melretro.Dorvetro.Shared.Service;
using Bamboo.Prevalence;
using System.IO;
using System.Reflection;
using Melretro.Dorvetro.Shared;
using Bamboo.Prevalence.Util;
using Bamboo.Prevalence.Configuration;
using Melretro.Dorvetro.Service.Backup.Service;

namespace Melretro.Dorvetro.Service.Backup.Status
{
    /// <summary>
    /// Encapsulates functions for dealing with status queues.
    /// </summary>
    internal static class StatusQueueHelper
    {
        #region StatusQueueHelper members

        /// <summary>
        /// Initializes the prevalent status queue.
        /// </summary>
        /// <param name="serviceConfig">The service configuration file.</param>
        /// <param name="statusQueue">The status queue.</param>
        /// <param name="prevalenceEngine">The prevalence engine.</param>
        /// <param name="snapshotTaker">The snapshot taker used to periodically take snapshots of the status queue.</param>
        /// <exception cref="System.ArgumentNullException">serviceConfig</exception>
        /// <exception cref="PBException">Melretro.Dorvetro.Shared.SharedResources.Exception_CouldNotCreateStatusQueue</exception>
        internal static void InitializePrevalentStatusQueue(ServiceConfig serviceConfig, out StatusQueue statusQueue, out PrevalenceEngine prevalenceEngine, out SnapshotTaker snapshotTaker)
        {
            if (serviceConfig == null)
            {
                throw new ArgumentNullException("serviceConfig");
            }

            // StatusCacheDir is read relative to the executing assembly's folder, unless it is an
            // absolute path, in which case Path.Combine returns it unchanged.
            string statusCache = Path.Combine(
                Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location),
                serviceConfig.StatusCacheDir);

            PrevalenceSettings.FlushAfterCommand = serviceConfig.PrevalenceFlushAfterCommand;

            // The loop ends only through the break after a successful load; every exception
            // deletes the folder and tries again, so a failure that also happens on an empty
            // folder keeps the loop repeating.
            while (true)
            {
                prevalenceEngine = null;
                try
                {
                    prevalenceEngine = PrevalenceActivator.CreateTransparentEngine(typeof(StatusQueue), statusCache);
                    statusQueue = prevalenceEngine.PrevalentSystem as StatusQueue;

                    // If the prevalent system is not a StatusQueue, the as-cast yields null and
                    // this call throws, which the catch handles like any other load failure.
                    if (!statusQueue.AreStatusQueuesInitialized())
                    {
                        throw new PBException("Status queues not initialized through deserialization.");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(string.Format(SharedResources.Exception_CouldNotInitializeStatusQueue, ex.Message, statusCache), ex);
                    if (prevalenceEngine != null)
                    {
                        prevalenceEngine.HandsOff();
                    }
                    Directory.Delete(statusCache, true);
                    continue;
                }
                break;
            }

            if (statusQueue == null)
            {
                throw new PBException("Could not create StatusQueue prevalent object");
            }

            // Only empty queues are exercised, so a journal that cannot take new entries shows up
            // at startup and not on the first real status.
            foreach (var service in ManagementServiceManager.Instance.GetAllServices())
            {
                statusQueue.TestEnqueueDequeue(service.Name);
            }

            try
            {
                // Takes a snapshot every 15 minutes under a policy that deletes old prevalence
                // files; snapshotTaker is null when creation fails, so callers must allow for
                // that.
                snapshotTaker = new SnapshotTaker(prevalenceEngine, TimeSpan.FromMinutes(15), CleanUpAllFilesPolicy.Default);
            }
            catch(Exception ex) 
            {
                snapshotTaker = null;
                Logger.Instance.Warn("Take snapshots of the status queue periodically and clean up old prevalence files.", ex);
            }
        }

        #endregion StatusQueueHelper members
    }
}
