/*
 * Runs one delivery loop per management service on its own thread. Start waits on
 * StatusQueue.ConsumerLock until that service's queue has items, then takes batches of up to 100
 * and sends them through ReceiveStatus. When a send fails, the batch is appended to a StatusCacher
 * file and a ManagementServicePoller is started; while that poller reports the service
 * unavailable, later batches go straight to the cache. FlushCachedStatuses replays the cache file
 * in passes of up to 100 records, marks delivered records as removed in place, and deletes the
 * file when it ends. sendStatusLock stops live sends and flushes from interleaving, and cacheLock
 * guards the cache file.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Status;
using System.IO;
using Melretro.Dorvetro.Shared.Helpers;
using System.Runtime.Serialization.Formatters.Binary;

namespace Melretro.Dorvetro.Service.Backup.Status
{
    /// <summary>
    /// Caches statuses and sends them to the management service.
    /// </summary>
    internal sealed class StatusSender : ThreadControl, IDisposable
    {
        #region Fields

        /// <summary>
        /// Held around each live send and around the whole flush, so cached and new statuses are
        /// never sent at the same time.
        /// </summary>
        private readonly object sendStatusLock = new object();
        private readonly object cacheLock = new object();
        private ManagementServiceInfo managementServiceInfo;
        /// <summary>
        /// Created in Start from the service name, TCP port and StatusCacheDir; Start disposes it
        /// in its finally block.
        /// </summary>
        private StatusCacher statusCacher;
        private Thread senderThread;
        /// <summary>
        /// Null until the first failed send; after that, its ManagementServiceAvailable flag
        /// decides whether a batch is sent or cached.
        /// </summary>
        private ManagementServicePoller poller;
        private bool disposed;

        #endregion Fields

        #region StatusSender members

        public StatusSender(ManagementServiceInfo info)
        {
            managementServiceInfo = info;
        }

        /// <summary>
        /// Gets or sets the management service information.
        /// </summary>
        /// <value>The management service information.</value>
        public ManagementServiceInfo ManagementServiceInfo
        {
            get { return managementServiceInfo; }
            set { managementServiceInfo = value; }
        }

        /// <summary>
        /// Gets or sets the sender thread.
        /// </summary>
        /// <value>The sender thread.</value>
        public Thread SenderThread
        {
            get { return senderThread; }
            set { senderThread = value; }
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        internal void Start()
        {
            string name = managementServiceInfo.Name;
            int port = managementServiceInfo.TcpPort;
            statusCacher = new StatusCacher(name, port, ((ServiceConfig)BackupServer.Instance.ServiceConfig).StatusCacheDir);

            try
            {
                Logger.Instance.Verbose("Starting status sender worker thread...");
                SetRunning();

                // Statuses cached by an earlier run are flushed before new ones are taken, which
                // keeps older statuses ahead; the result is ignored because a failed flush has
                // already started the poller.
                CheckForCachedStatuses();

                while (!Stopping)
                {
                    List<OperationStatus> statuses;
                    try
                    {
                        // Emptiness is checked again after every wake-up, whether it came from a
                        // pulse or from the timeout, and Stopping is checked each round, so a stop
                        // request ends the loop within about ConsumerLockWaitTime seconds.
                        while (BackupServer.Instance.StatusQueue.QueueEmpty(managementServiceInfo.Name))
                        {
                            if (Stopping) { return; }

                            lock (StatusQueue.ConsumerLock)
                            {
                                Monitor.Wait(StatusQueue.ConsumerLock, TimeSpan.FromSeconds(StatusQueue.ConsumerLockWaitTime));
                            }
                        }

                        // Any exception from the dequeue, such as an empty-queue PBException, is
                        // logged, and the outer loop goes back to waiting.
                        statuses = BackupServer.Instance.StatusQueue.DequeueBatch(managementServiceInfo.Name);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex);
                        continue;
                    }

                    // With SendStatus off, the batch has already been dequeued and is neither sent
                    // nor cached.
                    if (BackupServer.Instance.ServiceConfig.SendStatus)
                    {
                        lock (sendStatusLock)
                        {
                            try
                            {
                                // No poller means no send has failed yet; otherwise the poller's
                                // availability flag decides whether to try sending.
                                if (poller == null || poller.ManagementServiceAvailable)
                                {
                                    if (!SendStatuses(statuses))
                                    {
                                        // The failed batch is written to the cache first, then a
                                        // new poller is started to detect when the service can be
                                        // reached again.
                                        statusCacher.CacheStatuses(statuses);
                                        StartManagementServicePoller();
                                    }
                                }
                                else
                                {
                                    lock (cacheLock)
                                    {
                                        // While the service is known to be unreachable, the batch
                                        // is appended to the cache without any attempt to send it.
                                        statusCacher.CacheStatuses(statuses);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Instance.Error(ex);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs whether the loop ended through Stopping or through an exception: a poller
                // that is still running is stopped and the cache file is closed.
                if (poller != null && !poller.Stopped && !poller.Stopping)
                {
                    poller.Stop();
                }

                statusCacher.Dispose();
                Logger.Instance.Debug("Stopping status sender worker thread...");
                SetStopped();
            }
        }

        /// <summary>
        /// Returns true when sending is disabled, when no cache file exists, or when the flush
        /// finished; it returns false only when a send during the flush failed.
        /// </summary>
        internal bool CheckForCachedStatuses()
        {
            if (BackupServer.Instance.ServiceConfig.SendStatus)
            {
                // Check to see if there are any previously cached statuses.
                if (statusCacher.CacheFileExists())
                {
                    return FlushCachedStatuses();
                }
            }
            return true;
        }

        internal bool FlushCachedStatuses()
        {
            lock (sendStatusLock)
            {
                lock (cacheLock)
                {
                    // Checked again under both locks because another caller may already have
                    // flushed and removed the file.
                    if (!statusCacher.CacheFileExists()) { return true; }

                    Logger.Instance.Debug(string.Format("Attempting to flush cached statuses to management service on {0}", managementServiceInfo.Name));

                    FileStream fileStream = statusCacher.CacheFile;
                    // Pushes buffered appends to disk before the stream is rewound and read from
                    // the start.
                    fileStream.Flush();
                    fileStream.Seek(0, SeekOrigin.Begin);


                    List<OperationStatus> statusesToSend = new List<OperationStatus>(100);
                    while (true)
                    {
                        try
                        {
                            // Remembers where this pass starts, so that records can be marked as
                            // delivered in place after a successful send.
                            long streamPosition = fileStream.Position;
                            int statusCounter = 0;

                            for (int i = 0; i < 100; i++)
                            {
                                if (fileStream.Position == fileStream.Length)
                                {
                                    break;
                                }

                                // Each record is a serialized removed flag followed by the
                                // serialized status; records already marked true are skipped,
                                // though they still count toward the 100 records read in each
                                // pass.
                                bool removed = SharedHelper.Convert<bool>(fileStream);
                                OperationStatus status = SharedHelper.Convert<OperationStatus>(fileStream);
                                if (removed)
                                {
                                    continue;
                                }

                                statusesToSend.Add(status);
                                statusCounter++;
                            }

                            // An empty batch at the end of the file means no record is left to
                            // send, so the loop ends and the file is deleted below; otherwise the
                            // next pass is read.
                            if (statusesToSend.Count == 0)
                            {
                                if (fileStream.Position == fileStream.Length) { break; }
                                continue;
                            }

                            statusesToSend.TrimExcess();
                            if (SendStatuses(statusesToSend))
                            {
                                fileStream.Seek(streamPosition, SeekOrigin.Begin);
                                for (int i = 0; i < statusCounter; i++)
                                {
                                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                                    // Writing true over the flag marks the record as delivered,
                                    // and the status after it is read only to move past it, so a
                                    // later flush does not send it again.
                                    binaryFormatter.Serialize(fileStream, true);
                                    SharedHelper.Convert<object>(fileStream);
                                }
                                fileStream.Flush();
                                statusesToSend.Clear();
                            }
                            else
                            {
                                // Moves the shared stream to its end for later appends; a poller
                                // is started only if none is running, and false tells the caller
                                // the cache is still pending.
                                fileStream.Seek(0, SeekOrigin.End);
                                if (poller == null || poller.Stopped)
                                {
                                    StartManagementServicePoller();
                                }
                                return false;
                            }

                            if (fileStream.Position == fileStream.Length)
                            {
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error(ex);
                            fileStream.Seek(0, SeekOrigin.End);
                            // try again later.
                            return false;
                        }

                        // this should allow the management service to move on if we are still sending a bunch of statuses.
                        Thread.Sleep(20);
                    }
                    // Reached only through a break out of the loop above.
                    statusCacher.RemoveCacheFile();
                    Logger.Instance.Debug(string.Format(
                        LocalizedStrings.Info_FlushingStatusesComplete, managementServiceInfo.Name));
                }
            }
            return true;
        }

        private bool SendStatuses(IList<OperationStatus> statuses)
        {
            // Retries without limit while the exception message contains the socket-address-in-use
            // text; repository errors and every other exception return false so the caller caches
            // the batch.
            while (true)
            {
                try
                {
                    // The whole list goes in one call, and true is returned only when that call
                    // does not throw.
                    managementServiceInfo.ManagementService.ReceiveStatus(statuses, BackupServer.Instance.FarmId);
                    return true;
                }
                catch (RepositoryNotAvailableException)
                {
                    Logger.Instance.Warn(SharedResources.Exception_ManagementServiceContactedRepositoryNotAvailable);
                    return false;
                }
                catch (RepositoryVersionIncompatibleException)
                {
                    Logger.Instance.Warn(LocalizedStrings.Exception_ManagementServiceContactedInvalidRepositoryVersion);
                    return false;
                }
                catch (Exception ex)
                {
                    // An exception might be because the operating system doesn't close sockets that are in TIME_WAIT status.
                    // In that case it should be retried instead of caching the statuses in a file.
                    // The message of the SocketException is: "Only one usage of each socket address (protocol/network address/port) is normally permitted."
                    // http://msdn.microsoft.com/en-us/library/system.net.sockets.socketerror%28VS.100%29.aspx
                    if (ex.Message.IndexOf("Only one usage of each socket address") != -1)
                    {
                        Logger.Instance.Debug(ex);
                        continue;
                    }

                    Logger.Instance.Warn(String.Format(LocalizedStrings.Exception_ManagementServiceNotAvailable, managementServiceInfo.Name), ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Starts the management service poller.
        /// </summary>
        private void StartManagementServicePoller()
        {
            // Any poller still running is stopped before a new one replaces it, so each sender has
            // at most one active poller.
            if (poller != null && !poller.Stopped && !poller.Stopping)
            {
                poller.Stop();
            }

                poller = new ManagementServicePoller(managementServiceInfo.Name, this);
                Thread pollerThread = new Thread(poller.Start);
                // A background thread does not keep the process alive on its own.
                pollerThread.IsBackground = true;
                pollerThread.Name = string.Format("Management service poller thread - {0}", managementServiceInfo.Name);
                pollerThread.Start();

                // Waits in 100 ms steps until the poller's thread reports that it is running, so
                // callers never see a poller that has not started yet.
                while (poller.Stopped)
                {
                    System.Threading.Thread.Sleep(100);
                }

        }
        #endregion StatusSender members

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so statusCacher, a managed object, is disposed only through
        /// an explicit Dispose call.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    statusCacher.Dispose();
                }
            }
            disposed = true;
        }

        ~StatusSender()
        {
            Dispose(false);
        }

        #endregion IDisposable members
    }
}
