/*
 * Deletes partial backup sets and mounted databases on a single BackgroundWorker, one batch at a
 * time. Run starts the worker with a batch when it is idle and otherwise appends the batch to
 * _QueueList. When a pass finishes, the completed handler takes everything queued meanwhile,
 * clears the queue and feeds it back through Run, so queued batches are handled in later passes.
 * _QueueList is the state shared between callers and the worker, and every access to it is made
 * under a lock on the list itself.
 */
using System.Collections.Generic;

namespace Melretro.Dorvetro.Service.Backup.Partial
{
    using Melretro.Dorvetro.Shared;
    using Melretro.Dorvetro.Shared.Helpers;
    using Melretro.Dorvetro.Shared.SQL;
    using System.ComponentModel;
    using System.Security.Principal;
    using System.Threading;

    sealed class DeleteOperationManager
    {
        static readonly string DeleteOperationThreadName = "DeleteOperationManager";

        /// <summary>
        /// Username value that marks a request as coming from automated grooming; the match uses
        /// string.Equals, which is ordinal and case-sensitive.
        /// </summary>
        static readonly string GROMMING_PROCESS_MSG = "Automated Data Grooming Job";

        internal static readonly DeleteOperationManager Instance = new DeleteOperationManager();

        private BackgroundWorker _WorkerDeleteOperation;
        private List<Melretro.Dorvetro.Shared.BackupSetRequest> _QueueList;

        private DeleteOperationManager()
        {
            _QueueList = new List<BackupSetRequest>();
            _WorkerDeleteOperation = new BackgroundWorker();
            _WorkerDeleteOperation.DoWork += new DoWorkEventHandler(WorkerDeleteOperation_DoWork);
            _WorkerDeleteOperation.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerDeleteOperation_RunWorkerCompleted);
        }

        /// <summary>
        /// The lock makes the IsBusy check and the queue append atomic with respect to the drain in
        /// the completed handler. Example: while a pass is running, two more batches of 3 and 2
        /// items arrive; the queue then holds 5 items, and all of them are deleted together in the
        /// next pass.
        /// </summary>
        public void Run(List<Melretro.Dorvetro.Shared.BackupSetRequest> items)
        {
            VerifyThreadName();

            lock (_QueueList)
            {
                if (!_WorkerDeleteOperation.IsBusy)
                {
                    _WorkerDeleteOperation.RunWorkerAsync(items);
                }
                else
                {
                    Logger.Instance.Debug(string.Format("Worker is busy, adding {0} items to queue list.", items.Count));
                    _QueueList.AddRange(items);
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread. Each request is handled alone: a failure is logged with its
        /// BackupSetGuid and the remaining requests continue. A request of neither handled type is
        /// skipped without a log entry.
        /// </summary>
        void WorkerDeleteOperation_DoWork(object sender, DoWorkEventArgs e)
        {
            VerifyThreadName();

            Logger.Instance.Debug("Deleting operation(s) from disk");

            var operationsToDelete = e.Argument as List<Melretro.Dorvetro.Shared.BackupSetRequest>;
            foreach (var toDelete in operationsToDelete)
            {
                try
                {
                    if (toDelete is Melretro.Dorvetro.Shared.Partial.PartialBackupSetRequest)
                    {
                        var toDeletePartialBackup = toDelete as Melretro.Dorvetro.Shared.Partial.PartialBackupSetRequest;
                        var isGroomingProccess = toDeletePartialBackup.Username.Equals(GROMMING_PROCESS_MSG);
                        //isGroomingProccess == false we don't need check permition, because we can delete the backup set normaly.
                        DeletePartialBackupSetOperation(toDeletePartialBackup, isGroomingProccess);
                    }
                    if (toDelete is MountBackupRequest)
                    {
                        var toDeleteMount = toDelete as MountBackupRequest;
                        DeleteMountOperation(toDeleteMount);
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Instance.Warn(string.Format("Deleting operation {0} failed: {1}", toDelete.BackupSetGuid, ex));
                }
            }
        }

        void WorkerDeleteOperation_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            VerifyThreadName();

            // Set only by an exception that escapes DoWork, since per-item errors are already
            // caught there.
            if (e.Error != null)
            {
                Logger.Instance.Warn(string.Format("Delete operation from disk failed: {0}", e.Error));
            }

            List<BackupSetRequest> continueList = new List<BackupSetRequest>();
            // The queue is copied and cleared under the lock, then resubmitted outside it; an
            // empty queue ends the chain of passes.
            lock (_QueueList)
            {
                continueList.AddRange(_QueueList);
                _QueueList.Clear();
            }

            if (continueList.Count > 0)
            {
                Logger.Instance.Debug(string.Format("Queue list has {0} items, it will continue deleting...", continueList.Count));
                Run(continueList);
            }
            else
            {
                Logger.Instance.Debug("Delete operation from disk finished");
            }
        }

        static void DeleteMountOperation(MountBackupRequest mountoperationToDelete)
        {
            Logger.Instance.Debug(string.Format("Deleting mount operation {0}", mountoperationToDelete.BackupSetGuid));

            // Removes the mounted database first, passing DetachMountedDatabase through to choose
            // how, and then deletes its staging files.
            SQLHelper.DeleteMountedDatabase(
                mountoperationToDelete.SqlConnectionString,
                mountoperationToDelete.DbName,
                mountoperationToDelete.DetachMountedDatabase);

            SharedHelper.DeleteStagingFiles(mountoperationToDelete.StagingPath, string.Empty);
        }

        static void DeletePartialBackupSetOperation(Melretro.Dorvetro.Shared.Partial.PartialBackupSetRequest toDelete, bool isGroomingProccess)
        {
            Logger.Instance.Debug(string.Format("Deleting backup set {0}", toDelete.BackupSetGuid));

            string errorMsg = string.Format("Cannot delete backup set {0}, directory {1} located at {2} because of: ",
                toDelete.BackupSetGuid,
                toDelete.BackupSetDirectoryName,
                toDelete.BackupSetRoot);

            // FileNotFoundError is logged only at debug level and AuthorizationError as a warning;
            // any other result is not logged here.
            var deleteBackupSetMessage = PartialBackupSetHelper.DeletePartialBackupSet(toDelete, isGroomingProccess);
            if (deleteBackupSetMessage == DeleteBackupSetMessage.FileNotFoundError)
            {
                Logger.Instance.Debug(errorMsg + "The directory/file was not found.");
            }
            else if (deleteBackupSetMessage == DeleteBackupSetMessage.AuthorizationError)
            {
                Logger.Instance.Warn(errorMsg + "Authorization failed for directory/file.");
            }
        }

        /// <summary>
        /// Names the current thread only when it has no name yet, because a thread's Name can be
        /// assigned only once. Log entries from the worker thread then carry this name.
        /// </summary>
        void VerifyThreadName()
        {
            if (string.IsNullOrEmpty(Thread.CurrentThread.Name))
            {
                Thread.CurrentThread.Name = DeleteOperationThreadName;
            }
        }
    }
}
