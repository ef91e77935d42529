/*
 * Keeps one process-wide cached list of VSS components and refreshes it on a BackgroundWorker once
 * the list is more than a minute old. GetVssComponents returns the cached list at once unless it
 * is empty; in that case the caller blocks until the worker finishes. Two ManualResetEvents
 * coordinate the threads. _WaitHandle wakes callers waiting for the first fetch. _BackupWaitHandle
 * is cleared during a fetch and can be cleared by others through BackupWaitHandle to hold
 * refreshes off. The list reference is swapped under a lock, so callers share the same list
 * object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Melretro.Dorvetro.Service.Backup.VSS.Helpers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.VSS;

namespace Melretro.Dorvetro.Service.Backup.VSS.Cache
{
    internal sealed class VssCacheManager
    {
        /// <summary>
        /// The cache counts as stale once it is more than this many minutes old. The worker also
        /// uses this as its limit when waiting on the backup handle.
        /// </summary>
        private const int CachedObjectsAgeLimitInMins = 1;
        /// <summary>
        /// Longest time a caller with an empty cache blocks while waiting for a refresh to finish.
        /// </summary>
        private const int WaitTimeOutVssComponentsInMins = 30;
        private static readonly string VssCacheManagerThreadName = "VssCacheManager"; 

        private IList<VssComponent> _VssComponentsCached;
        /// <summary>
        /// Starts unsignalled. The worker's completion handler sets it, and the caller that was
        /// waiting resets it.
        /// </summary>
        private readonly ManualResetEvent _WaitHandle = new ManualResetEvent(false);
        /// <summary>
        /// Starts signalled so the first refresh can run. It is cleared for the length of each
        /// fetch.
        /// </summary>
        private readonly ManualResetEvent _BackupWaitHandle = new ManualResetEvent(true);

        /// <summary>
        /// Stays DateTime.MinValue until the first successful fetch, so the first call always finds
        /// the cache stale.
        /// </summary>
        private DateTime _CacheDate;

        private string _ThreadName;

        private BackgroundWorker _WorkerCache;

        internal static readonly VssCacheManager Instance = new VssCacheManager();

        public ManualResetEvent BackupWaitHandle { get { return _BackupWaitHandle; } }
        public bool IsBusy { get { return _WorkerCache.IsBusy; } }

        private VssCacheManager()
        {
            _VssComponentsCached = new List<VssComponent>();

            _WorkerCache = new BackgroundWorker();
            _WorkerCache.DoWork += WorkerCache_DoWork;
            _WorkerCache.RunWorkerCompleted += WorkerCache_RunWorkerCompleted;
        }

        private void WorkerCache_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after DoWork whether the fetch succeeded, failed or was skipped. A waiting
            // caller therefore wakes up even if the list is still empty.
            _WaitHandle.Set();
        }

        private void WorkerCache_DoWork(object sender, DoWorkEventArgs e)
        {
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = VssCacheManagerThreadName;
           
            // Waits up to one minute for the backup handle. If it stays cleared longer, this
            // refresh is skipped and both the old list and _CacheDate stay as they were.
            if (_BackupWaitHandle.WaitOne(TimeSpan.FromMinutes(CachedObjectsAgeLimitInMins)))
            {
                // Cleared while fetching, so anything waiting on BackupWaitHandle blocks until the
                // fetch ends.
                _BackupWaitHandle.Reset();

                try
                {
                    VssComponentsCached = VssComponentHelper.GetVssComponents();
                    // The date is updated only on success, so a failed fetch leaves the cache
                    // stale and the next call starts another refresh.
                    _CacheDate = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    String message = String.Format("Unable to get the list of VSS components: {0}", ex.Message);
                    Logger.Instance.Error(message, ex);
                }
                finally
                {
                    // Restored in finally so a failing fetch cannot leave the handle cleared.
                    _BackupWaitHandle.Set();
                }
            }
            else
            {
                Logger.Instance.Verbose(String.Format("A Full backup may be in progress, Vss Component List won't be refreshed."));
            }

        }

        /// <summary>
        /// The lock covers only reading or swapping the reference. Callers get the list object
        /// itself, not a copy.
        /// </summary>
        public IList<VssComponent> VssComponentsCached
        {
            get
            {
                lock (this)
                {
                    return _VssComponentsCached;
                }
            }
            set
            {
                lock (this)
                {
                    _VssComponentsCached = value;
                }
            }
        }

        public IList<VssComponent> GetVssComponents()
        {
            // Unnamed calling threads are logged as "HeartBeat". The name is used only in the log
            // line at the end.
            _ThreadName = Thread.CurrentThread.Name == null ? "HeartBeat" : Thread.CurrentThread.Name;

            lock (this)
            {
                // Example: cache filled at 10:00:00. A call at 10:00:50 sees 0.83 minutes and
                // starts nothing. A call at 10:01:10 sees about 1.17 minutes and starts a refresh.
                if ((DateTime.UtcNow - _CacheDate).TotalMinutes > CachedObjectsAgeLimitInMins)
                {
                    // The IsBusy check under the lock keeps two callers from both calling
                    // RunWorkerAsync, which throws while the worker is already running.
                    if (!_WorkerCache.IsBusy)
                    {
                        String message = String.Format("Get VSS Components worker is not busy and age time is more than {0} mins", CachedObjectsAgeLimitInMins);
                        Logger.Instance.Verbose(message);
                        _WorkerCache.RunWorkerAsync();
                    }
                }
            }

            // Only an empty list makes the caller block. A stale but non-empty list is returned at
            // once while the refresh runs in the background.
            if (!VssComponentsCached.Any())
            {
                Logger.Instance.Verbose("Waiting until Vss components list is populated... ");
                if (_WaitHandle.WaitOne(TimeSpan.FromMinutes(WaitTimeOutVssComponentsInMins)))
                {
                    // Reset so the next caller that finds an empty list waits for a fresh
                    // completion signal.
                    _WaitHandle.Reset();
                    Logger.Instance.Verbose("Stop Waiting... Vss components list is not empty");
                }
            }

            Logger.Instance.Verbose(String.Format("List: {0} requested by '{1}'", VssComponentsCached.Count, _ThreadName));

            return VssComponentsCached;
        }
    }
}
