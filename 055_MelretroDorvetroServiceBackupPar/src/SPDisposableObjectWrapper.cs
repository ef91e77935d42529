/*
 * Holds, for each thread, the one SPSite and SPWeb that the partial backup code works against, and
 * disposes of them when they are replaced, recycled or released. Assigning SPSite or SPWeb
 * disposes the previous reference first, so callers hand ownership to the wrapper. The recycle
 * methods dispose the site, web or list and reopen it by ID, which frees SharePoint memory during
 * long serialization runs. RecycleSPList relies on SPObjectFinder to find the list again in the
 * reopened web. DisposeSPObjects releases both references but leaves the wrapper usable, while
 * Dispose ends it for good.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Service.Backup.Partial.Backup;
using System;
using System.Linq;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    /// <summary>
    /// Manages all reference to disposable objects within the SharePoint object model
    /// </summary>
    /// <remarks>
    /// This class implements the singleton pattern, however the singleton instance
    /// is on a thread by thread basis
    /// </remarks>
    internal sealed class SPDisposableObjectWrapper : IDisposable
    {
        /// <summary>
        /// The instance for the current thread
        /// </summary>
        [ThreadStatic]
        private static SPDisposableObjectWrapper instance;

        /// <summary>
        /// Disposable object to SPSite
        /// </summary>
        private SPSite spSite;

        /// <summary>
        /// The disposable object to SPWeb
        /// </summary>
        private SPWeb spWeb;

        /// <summary>
        /// The snapshot site the current web was last reopened from
        /// </summary>
        private SPSite spSnapshotSite;

        /// <summary>
        /// Flag used to determined if this instance was disposed
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Gets an instance of the <see cref="SPDisposableObjectWrapper"/> class
        /// </summary>
        internal static SPDisposableObjectWrapper Instance
        {
            get
            {
                // No lock is needed because the backing field is ThreadStatic. Each thread sees
                // its own null and gets its own wrapper, so objects opened on one thread are never
                // handed to another through this property.
                if (instance == null)
                {
                    instance = new SPDisposableObjectWrapper();
                }

                // Once this thread's instance is disposed, the getter keeps returning it, so later
                // setters and recycle calls on this thread throw ObjectDisposedException.
                return instance;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SPDisposableObjectWrapper"/> class
        /// </summary>
        private SPDisposableObjectWrapper()
        {
        }

        /// <summary>
        /// Gets and sets the reference to <see cref="Microsoft.SharePoint.SPSite"/>
        /// </summary>
        internal SPSite SPSite
        {
            get
            {
                return spSite;
            }

            set
            {
                // Assigning after Dispose throws, even when the value is null.
                if (disposed)
                {
                    throw new System.ObjectDisposedException("This object has already been disposed!");
                }

                // Only dispose of the existing value if it's not null !
                if (spSite != null)
                {
                    // The old site is disposed before the new one is stored, so callers must not
                    // pass the object that is already held.
                    Logger.Instance.Verbose(string.Format("Disposing of SPSite: {0}", spSite.Url));
                    spSite.Dispose();
                }

                spSite = value;

                // Assigning null leaves no site held. The content database details are read only
                // for a real site.
                if (spSite != null)
                {
                    Logger.Instance.Verbose(string.Format("Current SPSite is now: {0}", spSite.Url));
                    Logger.Instance.Verbose(string.Format("SPSite {0} resides in content database {1} which is attached to farm: {2}", 
                        spSite.Url, spSite.ContentDatabase.Name, spSite.ContentDatabase.IsAttachedToFarm));
                }
                else
                {
                    Logger.Instance.Verbose("SPSite is currently null!");
                }
            }
        }

        /// <summary>
        /// Gets and sets the reference to <see cref="Microsoft.SharePoint.SPWeb"/>
        /// </summary>
        internal SPWeb SPWeb
        {
            get
            {
                return spWeb;
            }

            set
            {
                if (disposed)
                {
                    throw new System.ObjectDisposedException("This object has already been disposed!");
                }

                // Only dispose of the existing value if it's not null !
                if (spWeb != null)
                {
                    // Reached whenever the old web is non-null, including a web that no longer
                    // exists (whose name is not read).
                    if (spWeb.Exists)
                        Logger.Instance.Verbose(string.Format("Disposing of SPWeb: {0} ({1})", spWeb.Name, spWeb.ServerRelativeUrl));
                    spWeb.Dispose();
                }

                spWeb = value;

                // A null or nonexistent web is still stored; only the log message differs.
                if (spWeb != null && spWeb.Exists)
                {
                    Logger.Instance.Verbose(string.Format("SPWeb is now: {0} ({1})", spWeb.Name, spWeb.ServerRelativeUrl));
                }
                else
                {
                    Logger.Instance.Verbose("SPWeb is currently null or web does not exist");
                }
            }
        }

        /// <summary>
        /// Recycles the current <see cref="Microsoft.SharePoint.SPSite"/>.
        /// </summary>
        /// <remarks>
        /// This should be done periodically with serializing objects
        /// because the underlying SPSite will reach its max memory
        /// and throw an exception.  Disposing and recreating the reference
        /// allows memory used by the underlying object to be freed
        /// </remarks>
        internal void RecycleSPSite()
        {
            if (disposed)
            {
                throw new System.ObjectDisposedException("This object has already been disposed!");
            }

            // A site must already be held, because the ID to reopen comes from it.
            if (spSite == null)
            {
                throw new PBException("SPSite was never initialized");
            }

            // The ID is read before Dispose. The reopened SPSite is written straight into the
            // field, which skips the setter's disposal and logging.
            Guid id = spSite.ID;
            Logger.Instance.Verbose(string.Format("Recycling reference to SPSite: {0}", spSite.Url));
            
            spSite.Dispose();
            spSite = new SPSite(id);            
        }

        /// <summary>
        /// Recycles the current <see cref="Microsoft.SharePoint.SPWeb"/>.
        /// </summary>
        /// <remarks>
        /// This should be done periodically with serializing objects
        /// because the underlying SPWeb will reach its max memory
        /// and throw an exception.  Disposing and recreating the reference
        /// allows memory used by the underlying object to be freed
        /// </remarks>
        internal void RecycleSPWeb()
        {
            // Passes no snapshot manager, so the web is always reopened from the current site.
            RecycleSPWeb(null);
        }

        /// <summary>
        /// Recycles the current <see cref="Microsoft.SharePoint.SPWeb"/>.
        /// </summary>
        /// <remarks>
        /// This should be done periodically with serializing objects
        /// because the underlying SPWeb will reach its max memory
        /// and throw an exception.  Disposing and recreating the reference
        /// allows memory used by the underlying object to be freed
        /// </remarks>
        /// <param name="snapshotManager">The snapshot manager to be used to recycle the web (used to optimized recycling data from snapshots).</param>
        internal void RecycleSPWeb(ContentDatabaseSnapshotManager snapshotManager)
        {
            if (disposed)
            {
                throw new System.ObjectDisposedException("This object has already been disposed!");
            }

            // Both references must exist: the web's ID comes from spWeb, and the reopen falls back
            // to spSite.
            if (spSite == null)
            {
                throw new PBException("SPSite was never initialized");
            }

            if (spWeb == null)
            {
                throw new PBException("SPWeb was never initialized");
            }
            
            // The ID and template are captured before Dispose, because together they decide which
            // web is reopened and where from.
            Guid id = spWeb.ID;
            string webTemplate = spWeb.WebTemplate;

            if (snapshotManager != null)
            {
                Logger.Instance.Verbose(string.Format("Recycling reference to SPWeb (from snapshot): {0} ({1})", spWeb.Name, spWeb.ServerRelativeUrl));
            }
            else
            {
                Logger.Instance.Verbose(string.Format("Recycling reference to SPWeb: {0} ({1})", spWeb.Name, spWeb.ServerRelativeUrl));
            }
            
            spWeb.Dispose();

            if (spSnapshotSite != null)
            {
                spSnapshotSite.Dispose();
                spSnapshotSite = null;
            }

            // Reopening from the snapshot needs both a manager and a template that SPObjectHelper
            // accepts. For example, with a manager but an unsupported template, the web is
            // reopened from the live spSite.
            if (snapshotManager != null && SPObjectHelper.IsWebSiteSupportedFromSnapshot(webTemplate))
            {
                // The snapshot site is kept open while the web is in use and disposed on the
                // next recycle or release.
                spSnapshotSite = snapshotManager.GetSPSiteFromSnapshot();
                spWeb = spSnapshotSite.OpenWeb(id);
            }
            else
            {
                // The replacement goes straight into the field, which skips the setter's disposal
                // and logging.
                spWeb = spSite.OpenWeb(id);
            }
        }

        /// <summary>
        /// Recycles the current instance of a given <see cref="Microsoft.SharePoint.SPList"/>.
        /// </summary>
        /// <param name="spList">The SPList.</param>
        /// <remarks>
        /// This should be done periodically with serializing objects
        /// because the underlying SPList will reach its max memory
        /// and throw an exception.  Disposing and recreating the reference
        /// allows memory used by the underlying object to be freed
        /// </remarks>
        internal void RecycleSPList(ref SPList spList)
        {
            // Passes no snapshot manager, which leads to the plain web recycle.
            RecycleSPList(ref spList, null);
        }

        /// <summary>
        /// Recycles the current instance of a given <see cref="Microsoft.SharePoint.SPList"/>.
        /// </summary>
        /// <param name="spList">The SPList.</param>
        /// <param name="snapshotManager">The snapshot manager.</param>
        /// <remarks>
        /// This should be done periodically with serializing objects
        /// because the underlying SPList will reach its max memory
        /// and throw an exception.  Disposing and recreating the reference
        /// allows memory used by the underlying object to be freed
        /// </remarks>
        internal void RecycleSPList(ref SPList spList, ContentDatabaseSnapshotManager snapshotManager)
        {
            if (disposed)
            {
                throw new System.ObjectDisposedException("This object has already been disposed!");
            }

            // Required because the list is looked up again in the thread's web after that web is
            // reopened.
            if (spWeb == null)
            {
                throw new PBException("SPWeb was never initialized");
            }

            // The web is recycled first because GetSPList searches
            // SPDisposableObjectWrapper.Instance.SPWeb. That is this wrapper's web only when the
            // call runs on the thread that owns it.
            if (snapshotManager != null)
            {
                RecycleSPWeb(snapshotManager);
            }
            else
            {             
                RecycleSPWeb();
            }

            Logger.Instance.Verbose(string.Format("Recycling reference to SPList: {0}", spList.Title));                        
            // The caller's variable is replaced through the ref parameter with the list found by
            // ID in the reopened web. It becomes null if no list with that ID is found there.
            spList = SPObjectFinder.GetSPList(spList.ID);            
        }

        /// <summary>
        /// Disposes the SP objects.
        /// </summary>
        /// <remarks>
        /// Freeing memory on non managed objects is critical.
        /// These objects should be disposed using the methods
        /// below when there is no need to keep on stream processing.
        /// Each SPSite and SPWeb takes 240kb, and this memory is
        /// only freed on disposal.  This can potentially be a lot of memory
        /// that is unavailable for further use.
        /// This code performs any necessary cleanup to free memory
        /// used because of these objects not being disposed.
        /// </remarks>
        internal void DisposeSPObjects()
        {
            // The web is released before its site. Any failure is swallowed so cleanup never
            // throws, and after a failure the remaining fields may keep their old references.
            try
            {
                if (spWeb != null)
                {
                    Logger.Instance.Verbose(string.Format("Disposing of SPWeb: {0} ({1})", spWeb.Name, spWeb.ServerRelativeUrl));
                    spWeb.Dispose();
                    // Nulling the fields lets the setters and later calls skip the released
                    // objects instead of disposing them again.
                    spWeb = null;
                }

                if (spSnapshotSite != null)
                {
                    spSnapshotSite.Dispose();
                    spSnapshotSite = null;
                }

                if (spSite != null)
                {
                    Logger.Instance.Verbose(string.Format("Disposing of SPSite: {0}", spSite.Url));
                    spSite.Dispose();
                    spSite = null;
                }
            }
            catch
            {
                // can't do anything here
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Disposes of all encapsulated object references
        /// </summary>
        public void Dispose()
        {
            // Call the private Dispose(bool) helper and indicate 
            // that we are explicitly disposing
            this.Dispose(true);

            // Tell the garbage collector that the object doesn't require any
            // cleanup when collected since Dispose was called explicitly.
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Disposes of all encapsulated object references
        /// </summary>
        /// <param name="disposing">
        /// Whether or not encapsulated managed objects should be disposed of
        /// </param>
        private void Dispose(bool disposing)
        {
            // The disposed flag is set on every path, so a second Dispose does nothing further.
            if (!this.disposed)
            {
                // When called from the finalizer, disposing is false and the SharePoint objects
                // are not touched.
                if (disposing)
                {
                    // Dispose of objects
                    this.DisposeSPObjects();
                }
            }

            disposed = true;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="SPDisposableObjectWrapper"/> class
        /// </summary>
        ~SPDisposableObjectWrapper()
        {
            // Runs only if Dispose was never called, because Dispose suppresses finalization.
            this.Dispose(false);
        }     
    }
}
