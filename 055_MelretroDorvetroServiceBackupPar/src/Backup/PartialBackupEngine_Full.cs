/*
 * Backs up the web currently in the wrapper for a full backup. It builds and writes the full and
 * lightweight catalogs, adds the index documents and backs up the web's lists, either inline or on
 * worker threads. It then recurses into each valid subweb, pointing the wrapper at each child in
 * turn. If cataloging the root web fails, the result is a warning and a skip. A failure in a
 * subweb is rethrown and caught by the parent's per-child loop, which logs it and moves on to the
 * next sibling.
 */
using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers;
using Melretro.Dorvetro.Service.Backup.Partial.StorageOperations;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.SPWrappers.BackupSet;
using Microsoft.SharePoint;

namespace Melretro.Dorvetro.Service.Backup.Partial.Backup
{
    internal sealed partial class PartialBackupEngine
    {
        /// <summary>
        /// This method expects SPDisposableObjectWrapper.Instance.SPWeb to be the web being backed
        /// up, and it leaves the wrapper pointing at whichever descendant it visited last.
        /// </summary>
        private void BackupWebSiteFull(InternalPBWeb parentInternalPBWeb, string allParentIds)
        {
            // Local time, converted to UTC later for the change check on this web only.
            DateTime startDateTime = DateTime.Now;

            InternalPBWeb internalPBWeb;
            BackupSetPBWeb backupSetPBWeb;
            try
            {
                Logger.Instance.Verbose($"Constructing full catalog for web site {SPDisposableObjectWrapper.Instance.SPWeb.Name} ({SPDisposableObjectWrapper.Instance.SPWeb.ID})...");
                internalPBWeb = new InternalPBWeb(parentInternalPBWeb, OperationMessages);

                Logger.Instance.Verbose($"Processing folder/file hierarchy for web site {internalPBWeb.Name} ({internalPBWeb.Id})...");
                // Walks the web's folder and file tree before the lightweight catalog is built
                // from the result.
                internalPBWeb.ProcessFolderHierarchy(this);

                Logger.Instance.Verbose($"Constructing lightweight catalog for web site {internalPBWeb.Name} ({internalPBWeb.Id})...");

                backupSetPBWeb = BackupSetPBObjectFactory.ConstructBackupSetPBWeb(internalPBWeb, SPSecurityHelper.GetSiteAdmins(SPDisposableObjectWrapper.Instance.SPWeb),
                    SPSecurityHelper.GetWebAdmins(SPDisposableObjectWrapper.Instance.SPWeb));

                Logger.Instance.Verbose($"Writing full catalog for web site {internalPBWeb.Name} ({internalPBWeb.Id})...");

                //FIRST serialize the InternalPBWeb
                PartialBackupSetHelper.WriteCatalogFile(this, StorageSession, internalPBWeb);

                Logger.Instance.Verbose($"Writing lightweight catalog for web site {internalPBWeb.Name} ({internalPBWeb.Id})...");

                //SECOND serialize the BackupSetPBWeb since it PIGGY-BANKS on the internal web's last updated time.
                PartialBackupSetHelper.WriteCatalogFile(this, StorageSession, backupSetPBWeb);

                Logger.Instance.Verbose($"Building search index for web site {internalPBWeb.Name} ({internalPBWeb.Id})...");
                // Uses the parent chain as passed in, before this web's own ID is appended below,
                // along with the parent's absolute URL.
                backupSetPBWeb.AddIndexDocuments(indexWriter, BackupConfig.OperationBackupSetGuid, null, allParentIds,
                    internalPBWeb.GetAbsoluteParentUrl());
            }
            catch (Exception ex)
            {
                // A null parent means this is the top web of the walk, so the error becomes a
                // warning and the web and its subwebs are skipped.
                if (parentInternalPBWeb == null)
                {
                    string message = string.Format(ErrorMessages._1310030, SPDisposableObjectWrapper.Instance.SPWeb.Title, SPDisposableObjectWrapper.Instance.SPWeb.ID, ex.Message);
                    OperationMessages.Add(new OperationMessage(1310030, message, OperationMessageLevel.Warning));
                    Logger.Instance.Debug(message);
                    return;
                }

                //This exception was raised by a subweb so don't eat the exception.
                //This will allow the root web to error and the entire site collection will be skipped
                throw;
            }

            // From here on, the chain includes this web's ID, so its lists and subwebs inherit it.
            allParentIds = backupSetPBWeb.AddParentId(allParentIds);

            BackupLists(internalPBWeb, backupSetPBWeb, allParentIds);

            // Placed before the subweb loop because the loop reassigns the wrapper's SPWeb, which
            // this check reads.
            if (BackupConfig.LockType != SiteCollectionLockType.NoLocking && !BackupConfig.ChangesDuringBackup)
            {
                if (DidWebChangeDuringTimespan(startDateTime.ToUniversalTime(), DateTime.UtcNow))
                {
                    BackupConfig.ChangesDuringBackup = true;
                }
            }

            // Counted only for webs whose catalogs were written, not for webs skipped with a
            // warning.
            OperationConfig.ProcessedWebs++;

            //keep track of webs that are defunct, that way we can remove child webs from the tree's.
            List<Guid> childWebsToDelete = new List<Guid>();

            foreach (SPWeb web in SPDisposableObjectWrapper.Instance.SPWeb.Webs)
            {
                try
                {
                    // Set before the validity test and before recursing, since both the check and
                    // the child walk read the wrapper.
                    SPDisposableObjectWrapper.Instance.SPWeb = web;
                    if (!SPObjectHelper.IsWebSiteValid(web))
                    {
                        string webName = "(unknown)";

                        try
                        {
                            webName = web.Name;
                        }
                        catch
                        {
                        }

                        string message = string.Format(ErrorMessages._1310027, webName);
                        OperationMessages.Add(new OperationMessage(1310027, message, OperationMessageLevel.Warning));
                        Logger.Instance.Debug(message);
                        continue;
                    }

                    BackupWebSiteFull(internalPBWeb, allParentIds);

                }
                catch (Exception ex)
                {
                    // Catches failures rethrown from the child's own walk, so one bad subweb does
                    // not stop its siblings.
                    string message = string.Format(ErrorMessages._1310030, web.Title, web.ID, ex.Message);
                    OperationMessages.Add(new OperationMessage(1310030, message, OperationMessageLevel.Warning));
                    Logger.Instance.Debug(message);
                }

            }

            //remove the bogus webs from the Web tree, cleaning up defunct (but not deleted from bag) webs.
            foreach (Guid guid in childWebsToDelete)
            {
                internalPBWeb.Webs.Remove(guid);
                internalPBWeb.AllSubwebsCount--; //also handles the case of a nested web tree.
            }
        }

        /// <summary>
        /// Creates one MultiThreadedListBackup per list, with no differential change maps. When
        /// NumListBackupThreads is 1, lists run one after another on this thread. Otherwise each
        /// list starts a background thread, and when the running count reaches the limit the loop
        /// polls Join with a 1 ms wait until one thread finishes. For example, with a limit of 3
        /// and 5 lists, at most 3 run at once. A limit of 0 never matches the count, so every list
        /// gets its own thread at once, and a negative limit makes the List constructor throw.
        /// </summary>
        private void BackupLists(InternalPBWeb internalPBWeb, BackupSetPBWeb backupSetPBWeb, string allParentIds)
        {
            // Workers record lists they removed in this thread-safe collection while they run.
            var removedListsDuringDifferential = new System.Collections.Generic.SynchronizedCollection<Guid>();

            int maxThreads = BackupServer.Instance.ServiceConfig.NumListBackupThreads;

            if (maxThreads == 1)
            {
                foreach (Guid id in internalPBWeb.Lists)
                {
                    var multiThreadedListBackup = new MultiThreadedListBackup(this, internalPBWeb, backupSetPBWeb, id,
                        removedListsDuringDifferential, allParentIds, null, null);
                    multiThreadedListBackup.BackupListFull();
                }
            }
            else
            {
                var threads = new List<System.Threading.Thread>(maxThreads);

                foreach (Guid id in internalPBWeb.Lists)
                {
                    var multiThreadedListBackup = new MultiThreadedListBackup(this, internalPBWeb, backupSetPBWeb, id,
                        removedListsDuringDifferential, allParentIds, null, null);

                    var listThread = new System.Threading.Thread(multiThreadedListBackup.BackupListFull) { IsBackground = true };
                    listThread.Start();
                    threads.Add(listThread);

                    if (threads.Count == maxThreads)
                    {
                        bool isThreadFinished = false;

                        while (!isThreadFinished)
                        {
                            for (int i = 0; i < threads.Count; i++)
                            {
                                if (threads[i].Join(TimeSpan.FromMilliseconds(1)))
                                {
                                    threads.RemoveAt(i);
                                    isThreadFinished = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Waits for every remaining thread before the removals below.
                foreach (var thread in threads)
                {
                    thread.Join();
                }
            }

            foreach (Guid id in removedListsDuringDifferential)
            {
                // Removes the recorded lists from the full catalog only after all workers have
                // finished.
                internalPBWeb.Lists.Remove(id);
            }
        }
    }
}
