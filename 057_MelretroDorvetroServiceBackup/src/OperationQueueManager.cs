using System;
using System.Collections.Generic;
using System.Threading;

using Melretro.Dorvetro.Service.Backup.Partial;
using Melretro.Dorvetro.Shared.Service.Backup;
using Melretro.Dorvetro.Shared.Service.Restore;
using Melretro.Dorvetro.Shared.Service.Status;
using Melretro.Dorvetro.Service.Backup.Database;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup
{
    /// <summary>
    /// Manager for queuing backup and restore operations.
    /// </summary>
    internal sealed class OperationQueueManager
    {
        private static readonly OperationQueueManager instance = new OperationQueueManager();
        
        // Lock to avoid races when performing operations on the queue.
        private static readonly object queueLock = new object();
        
        private readonly List<Operation> waitingOperations;
        private readonly List<Operation> executingOperations;
        
        private bool shutdown;
        private BackupServiceConfig pendingServiceConfig;
        
        #region Properties
        
        /// <summary>
        /// QueueManager instance accessor.
        /// </summary>
        internal static OperationQueueManager Instance
        {
            get
            {
                return instance;
            }
        }
        
        #endregion Properties
        
        #region Constructors
        
        /// <summary>
        /// Default constructor.
        /// </summary>
        private OperationQueueManager()
        {
            this.waitingOperations = new List<Operation>();
            this.executingOperations = new List<Operation>();
        }
        
        #endregion Constructors
        
        #region Methods - Operation execution control
        
        /// <summary>
        /// Called by an operation to see if the operation is allowed to continue and execute, or if manager should queue/wait.
        /// </summary>
        /// <param name="newOperation">New operation trying to start execution.</param>
        /// <returns>True if the operation should be queued, false if the operation can execute.</returns>
        internal bool QueueOperation(Operation newOperation)
        {
            lock (queueLock)
            {
                try
                {
                    bool queueOperation = false;
                    foreach (Operation executingOperation in this.executingOperations)
                    {
                        if (ShouldQueueOperation(newOperation, executingOperation))
                        {
                            queueOperation = true;
                            break;
                        }
                    }

                    if (this.executingOperations.Count + 1 > BackupServer.Instance.ServiceConfig.MaxNumberConcurrentOperations) {
                        queueOperation = true;
                    }
                    
                    if (queueOperation)
                    {
                        Logger.Instance.Debug(String.Format("QueueManager: Queuing operation {0}", newOperation.OperationConfig.OperationGuid));
                        this.waitingOperations.Add(newOperation);
                        return true;
                    }
                    else
                    {
                        if (this.shutdown)
                        {
                            // May be adding a new operation as we're trying to shut down the queue.
                            newOperation.Abort = true;
                        }
                        Logger.Instance.Debug(String.Format("QueueManager: Executing operation {0}", newOperation.OperationConfig.OperationGuid));
                        this.executingOperations.Add(newOperation);
                        
                        return false;
                    }
                }
                finally
                {
                    newOperation.ProcessedThroughQueueManager = true;
                }
            }
        }
        
        /// <summary>
        /// Called when an operation completes.
        /// </summary>
        /// <param name="completedOperation">The completed operation.</param>
        internal void CompleteOperation(Operation completedOperation)
        {
            lock (queueLock)
            {
                Logger.Instance.Debug(String.Format("QueueManager: Operation {0} is complete", completedOperation.OperationConfig.OperationGuid));
                
                this.executingOperations.Remove(completedOperation);
                completedOperation.Dispose();
                    
                if (this.waitingOperations.Count > 0)
                {
                    foreach (Operation waitingOperation in this.waitingOperations)
                    {
                        bool canContinue = true;
                        foreach (Operation executingOperation in this.executingOperations)
                        {
                            if (ShouldQueueOperation(waitingOperation, executingOperation))
                            {
                                canContinue = false;
                                break;
                            }
                        }

                        if (this.executingOperations.Count + 1 > BackupServer.Instance.ServiceConfig.MaxNumberConcurrentOperations) {
                            return;
                        }

                        if (canContinue)
                        {
                            Logger.Instance.Debug(String.Format("QueueManager: Dequeuing operation {0}", waitingOperation.OperationConfig.OperationGuid));
                            // Operation is now executing
                            
                            this.waitingOperations.Remove(waitingOperation);
                            this.executingOperations.Add(waitingOperation);
                            
                            lock (waitingOperation)
                            {
                                Monitor.Pulse(waitingOperation);
                            }
                            break;
                        }
                    }
                }
                else if (this.executingOperations.Count == 0)
                {
                    Logger.Instance.Debug(String.Format("QueueManager: No operations in queue"));

                    // Calling the garbage collector is insanely slow (couple seconds).
                    // This is not done after every operation (when it wasn't quite as slow).
                    // Performing the garbage collection in this status is a compromise so that the service doesn't become 
                    // one large garbage mess, but still allows ultra speedy backups while they are happening.

                    // This doesn't seem to work as intended. Having the GC hold things up for a second at the end
                    // is better than waiting for .Net's GC to mysteriously kick in.
                    //
                    // Forcing a collect and waiting for finalizers, then collecting again seems to dedicate
                    // all necessary time to GC'ing in this thread and freeing the System.IO handles allocated
                    // at the time of the function call.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();

                    //Peform the pending Backup Service Config Change
                    if (this.pendingServiceConfig != null)
                    {
                        BackupServer.Instance.ServiceConfig = this.pendingServiceConfig;
                        Logger.Instance.Info(SharedResources.EventLogBackupServiceConfigChanged);
                        this.pendingServiceConfig = null;
                    }
                }
            }
        }
        #endregion Methods - Operation execution control
        
        #region Methods - Utility functions
        
        /// <summary>
        /// Finds an operation with a particular operation guid. May be an executing or waiting operation.
        /// </summary>
        /// <param name="operationGuid">Operation guid to search for.</param>
        /// <returns>Operation object if found, else null.</returns>
        internal Operation FindOperation(Guid operationGuid)
        {
            lock (queueLock)
            {
                foreach (Operation executingOperation in this.executingOperations)
                {
                    if (executingOperation.OperationConfig.OperationGuid.Equals(operationGuid))
                    {
                        return executingOperation;
                    }
                }
                
                foreach (Operation waitingOperation in this.waitingOperations)
                {
                    if (waitingOperation.OperationConfig.OperationGuid.Equals(operationGuid))
                    {
                        return waitingOperation;
                    }
                }
                
            }
                        
            return null;
        }

        #endregion Methods - Utility functions

        #region Methods - Force abort operations
        
        /// <summary>
        /// Aborts a single operation without performing queue analysis like AbortAllOperations.
        /// </summary>
        /// <param name="operation">Operation to abort.</param>
        internal void AbortSingleOperation(Operation operation)
        {
            lock (queueLock)
            {
                // Find the operation
                if (this.executingOperations.Contains(operation))
                {
                    Logger.Instance.Debug(String.Format("QueueManager: Aborting actively executing operation {0}", operation.OperationConfig.OperationGuid));
                    // Operation is currently executing
                    // May abort operation and wait for the thread to stop
                    operation.Abort = true;
                    
                    if (operation is PartialOperation)
                    {
                        // Not a restore operation, so it needs to be cancelled directly
                        // Restore operations cancelled cooperatively in Restore.cs
                        operation.OperationThread.Abort();
                    }
                }
                else if (this.waitingOperations.Contains(operation))
                {
                    Logger.Instance.Debug(String.Format("QueueManager: Aborting queued operation {0}", operation.OperationConfig.OperationGuid));
                    // Operation is waiting in queue
                    // Just remove the operation
                    SendAbortStatus(operation);
                }
                else
                {
                    throw new PBException(BackupServiceResources.Exception_InvalidOperation);
                }
            }
        }
        
        /// <summary>
        /// Aborts all waiting and executing operations. After runing this, new operations will not be allowed to execute. Waits for all operations to finish before returning.
        /// </summary>
        internal void AbortAllOperations()
        {
            lock (queueLock)
            {
                // Abort all executing operations
                foreach (Operation executingOperation in this.executingOperations)
                {
                    Logger.Instance.Debug(String.Format("QueueManager: Aborting actively executing operation {0}", executingOperation.OperationConfig.OperationGuid));
                    // May abort operation and wait for the thread to stop
                    executingOperation.Abort = true;
                    
                    if (executingOperation is PartialOperation)
                    {
                        // Not a restore operation, so it needs to be cancelled directly
                        // Restore operations cancelled cooperatively in Restore.cs
                        executingOperation.OperationThread.Abort();
                    }
                }

                // Remove all waiting operations
                while (this.waitingOperations.Count > 0)
                {
                    Operation waitingOperation = this.waitingOperations[0];
                    Logger.Instance.Debug(String.Format("QueueManager: Aborting queued operation {0}", waitingOperation.OperationConfig.OperationGuid));
                    SendAbortStatus(waitingOperation);
                }

                // Don't allow any new operations to start
                this.shutdown = true;
            }
            
            int iterationCount = 0;
            while (this.executingOperations.Count > 0)
            {
                Logger.Instance.Debug(String.Format("QueueManager: Waiting for {0} operations to complete...", this.executingOperations.Count));
                Thread.Sleep(TimeSpan.FromSeconds(BackupServiceConstants.ShutdownWaitForAbortedOperationsTime));
                iterationCount++;

                //To prevent this loop running infinitely
                if (iterationCount > BackupServiceConstants.ShutdownWaitForAbortedOperationsIterations)
                    break;
            }
        }
        #endregion Methods - Force abort operations

        #region Methods - Backup service config

        /// <summary>
        /// Sets the backup service config to the one specified.
        /// </summary>
        /// <param name="serviceConfig">The new backup service config object.</param>
        /// <returns>
        /// Indicates if the backup service config was immediately applied.
        /// false = new settings applied immediately.
        /// true = new settings will be applied after the currently executing operations finish.
        /// </returns>
        internal bool ApplyBackupServiceConfig(BackupServiceConfig serviceConfig)
        {
            bool serviceConfigPending;

            lock (queueLock)
            {
                if (this.waitingOperations.Count == 0 && this.executingOperations.Count == 0)
                {
                    BackupServer.Instance.ServiceConfig = serviceConfig;
                    serviceConfigPending = false;
                    Logger.Instance.Info(SharedResources.EventLogBackupServiceConfigChanged);
                }
                else
                {
                    this.pendingServiceConfig = serviceConfig;
                    serviceConfigPending = true;
                    Logger.Instance.Info(SharedResources.EventLogBackupServiceConfigPending);
                }
            }

            return serviceConfigPending;
        }

        #endregion

        #region Private Methods

        private void SendAbortStatus(Operation operation)
        {
            if (BackupServer.Instance.ServiceConfig.SendStatus)
            {
                // We may have not sent a a start status so send it in case yet. That way we we will have a corresponding end status.
                // Status sender will prevent the duplication of sending. It only sends it if han't already done so before. 
                StartOperationStatus startStatus = OperationStatusFactory.Create(OperationStatusType.StartOperationStatus, operation.OperationConfig) as StartOperationStatus;
                EndOperationStatus abortStatus = OperationStatusFactory.Create(OperationStatusType.EndOperationStatus, operation.OperationConfig) as EndOperationStatus;
                abortStatus.StatusCode = OperationStatusCode.Abort;
                abortStatus.ResultText = abortStatus.ResultText + BackupServiceResources.Info_OperationAborted;
                BackupServer.Instance.StatusQueue.Enqueue(startStatus, operation.OperationConfig.ManagementServiceName);
                BackupServer.Instance.StatusQueue.Enqueue(abortStatus, operation.OperationConfig.ManagementServiceName);
            }
            this.waitingOperations.Remove(operation);
        }

        private static bool ShouldQueueOperation(Operation newOperation, Operation executingOperation) {
            if (newOperation is DatabaseOperation && executingOperation is DatabaseOperation) {
                DatabaseOperation newDatabaseOperation = newOperation as DatabaseOperation;
                DatabaseOperation executingDatabaseOperation = executingOperation as DatabaseOperation;
                if (newDatabaseOperation.OperationConfig.SqlServerInstanceName == executingDatabaseOperation.OperationConfig.SqlServerInstanceName
                    && newDatabaseOperation.OperationConfig.DatabaseName == executingDatabaseOperation.OperationConfig.DatabaseName) {
                    return true;
                }
                if (String.Compare(newDatabaseOperation.OperationConfig.BackupFilename, executingDatabaseOperation.OperationConfig.BackupFilename, true) == 0) {
                    return true;
                }
            }
            return false;
        }

        #endregion Private Methods
    }
}
