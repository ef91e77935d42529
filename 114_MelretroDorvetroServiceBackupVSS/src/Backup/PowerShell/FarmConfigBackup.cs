/*
 * Backs up farm configuration by running PowerShell pipelines on a SharePoint runspace pool and
 * writing each one's output as a file under the backup set's SPBFarmConfiguration directory. A
 * PipelineProducer and a PipelineConsumer share one PipelineQueue; the producer works on the
 * calling thread while the consumer runs on its own background thread and writes through the
 * shared storage session. The caller must keep the session open until the consumer reports it has
 * stopped. Any failure becomes a warning in the shared message list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Melretro.IO;
using Melretro.Dorvetro.Service.Backup.VSS.Helpers;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Service.Backup.VSS.Backup.PowerShell
{
    internal sealed class FarmConfigBackup : ThreadControl
    {
        private readonly InternalVssBackupOperationConfig backupConfig;
        /// <summary>
        /// The consumer gets this same list, so warnings from its thread and from this one end up
        /// together.
        /// </summary>
        private readonly IList<OperationMessage> operationMessages;

        internal FarmConfigBackup(InternalVssBackupOperationConfig backupConfig, IList<OperationMessage> operationMessages)
        {
            this.backupConfig = backupConfig;
            this.operationMessages = operationMessages;
        }

        public void WriteFarmConfigurationData()
        {
            // The session is disposed only after the finally block has waited for the consumer, so
            // no write can reach a closed session.
            using (StorageSession storageSession = StorageSessionFactory.InitializeStorageSession(backupConfig.StorageOptions, false))
            {
                // Declared outside the try so the finally block can stop a consumer that was
                // created before a failure.
                PipelineConsumer pipelineConsumer = null;

                try
                {
                    SetRunning();

                    // PipelineConsumer builds the same path from the backup set directory on its
                    // own, so the two names must stay in step.
                    var farmConfigDirectory = Path.Combine(backupConfig.BackupSetDirectory, "SPBFarmConfiguration");
                    storageSession.CreateDirectory(farmConfigDirectory);

                    const int minThreads = 4;
                    const int maxThreads = 4;

                    var pipelineQueue = new PipelineQueue();
                    Stopwatch stopwatch = new Stopwatch();

                    using (var runspacePool = PowerShellHelper.CreateSharePointRunspacePool(minThreads, maxThreads))
                    {
                        var pipelineProducer = new PipelineProducer(pipelineQueue, runspacePool);
                        // Any compression level other than None turns on gzip output, which the
                        // consumer writes as .pbfc files instead of .xml.
                        pipelineConsumer = new PipelineConsumer(pipelineQueue, storageSession, backupConfig.BackupSetDirectory, backupConfig.CompressionLevel != CompressionLevel.None, operationMessages);

                        // Being a background thread, it cannot keep the process alive if this
                        // method is left without stopping it.
                        var pipelineConsumerQueueThread = new Thread(pipelineConsumer.ProcessPowerShellQueue)
                                                            {
                                                                IsBackground = true,
                                                                Name = "Pipeline consumer thread",
                                                                Priority = ThreadPriority.BelowNormal
                                                            };
                        pipelineConsumerQueueThread.Start();

                        stopwatch.Start();
                        pipelineProducer.BuildPipelineDescriptors();
                        // Stop is called only after the producer returns, and the consumer exits
                        // once a stop is requested and the queue is empty, so already queued work
                        // is still exported; the 10 ms poll keeps the runspace pool alive until
                        // then.
                        pipelineConsumer.Stop();
                        while (!pipelineConsumer.Stopped)
                        {
                            Thread.Sleep(TimeSpan.FromMilliseconds(10));
                        }
                    }

                    // Stopped after the pool is disposed, so the logged time includes draining the
                    // queue and tearing down the pool; it is logged only on success.
                    stopwatch.Stop();
                    Logger.Instance.Debug(string.Format("Backup of farm configuration complete.  Time elapsed: {0:0.000} seconds", stopwatch.Elapsed.TotalSeconds));
                }
                catch (Exception ex)
                {
                    // The exception is not rethrown: the method returns normally and the caller
                    // sees only warning 1210006.
                    var message = string.Format(ErrorMessages._1210006, ex.Message);
                    Logger.Instance.Warn(message, ex);
                    operationMessages.Add(new OperationMessage(1210006, message, OperationMessageLevel.Warning));
                }
                finally
                {
                    Logger.Instance.Debug("Stopping farm config backup thread...");
                    if (pipelineConsumer != null)
                    {
                        // Repeats the stop-and-wait so that an exception thrown before the first
                        // wait still leaves no consumer running when the session is disposed.
                        pipelineConsumer.Stop();
                        while (!pipelineConsumer.Stopped)
                        {
                            Thread.Sleep(TimeSpan.FromMilliseconds(10));
                        }
                    }
                    SetStopped();
                }
            }
        }
    }
}
