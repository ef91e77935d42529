/*
 * Keeps statuses for one management service in a binary cache file so they survive while that
 * service cannot take them. The file, named after the service inside statusCacheDir, is opened on
 * first use and held open, and each call appends records under one lock. RemoveCacheFile closes
 * and deletes the file; Dispose only closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Status;

namespace Melretro.Dorvetro.Service.Backup.Status
{
    internal sealed class StatusCacher: IDisposable
    {
        private readonly string managementServiceName;
        private int managementServiceTcpPort;
        private readonly string statusCacheDir;
        private readonly object cacheFileLock = new object();
        private FileStream cacheFile;
        private bool disposed;

        public StatusCacher(string managementServiceName, int managementServiceTcpPort, string statusCacheDir)
        {
            this.managementServiceName = managementServiceName;
            this.managementServiceTcpPort = managementServiceTcpPort;
            this.statusCacheDir = statusCacheDir;
        }

        internal FileStream CacheFile
        {
            get
            {
                if (cacheFile == null)
                {
                    CreateCacheFile();
                }
                return cacheFile;
            }
        }

        /// <summary>
        /// Each status is written as a false marker followed by the status itself, so statuses s1
        /// and s2 append false, s1, false, s2 after the existing contents; an empty list still
        /// creates or opens the file but appends nothing.
        /// </summary>
        internal void CacheStatuses(List<OperationStatus> statuses)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().ToString());
            }

            var serializer = new BinaryFormatter();
            
            lock (cacheFileLock)
            {
                CreateCacheFile();

                // A stream opened on an existing file starts at position zero, so without this
                // seek new records would overwrite earlier ones.
                cacheFile.Seek(0, SeekOrigin.End);
                
                foreach (OperationStatus status in statuses)
                {
                    serializer.Serialize(cacheFile, false);
                    serializer.Serialize(cacheFile, status);
                }

                cacheFile.Flush();
            }
        }

        private void CreateCacheFile()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().ToString());
            }

            lock (cacheFileLock)
            {
                if (cacheFile == null)
                {
                    // OpenOrCreate keeps records left from an earlier run, and FileShare.Read lets
                    // other readers open the file while this stream holds it.
                    cacheFile = new FileStream(BuildStatusCacheFileName(), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                }
            }
        }

        /// <summary>
        /// Only a file this instance has opened is deleted; with no open stream the call does
        /// nothing even if a file exists. Close or delete failures are logged and rethrown, and
        /// because the field is cleared first, a failed delete leaves the file to be reopened and
        /// appended to on the next write.
        /// </summary>
        internal void RemoveCacheFile()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().ToString());
            }

            lock (cacheFileLock)
            {
                try
                {
                    if (cacheFile != null)
                    {
                        cacheFile.Close();
                        cacheFile = null;                        
                        File.Delete(BuildStatusCacheFileName());
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(string.Format("Cache file could not be closed or deleted for the following reason: {0}", e.Message));
                    Logger.Instance.Debug(e);
                    throw;
                }
            }
        }

        internal bool CacheFileExists()
        {
            return File.Exists(BuildStatusCacheFileName());
        }

        /// <summary>
        /// Creates statusCacheDir if it is missing, then names the file after the management
        /// service; a service named srv01 gives DorvetroStatusCache-srv01.tmp.
        /// </summary>
        private string BuildStatusCacheFileName()
        {
            if (!Directory.Exists(statusCacheDir))
            {
                Directory.CreateDirectory(statusCacheDir);
            }

            return Path.Combine(statusCacheDir, string.Format("DorvetroStatusCache-{0}.tmp", managementServiceName));
        }

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the stream only on explicit disposal and never deletes the file, so cached
        /// statuses stay on disk for a later run.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    lock (cacheFileLock)
                    {
                        if (cacheFile != null)
                        {
                            cacheFile.Close();
                        }
                    }
                }
            }
            disposed = true;
        }

        ~StatusCacher()
        {
            Dispose(false);
        }
        #endregion
    }
}
