using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Log;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Service.Backup
{
    /// <summary>
    /// This class will manage the backup operations in the backup operation queue
    /// </summary>
    internal sealed class OperationManager
    {

        private static readonly OperationManager instance = new OperationManager();
        private static readonly object queueLock = new object();

        private readonly List<Operation> executingOperations;
        private bool shutdown;

        private readonly List<OperationCompleteNotification> operationCompleteNotifications = new List<OperationCompleteNotification>();
        private readonly object operationCompleteNotificationLock = new object();
        private BackupServiceConfig pendingServiceConfig;

        private sealed class OperationCompleteNotification
        {
            internal OperationCompleteNotification(Guid operationGuid, EventWaitHandle waitHandle)
            {
                this.OperationGuid = operationGuid;
                this.WaitHandle = waitHandle;
            }

            public Guid OperationGuid { get; private set; }
            public bool Successful { get; set; }
            public EventWaitHandle WaitHandle { get; private set; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private OperationManager()
        {
            this.executingOperations = new List<Operation>();
        }

        internal static OperationManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// True while any operation is executing.
        /// </summary>
        internal bool IsBusy
        {
            get { lock (queueLock) return executingOperations.Count > 0; }
        }

        /// <summary>
        /// Returns true if the backup service is currently working on the maximum number of concurrent operations.
        /// </summary>
        /// <returns></returns>
        internal bool IsAtConcurrentOperationLimit()
        {
            lock (queueLock)
            {
                return executingOperations.Count >= BackupServer.Instance.ServiceConfig.MaxNumberConcurrentOperations;
            }
        }
        
        /// <summary>
        /// Registers the operation as executing; throws if the backup service is already working on the maximum number of concurrent operations
        /// </summary>
        /// <param name="newOperation"></param>
        /// <param name="isVssOperation">true if the specified operation is a VSS type operation</param>
        internal void ExecuteOperation(Operation newOperation, bool isVssOperation = false)
        {
            lock (queueLock)
            {
                try
                {
                    if (IsAtConcurrentOperationLimit() && (!isVssOperation || !IsAllowedForMultipleExecutions(newOperation.OperationConfig.RequestExecutionGuid)))
                    {
                        throw new PBException(string.Format("Maximum number of operations ({0}) currently executing in backup service; enqueueing this operation ({1})", executingOperations.Count, newOperation.OperationConfig.OperationGuid));
                    }

                    if (shutdown)
                    {
                        // flag the operation to abort immediately for graceful shutdown
                        newOperation.Abort = true;
                    }

                    Logger.Instance.Debug(string.Format("OperationManager: Executing operation {0}", newOperation.OperationConfig.OperationGuid));

                    executingOperations.Add(newOperation);
                }
                finally
                {
                    newOperation.ProcessedThroughOperationManager = true;
                }
            }
        }

        /// <summary>
        /// Remove a finished operation from the queue
        /// </summary>
        /// <param name="completedOperation"></param>
        internal void CompleteOperation(Operation completedOperation)
        {
            lock (queueLock)
            {
                Logger.Instance.Debug(string.Format("OperationManager: Operation {0} is complete", completedOperation.OperationConfig.OperationGuid));

                executingOperations.Remove(completedOperation);
                
                BackupServer.Instance.BackupOperationsQueue.Flush();

                if (executingOperations.Count == 0)
                {
                    Logger.Instance.Debug("OperationManager: No operations in queue");

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    
                    // force some garbage collection
                    GC.Collect();

                    // apply any pending service config updates
                    if (pendingServiceConfig != null)
                    {
                        BackupServer.Instance.ServiceConfig = pendingServiceConfig;
                        Logger.Instance.Info(SharedResources.EventLogBackupServiceConfigChanged);
                        pendingServiceConfig = null;
                    }
                }
            }
        }

        /// <summary>
        /// Find an operation in the queue (or currently running) by its ID.
        /// </summary>
        /// <param name="operationGuid"></param>
        /// <returns></returns>
        internal Operation FindOperation(Guid operationGuid)
        {
            lock (queueLock)
            {
                foreach (var executingOperation in executingOperations)
                {
                    if (executingOperation.OperationConfig.OperationGuid.Equals(operationGuid))
                    {
                        return executingOperation;
                    }
                }
            }
            return null;
        }

        internal void AddWaitingOperation(Guid waitForOperationGuid)
        {
            var waitHandle = new ManualResetEvent(false);
            var operationCompleteNotification = new OperationCompleteNotification(waitForOperationGuid, waitHandle);
            lock (operationCompleteNotificationLock)
            {
                operationCompleteNotifications.Add(operationCompleteNotification);
            }
        }

        internal bool WaitForOperationCompleteNotification(Guid waitingOperationGuid, Guid waitForOperationGuid, string remoteServer)
        {
            Logger.Instance.Debug(string.Format("OperationManager: Operation {0} is waiting for operation {1} executing on remote server {2} to complete before continuing.", waitingOperationGuid, waitForOperationGuid, remoteServer));

            OperationCompleteNotification operationCompleteNotification;
            
            lock (operationCompleteNotificationLock)
            {
                operationCompleteNotification = operationCompleteNotifications.FirstOrDefault(o => o.OperationGuid == waitForOperationGuid);
                if (operationCompleteNotification == null)
                {
                    throw new PBException(string.Format("Operation complete notification not found for operation {0}", waitForOperationGuid));
                }
            }

            while (!operationCompleteNotification.WaitHandle.WaitOne(TimeSpan.FromSeconds(5)))
            {
            }
        
            Logger.Instance.Debug(string.Format("OperationManager: Operation {0} on remote server {1} has completed, allowing operation {2} to continue.", waitForOperationGuid, remoteServer, waitingOperationGuid));

            lock (operationCompleteNotificationLock)
            {
                operationCompleteNotifications.RemoveAll(o => o.OperationGuid == waitForOperationGuid);
                operationCompleteNotification.WaitHandle.Dispose();
            }
            return operationCompleteNotification.Successful;
        }

        internal void SignalOperationCompletion(Guid operationGuid, bool successful)
        {
            Logger.Instance.Debug(string.Format("OperationManager: Received {0} operation complete signal for operation {1}.", successful ? "successful" : "unsuccessful", operationGuid));

            lock (operationCompleteNotificationLock)
            {
                var operationCompleteNotification = operationCompleteNotifications.FirstOrDefault(o => o.OperationGuid == operationGuid);
                if (operationCompleteNotification == null)
                {
                    Logger.Instance.Debug(string.Format("Operation complete notification not found for operation {0}.  Ignoring notification.", operationGuid));
                }
                else
                {
                    operationCompleteNotification.Successful = successful;
                    operationCompleteNotification.WaitHandle.Set();
                }
            }
        }

        /// <summary>
        /// Abort a specific operation.  
        /// </summary>
        /// <param name="operation"></param>
        internal void AbortSingleOperation(Operation operation)
        {
            lock (queueLock)
            {
                if (executingOperations.Contains(operation))
                {
                    Logger.Instance.Debug(string.Format("OperationManager: Aborting actively executing operation {0}", operation.OperationConfig.OperationGuid));

                    operation.Abort = true;
                    operation.OperationThread.Abort();
                }
                else
                {
                    throw new PBException(LocalizedStrings.Exception_InvalidOperation);
                }
            }
        }

        internal void AbortAllOperations()
        {
            lock (queueLock)
            {
                foreach (var operation in executingOperations)
                {
                    Logger.Instance.Debug(string.Format("OperationManager: Aborting actively executing operation {0}", operation.OperationConfig.OperationGuid));

                    operation.Abort = true;
                    operation.OperationThread.Abort();
                }

                shutdown = true; // prevent queued operations from executing
            }

            // the queue shutdown is asynchronous: it may take some time for all pending operations to 
            // be terminated - give it a decent amount of time to terminate before returning to the caller
            int iteration = 0;
            while (executingOperations.Count > 0)
            {
                Logger.Instance.Debug(string.Format("OperationManager: Waiting for {0} operations to complete...", executingOperations.Count));

                Thread.Sleep(TimeSpan.FromSeconds(BackupServiceConstants.ShutdownWaitForAbortedOperationsTime));

                iteration++;
                
                // time out on orphan operations - giving up after 20s might not work all the time (It took > 20s for a zero data
                // - 100% compression multithreaded operation during testing)
                if (iteration > BackupServiceConstants.ShutdownWaitForAbortedOperationsIterations)
                {
                    return;
                }
            }
        }

        /// <remarks>
        /// Thread-safe member
        /// </remarks>
        internal bool ApplyBackupServiceConfig(BackupServiceConfig serviceConfig)
        {
            var result = true;

            lock (queueLock)
            {
                // we can update immediately
                if (executingOperations.Count == 0)
                {
                    BackupServer.Instance.ServiceConfig = serviceConfig;
                    result = false;
                    Logger.Instance.Info(SharedResources.EventLogBackupServiceConfigChanged);
                }
                else
                {
                    // we can't update while there is an active operation
                    pendingServiceConfig = serviceConfig;
                    result = true;
                    Logger.Instance.Info(SharedResources.EventLogBackupServiceConfigPending);
                }
            }

            return result; // true = update pending, false = applied immediately
        }

        /// <summary>
        /// Operations fill be in parallel if not executing the same operation, or if this operation can be executed in parallel for the same type of operation
        /// </summary>
        /// <param name="operationConfig">operation to check</param>
        /// <returns>true if operation can be executed in parallel and false if not</returns>
        internal bool CanBeExectedInParallel(OperationConfig operationConfig)
        {
            if (IsAtConcurrentOperationLimit())
            {
                var message = string.Format("Maximum number of operations ({0}) currently executing in backup service; enqueueing this operation ({1})",
                    executingOperations.Count, operationConfig.OperationGuid);

                Logger.Instance.Verbose(message);
                return false;
            }
            
            if (operationConfig.NeedsExclusiveExecution)
            {
                lock (queueLock)
                {
                    foreach (var currentOperation in executingOperations)
                    {
                        if (currentOperation.OperationConfig.OperationType != operationConfig.OperationType) continue;

                        if (!currentOperation.OperationConfig.CanBeExecutedInParallel(operationConfig))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks whether a VSS operation with a specific request execution guid can be executed
        /// </summary>
        /// <param name="requestId"> The request execution Guid</param>
        /// <returns>True if a vss operation for the given request execution Guid was found in the executingOperations</returns>
        internal bool IsAllowedForMultipleExecutions(Guid requestId)
        {
            lock (queueLock)
            {
                var existingOperation = executingOperations.FirstOrDefault(op => op.OperationConfig.RequestExecutionGuid == requestId);
                return existingOperation != null;           
            }
        }
    }
}
