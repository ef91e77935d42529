/*
 * Reuses storage sessions that share one set of options across concurrent callers. Sessions are
 * created only when none is idle, handed out and taken back under one lock, and every session ever
 * opened is closed when the pool is disposed.
 */
using Melretro.IO;
using Melretro.Dorvetro.Shared;
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup
{
    public sealed class StorageSessionPool : IDisposable
    {
        private readonly object storageSessionPoolLock = new object();
        /// <summary>
        /// Every session created by this pool, whether idle or in use; it only grows, so its size
        /// equals the peak number of sessions in use at once.
        /// </summary>
        private readonly List<StorageSession> allOpenStorageSessions = new List<StorageSession>();
        private readonly List<StorageSession> inUseStorageSessions = new List<StorageSession>();
        private readonly Queue<StorageSession> readyStorageSessions = new Queue<StorageSession>();
        private readonly StorageOptions storageOptions;
        private bool disposed;

        public StorageSessionPool(StorageOptions storageOptions)
        {
            this.storageOptions = storageOptions;
        }

        /// <summary>
        /// Idle sessions are handed out in the order they were returned; when none is idle a new
        /// one is opened inside the lock, so other callers wait for it. For example, two
        /// overlapping requests open A and B, A is returned, and the next request gets A without
        /// opening another.
        /// </summary>
        public StorageSession GetStorageSession()
        {
            lock (storageSessionPoolLock)
            {
                if (readyStorageSessions.Count > 0)
                {
                    StorageSession storageSession = readyStorageSessions.Dequeue();
                    inUseStorageSessions.Add(storageSession);
                    return storageSession;
                }
                else
                {
                    StorageSession storageSession = StorageSessionFactory.InitializeStorageSession(storageOptions);
                    allOpenStorageSessions.Add(storageSession);
                    inUseStorageSessions.Add(storageSession);
                    return storageSession;
                }
            }
        }

        /// <summary>
        /// A session must be returned once, and only after it was handed out; a second return of
        /// the same session, or one from elsewhere, throws PBException and leaves the pool
        /// unchanged.
        /// </summary>
        public void ReturnStorageSession(StorageSession returnedStorageSession)
        {
            lock (storageSessionPoolLock)
            {
                if (inUseStorageSessions.Contains(returnedStorageSession))
                {
                    inUseStorageSessions.Remove(returnedStorageSession);
                }
                else
                {
                    throw new PBException("BUG: Removing unknown storage session from pool!");
                }

                readyStorageSessions.Enqueue(returnedStorageSession);
            }
        }

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes every session opened by the pool, including any still in use, but only on
        /// explicit disposal; the finalizer path closes nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    lock (storageSessionPoolLock)
                    {
                        int i = 0;
                        foreach (StorageSession storageSession in this.allOpenStorageSessions)
                        {
                            Logger.Instance.Verbose(string.Format("Closing storage session {0}", i));
                            storageSession.Close();
                            i++;
                        }
                    }
                }
            }
            disposed = true;
        }

        ~StorageSessionPool()
        {
            Dispose(false);
        }

        #endregion
    }
}
