/*
 * Processes queued OperationConfig items one at a time. ProcessItem picks a protection provider
 * based on the config's runtime type, has the provider create an Operation, runs it through
 * OperationRunner on a new thread, and polls once a second until the operation reports it has been
 * processed. The status moves from Pending to InProgress to Completed. When any step throws, a
 * retry count kept for each OperationGuid decides whether to re-enqueue the config or mark it
 * Error, and the exception is rethrown either way.
 */
using Melretro.Dorvetro.Service.Management.Queues;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Queue;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Backup.VSS;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Melretro.Dorvetro.Service.Backup.Service
{
    public class BackupOperationsQueue : QueueProcessor<OperationConfig>
    {
        /// <summary>
        /// Counts how many times each operation has been re-enqueued after a failure; every access
        /// locks on this dictionary.
        /// </summary>
        private Dictionary<Guid, Int32> OperationReQueueList = new Dictionary<Guid, int>();

        public Thread QueueMonitorThread { get; private set; }

        public BackupOperationsQueue() : base(BackupServer.StopHandle, new ProcessingOperationQueue()) { }

        /// <summary>
        /// Removes every queued config whose OperationGuid matches and returns the result of the
        /// underlying queue's Remove.
        /// </summary>
        public bool Remove(Guid opGuid)
        {
            return _Queue.Remove(operation => operation.OperationGuid == opGuid);
        }

        protected override void ProcessItem(OperationConfig operationConfig)
        {
            try
            {
                Logger.Instance.Verbose("Start Process an OperationConfig");

                operationConfig.StatusCode = OperationStatusCode.Pending;

                ISPProtectionProvider spProtectionProvider;
                bool runAsThread = false;
                // Only VSS operations set runAsThread to true, and that flag is passed to
                // OperationRunner.
                if (operationConfig is VssOperationConfig)
                {
                    spProtectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.VssApiAndSqlIntegration);
                    runAsThread = true;
                }
                else if (operationConfig is PartialOperationConfig)
                {
                    spProtectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.DbSnapper);
                }
                else if (operationConfig is CdbMountOperationConfig)
                {
                    spProtectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.CdbMountAndAttach);
                }
                else if (operationConfig is CdbPartialRestoreOperationConfig)
                {
                    spProtectionProvider = SPProtectionProviderManager.GetProtectionProvider(SPProtectionProviderType.CdbPartialRestore);
                }
                else
                {
                    // The NotImplementedException thrown next still goes through the retry logic
                    // in the catch block, so the Error set here is overwritten with InProgress and
                    // the config is re-enqueued until the retry limit is reached.
                    operationConfig.StatusCode = OperationStatusCode.Error;
                    Logger.Instance.Verbose("Is not a recognized operation");
                    throw new NotImplementedException("Not a recognized operation config type");
                }

                Operation operation = spProtectionProvider.CreateOperation(operationConfig);
                OperationRunner runner = new OperationRunner(operation, runAsThread);
                var task = new Thread(runner.Run);
                task.Start();

                // If the operation has already been processed before the first check, the loop
                // body never runs and the status goes straight from Pending to Completed.
                while (!operation.ProcessedThroughOperationManager)
                {
                    Logger.Instance.Verbose("Process continue in work");
                    operationConfig.StatusCode = OperationStatusCode.InProgress;
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
                operationConfig.StatusCode = OperationStatusCode.Completed;
            }
            catch (Exception ex)
            {
                lock (OperationReQueueList)
                {
                    // Example trace: the first failure adds the GUID with a count of 1 and
                    // re-enqueues. The second and third failures find a count of 1 and then 2,
                    // which is below 3, so they raise it to 2 and then 3 and re-enqueue. The
                    // fourth failure finds 3, sets Error and removes the entry, for four attempts
                    // in all.
                    if (OperationReQueueList.ContainsKey(operationConfig.OperationGuid))
                    {
                        if (OperationReQueueList[operationConfig.OperationGuid] < 3)
                        {
                            Logger.Instance.Verbose("ReQueue Operation");
                            operationConfig.StatusCode = OperationStatusCode.InProgress;
                            OperationReQueueList[operationConfig.OperationGuid] += 1;
                            Enqueue(operationConfig);
                        }
                        else
                        {
                            Logger.Instance.Verbose("Error operation, Remove from Queue");
                            operationConfig.StatusCode = OperationStatusCode.Error;
                            OperationReQueueList.Remove(operationConfig.OperationGuid);
                        }
                    }
                    else
                    {
                        operationConfig.StatusCode = OperationStatusCode.InProgress;
                        OperationReQueueList.Add(operationConfig.OperationGuid, 1);
                        Enqueue(operationConfig);
                    }
                }

                Logger.Instance.Error(ex);
                Logger.Instance.Verbose(ex.Message);
                // A plain throw rethrows the original exception with its stack trace, after any
                // re-enqueue has already happened.
                throw;
            }
        }

        /// <summary>
        /// Runs ProcessItem on the caller's thread, so the caller blocks until the operation
        /// completes or the exception propagates.
        /// </summary>
        internal void processItemWorker(OperationConfig operationConfig)
        {
            ProcessItem(operationConfig);
        }
    }
}
