/*
 * Lets site collections be read from a point-in-time copy of their content database instead of the
 * live one. For the site currently held by SPDisposableObjectWrapper, it creates one database
 * snapshot per content database and opens it as an unattached content database. It then returns
 * the site collection found there at the same server-relative URL. Snapshots are cached per
 * content database, so several site collections in one database share a snapshot, and all are
 * deleted together when the manager is disposed or closed. Callers check
 * ContentDatabaseSupportsSnapshots first, since GetSPSiteFromSnapshot throws for a database that
 * cannot be snapshotted.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Backup;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
    internal sealed class ContentDatabaseSnapshotManager: IDisposable
    {
        /// <summary>
        /// Keeps track of content databases to related database snapshot and snapshot content database.
        /// When the manager is disposed the created database snapshots are deleted.
        /// </summary>
        private readonly Dictionary<SPContentDatabase, UnattachedContentDatabaseSnapshotMapping> databaseSnapshots = new Dictionary<SPContentDatabase, UnattachedContentDatabaseSnapshotMapping>();
        /// <summary>
        /// Ids of content databases already reported as lacking snapshot support, so the warning is
        /// added and logged only once per database for the life of the manager.
        /// </summary>
        private readonly IList<Guid> contentDatabasesThatDoNotSupportSnapshots = new List<Guid>();
        private bool disposed;


        /// <summary>
        /// Keeps the snapshot, which is what Dispose deletes, together with the unattached content
        /// database opened on its connection string, which is where sites are read from.
        /// </summary>
        internal sealed class UnattachedContentDatabaseSnapshotMapping
        {
            private readonly SPContentDatabase snapshotContentDatabase;
            private readonly SPDatabaseSnapshot databaseSnapshot;


            internal SPContentDatabase SnapshotContentDatabase
            {
                get { return snapshotContentDatabase; }
            }
            internal SPDatabaseSnapshot DatabaseSnapshot
            {
                get { return databaseSnapshot; }
            }


            internal UnattachedContentDatabaseSnapshotMapping(SPContentDatabase snapshotContentDatabase, SPDatabaseSnapshot databaseSnapshot)
            {
                this.snapshotContentDatabase = snapshotContentDatabase;
                this.databaseSnapshot = databaseSnapshot;
            }
        }

        /// <summary>
        /// Checks if a content database supports snapshots.
        /// Only SQL Enterprise supports snapshots.
        /// </summary>
        /// <param name="operationMessages">The list of operation messages to which new warnings will be appended if the content database does not support snapshots</param>
        /// <returns>
        /// true if the content database supports snapshots;
        /// false otherwise.
        /// </returns>
        internal bool ContentDatabaseSupportsSnapshots(IList<OperationMessage> operationMessages)
        {
            // Always checks the content database of the site currently held by
            // SPDisposableObjectWrapper, not a database passed in by the caller.
            SPContentDatabase contentDatabase = SPDisposableObjectWrapper.Instance.SPSite.ContentDatabase;
            if (!contentDatabase.Snapshots.IsSnapshotSupported)
            {
                // Repeat calls for the same database still return false but add no further
                // message.
                if (!contentDatabasesThatDoNotSupportSnapshots.Contains(contentDatabase.Id))
                {
                    contentDatabasesThatDoNotSupportSnapshots.Add(contentDatabase.Id);
                    string message = String.Format(ErrorMessages._1210007, contentDatabase.Name);
                    operationMessages.Add(new OperationMessage(1210007, message, OperationMessageLevel.Warning));
                    Logger.Instance.Warn(message);
                }

                return false;
            }
            else
            {
                Logger.Instance.Debug(string.Format("Content database {0} supports snapshots; using snapshot content database for backup", contentDatabase.Name));
                return true;
            }
        }
        /// <summary>
        /// Takes a snapshot of a SPSite content database and returns the snapshot version of the provided SPSite
        /// </summary>
        /// <remarks>
        /// Since we snapshot at the content database, we must cache snapshots by their content databases.
        /// Content databases keep track of their snapshots so calling CreateSnapshot twice on one content
        /// database will result in an error since the content database already has a snapshot.
        /// </remarks>
        internal SPSite GetSPSiteFromSnapshot()
        {
            SPContentDatabase contentDatabase = SPDisposableObjectWrapper.Instance.SPSite.ContentDatabase;
            // siteUrl is taken from the live site and reused to find the same site collection
            // inside the snapshot.
            string siteUrl = SPDisposableObjectWrapper.Instance.SPSite.ServerRelativeUrl;
            if (!contentDatabase.Snapshots.IsSnapshotSupported)
            {
                throw new PBException(string.Format("Content database {0} does not support snapshot!", contentDatabase.Name));
            }

            //determine the unattached snapshot content database for this content database
            //we use the snapshot content database to extract the live snapshot version of our SPSite
            SPContentDatabase snapshotContentDatabase;
            // The cache lookup relies on the equality SPContentDatabase provides, whereas the
            // warning list compares Id values.
            if (databaseSnapshots.ContainsKey(contentDatabase))
            {
                snapshotContentDatabase = databaseSnapshots[contentDatabase].SnapshotContentDatabase;
            }
            else
            {
                SPDatabaseSnapshot snapshot;
                try
                {
                    // Errors from both creation steps are rethrown as PBException naming the
                    // database and the site, with the original exception kept as the inner
                    // exception.
                    snapshot = contentDatabase.Snapshots.CreateSnapshot();
                }
                catch (Exception ex)
                {
                    throw new PBException(String.Format("Could not snapshot content database {0} which contains site collection {1} because of: {2}", contentDatabase.Name, siteUrl, ex.Message), ex);
                }

                try
                {
                    snapshotContentDatabase = SPContentDatabase.CreateUnattachedContentDatabase(snapshot.ConnectionString);
                }
                catch (Exception ex)
                {
                    try
                    {
                        snapshot.Delete();
                    }
                    catch (Exception deleteEx)
                    {
                        Logger.Instance.Warn(String.Format("Could not delete database snapshot {0} for content database {1} because of: {2}", snapshot.Name, contentDatabase.Name, deleteEx.Message));
                    }
                    throw new PBException(String.Format("Could not create unattached content database from snapshot for content database {0} which contains site collection {1} because of: {2}", contentDatabase.Name, siteUrl, ex.Message), ex);
                }

                // The mapping is added only after both the snapshot and the unattached database
                // have been created.
                databaseSnapshots.Add(contentDatabase, new UnattachedContentDatabaseSnapshotMapping(snapshotContentDatabase, snapshot));
            }

            //get the live snapshot version of the SPSite from our live snapshot content database
            SPSite sharePointObject = snapshotContentDatabase.Sites[siteUrl];
            // A site missing from the snapshot is treated as an error rather than falling back to
            // the live site.
            if (sharePointObject != null)
            {
                return sharePointObject;
            }
            else
            {
                throw new PBException(String.Format("Could not find site {0} in snapshot database {1}", siteUrl, contentDatabase.Name));
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Deletes every cached snapshot. If a delete throws, the remaining snapshots are still
        /// deleted, the first error is thrown afterwards and disposed stays false.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    PBException firstError = null;
                    foreach (KeyValuePair<SPContentDatabase, UnattachedContentDatabaseSnapshotMapping> snapshotMapping in databaseSnapshots)
                    {
                        UnattachedContentDatabaseSnapshotMapping snapshotMappingValue = snapshotMapping.Value;

                        try
                        {
                            snapshotMappingValue.DatabaseSnapshot.Delete();
                        }
                        catch (Exception ex)
                        {
                            // The message names the unattached content database, not the live one
                            // the snapshot was taken of.
                            if (firstError == null)
                            {
                                firstError = new PBException(String.Format("Could not delete database snapshot {0} for content database {1} because of: {2}", snapshotMappingValue.DatabaseSnapshot.Name, snapshotMappingValue.SnapshotContentDatabase.Name, ex.Message), ex);
                            }
                        }
                    }
                    if (firstError != null)
                    {
                        throw firstError;
                    }
                }

                disposed = true;
            }
        }
        /// <summary>
        /// Passes false, so nothing is deleted from the finalizer. Snapshots are removed only by an
        /// explicit Dispose or Close.
        /// </summary>
        ~ContentDatabaseSnapshotManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// Behaves exactly like Dispose.
        /// </summary>
        public void Close()
        {
            Dispose();
        }
    }

}
