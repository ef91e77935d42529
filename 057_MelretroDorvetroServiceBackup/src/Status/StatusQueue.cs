/*
 * Holds one FIFO of operation statuses per management-service name, keyed by the upper-cased name
 * so that lookups ignore case, and is the object StatusQueueHelper loads through the prevalence
 * engine. Producers call Enqueue, which pulses ConsumerLock to wake a waiting consumer when the
 * queue goes from empty to holding only the new items. Consumers poll QueueEmpty and then drain up
 * to 100 items at a time with DequeueBatch. Every access to the dictionary and its queues happens
 * under queueLock, a static lock shared by all instances. Count and QueueEmpty carry the Query
 * attribute, which marks them for the prevalence engine as reads rather than commands to journal.
 */
using System;
using System.Collections.Generic;
using Bamboo.Prevalence;
using Bamboo.Prevalence.Attributes;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Status;
using QueryAttribute = Bamboo.Prevalence.Attributes.QueryAttribute;
using System.Threading;
using Melretro.Dorvetro.Service.Backup.Service;
using Melretro.Dorvetro.Shared.Service.Backup.Partial;
using System.IO;

namespace Melretro.Dorvetro.Service.Backup.Status
{
    /// <summary>
    /// Queue used to hold operations that are performed in the service, until the management service is available.
    /// </summary>
    [Serializable]
    public sealed class StatusQueue : MarshalByRefObject
    {
        #region Fields

        /// <summary>
        /// Number of retries allowed after the first IOException, each preceded by a five-second
        /// sleep, before the call gives up with a plain Exception.
        /// </summary>
        private const int AttemptsToEnqueueTheOperation = 5;
        private const string MessageForIoException = "An unhandled exception of type 'System.IO.IOException' occurred another backup service is using the file.: {0}";
        private const string MessageAttempt = "Attempt {0} to enqueue the operation";
        /// <summary>
        /// Maps upper-cased management-service names to their queues; entries are created on first
        /// lookup and are never removed in this class.
        /// </summary>
        private readonly Dictionary<string, Queue<OperationStatus>> statusQueues = new Dictionary<string, Queue<OperationStatus>>();
        private static readonly object queueLock = new object();
        /// <summary>
        /// StatusSender waits on this monitor while its queue is empty, and Enqueue pulses it, so
        /// the producer and the consumer must use this same object.
        /// </summary>
        internal static readonly object ConsumerLock = new object();
        /// <summary>
        /// Seconds a consumer waits on ConsumerLock before it checks the queue again, so a missed
        /// pulse delays delivery by at most this long.
        /// </summary>
        internal const int ConsumerLockWaitTime = 5;

        #endregion Fields

        #region StatusQueue members

        /// <summary>
        /// Enqueues the specified status.
        /// </summary>
        /// <param name="status">Operation status.</param>
        /// <param name="managementServiceName">The name of the management service.</param>
        /// <exception cref="PBException">Melretro.Dorvetro.Shared.SharedResources.Exception_NullObject</exception>
        public void Enqueue(OperationStatus status, string managementServiceName)
        {
            // Wraps the single status in a list so that both overloads share one path for locking,
            // retries and the pulse; only the list is null-checked, not its items.
            List<OperationStatus> statuses = new List<OperationStatus>(1) { status };
            statuses.TrimExcess();
            Enqueue(statuses, managementServiceName);
        }

        /// <summary>
        /// Enqueues the specified statuses.
        /// </summary>
        /// <param name="statuses">List of operation statuses.</param>
        /// <param name="managementServiceName">The name of the management service.</param>
        /// <exception cref="PBException">Melretro.Dorvetro.Shared.SharedResources.Exception_NullObject</exception>
        public void Enqueue(IList<OperationStatus> statuses, string managementServiceName)
        {
            if (statuses == null)
            {
                throw new PBException(SharedResources.Exception_NullObject);
            }
            // Holding queueLock across the whole list keeps one caller's statuses together and in
            // order, even when several producers enqueue at the same time.
            lock (queueLock)
            {
                var queue = GetQueueForManagementService(managementServiceName);

                foreach (var status in statuses)
                {
                    try
                    {
                        queue.Enqueue(status);
                    }
                    catch (IOException ex)
                    {
                        // enqueued stays true until a retried enqueue succeeds, so the loop ends
                        // either on success or after five failed retries, about 25 seconds of
                        // sleeping.
                        bool enqueued = true;
                        int attemptCounter = 0;
                        while (enqueued && attemptCounter < AttemptsToEnqueueTheOperation)
                        {
                            Thread.Sleep(5000);
                            try
                            {
                                queue.Enqueue(status);
                                enqueued = false;
                            }
                            catch (IOException)
                            {
                                attemptCounter++;
                                Logger.Instance.Warn(string.Format(MessageAttempt, attemptCounter));
                            }
                        }
                        // Reached only when all five retries failed; the message embeds the first
                        // IOException, not the last one.
                        if (attemptCounter == AttemptsToEnqueueTheOperation)
                        {
                            throw new Exception(string.Format(MessageForIoException, ex));
                        }
                    }
                }

                // Equal counts mean the queue held nothing before this call, e.g. an empty queue
                // plus 3 statuses gives Count 3, so only the change from empty to non-empty
                // pulses; a consumer that is not waiting at that moment finds the items on its
                // next timed wake-up.
                if (queue.Count == statuses.Count)
                {
                    // Monitor.Pulse requires owning the monitor, so ConsumerLock is taken while
                    // queueLock is still held; consumers hold ConsumerLock only around
                    // Monitor.Wait, so the two locks are never taken in the opposite order.
                    lock (ConsumerLock)
                    {
                        Monitor.Pulse(StatusQueue.ConsumerLock);
                    }
                }
            }
        }

        /// <summary>
        /// Removes and returns the first <see cref="OperationStatus"/> in the <see cref="StatusQueue"/>.
        /// The <see cref="OperationStatus"/> is removed to prevent the same status from being sent more than once.
        /// </summary>
        /// <param name="managementServiceName">The name of the Management Service.</param>
        /// <returns>The first <see cref="OperationStatus"/> in the <see cref="StatusQueue"/>.</returns>
        /// <exception cref="PBException">Queue is empty, can't retrieve an object</exception>
        public OperationStatus Dequeue(string managementServiceName)
        {
            lock (queueLock)
            {
                var queue = GetQueueForManagementService(managementServiceName);

                // Throws on an empty queue, so callers check QueueEmpty or Count first; another
                // consumer can still empty the queue between that check and this call.
                if (queue.Count == 0)
                {
                    throw new PBException("Queue is empty; cannot dequeue!");
                }
                return queue.Dequeue();
            }
        }

        /// <summary>
        /// Removes and returns the first 100 <see cref="OperationStatus"/> in the <see cref="StatusQueue"/>.
        /// The <see cref="OperationStatus"/> are removed to prevent the same statuses from being sent more than once.
        /// </summary>
        /// <param name="managementServiceName">The name of the management service.</param>
        /// <returns>List of the first 100 <see cref="OperationStatus"/> in the <see cref="StatusQueue"/>.</returns>
        /// <exception cref="PBException">Queue is empty, can't retrieve an object</exception>
        public  List<OperationStatus> DequeueBatch(string managementServiceName)
        {
            var batch = new List<OperationStatus>();
            lock (queueLock)
            {
                var queue = GetQueueForManagementService(managementServiceName);
                if (queue.Count == 0)
                {
                    throw new PBException("Queue is empty; cannot dequeue!");
                }
                // Runs at least once, which is safe because emptiness was checked under the same
                // lock; it stops when the queue runs out or 100 items are taken, so 250 queued
                // statuses come out as batches of 100, 100 and 50 over three calls.
                while (true)
                {
                    var status = queue.Dequeue();
                    batch.Add(status);
                    // If the QueueWorker has dequeued every status in the queue.
                    if (queue.Count == 0) 
                    {
                        break;
                    }
                    if (batch.Count == 100)
                    {
                        break;
                    }
                }
            }
            // Shrinks the list's backing array to its count before the batch is handed to the
            // sender.
            batch.TrimExcess();
            return batch;
        }

        /// <summary>
        /// Returns the number of <see cref="OperationStatus" />es  in the <see cref="StatusQueue" />.
        /// </summary>
        /// <returns>The number of <see cref="OperationStatus" />es in the <see cref="StatusQueue" />.</returns>
        [Query]
        public int Count(string managementServiceName)
        {
            lock (queueLock)
            {
                // Looking up an unknown name creates and stores an empty queue for it as a side
                // effect, and a count of 0 is returned.
                return GetQueueForManagementService(managementServiceName).Count;
            }
        }

        /// <summary>
        /// Determines if the <see cref="StatusQueue"/> is empty.
        /// </summary>
        /// <returns><see langword="true" /> if the <see cref="StatusQueue"/> is empty; <see langword="false" />otherwise.</returns>
        [Query]
        public bool QueueEmpty(string managementServiceName)
        {
            lock (queueLock)
            {
                if (GetQueueForManagementService(managementServiceName).Count == 0)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Enqueue and dequeue some fake status to ensure that the journal is not corrupted.
        /// </summary>
        /// <param name="managementServiceName">The name of the management service.</param>
        /// <exception cref="Exception"></exception>
        public void TestEnqueueDequeue(string managementServiceName)
        {
            lock (queueLock)
            {
                var queue = GetQueueForManagementService(managementServiceName);

                // QueueEmpty takes queueLock again on the same thread, which Monitor allows
                // because it is reentrant; only an empty queue is tested, so a queue holding real
                // statuses is never touched.
                if (QueueEmpty(managementServiceName))
                {
                    try
                    {
                        // The dummy status has an empty Guid and the current time, and it is
                        // dequeued right away, so it stays in the queue only if the enqueue
                        // succeeds and the dequeue throws.
                        queue.Enqueue(new PartialEndOperationStatus(default(Guid), DateTime.Now));
                        queue.Dequeue();
                    }
                    catch (IOException ex)
                    {
                        bool enqueued = true;
                        int attemptCounter = 0;
                        // Same bounded retry as in Enqueue, repeating both the enqueue and the
                        // dequeue of a fresh dummy status.
                        while (enqueued && attemptCounter < AttemptsToEnqueueTheOperation)
                        {
                            Thread.Sleep(5000);
                            try
                            {
                                queue.Enqueue(new PartialEndOperationStatus(default(Guid), DateTime.Now));
                                queue.Dequeue();
                                enqueued = false;
                            }
                            catch (IOException)
                            {
                                attemptCounter++;
                                Logger.Instance.Warn(string.Format(MessageAttempt, attemptCounter));
                            }
                        }
                        if (attemptCounter == AttemptsToEnqueueTheOperation)
                        {
                            throw new Exception(string.Format(MessageForIoException, ex));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the status queue for the management service. If the queue does not already exist, it is created.
        /// </summary>
        /// <param name="managementServiceName">The name of the management service.</param>
        /// <returns>Status queue for the management service.</returns>
        private Queue<OperationStatus> GetQueueForManagementService(string managementServiceName)
        {
            lock (queueLock)
            {
                Queue<OperationStatus> queue;
                // Upper-casing with the invariant culture makes "Server1" and "SERVER1" share one
                // queue; a null name throws NullReferenceException here.
                if (!statusQueues.TryGetValue(managementServiceName.ToUpperInvariant(),out queue))
                {
                    queue = new Queue<OperationStatus>();
                    try
                    {
                        // Add follows a failed TryGetValue under the same lock, so the key cannot
                        // already be present.
                        statusQueues.Add(managementServiceName.ToUpperInvariant(), queue);
                    }
                    catch (IOException ex)
                    {
                        bool enqueued = true;
                        int attemptCounter = 0;
                        while (enqueued && attemptCounter < AttemptsToEnqueueTheOperation)
                        {
                            Thread.Sleep(5000);
                            try
                            {
                                statusQueues.Add(managementServiceName.ToUpperInvariant(), queue);
                                enqueued = false;
                            }
                            catch (IOException)
                            {
                                attemptCounter++;
                                Logger.Instance.Warn(string.Format(MessageAttempt, attemptCounter));
                            }
                        }
                        if (attemptCounter == AttemptsToEnqueueTheOperation)
                        {
                            throw new Exception(string.Format(MessageForIoException, ex));
                        }
                    }
                }

                return queue;
            }
        }

        /// <summary>
        /// Determines if status queues have been initialized.
        /// </summary>
        /// <returns>True if the status queues have been intiailized; false otherwise.</returns>
        public bool AreStatusQueuesInitialized()
        {
            // The field initializer does not run when the object is deserialized, so a null here
            // means the restored state lacks its dictionary; a newly constructed instance always
            // returns true.
            return statusQueues != null;
        }

        #endregion StatusQueue members
    }
}
