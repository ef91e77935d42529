using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Queue;

namespace Melretro.Dorvetro.Service.Management.Queues
{
    /// <summary>
    /// Consumer threads that take items from a processing queue and hand each to ProcessItem, until the stop
    /// handle is set. A consumer sleeps while no item can be taken and wakes on Enqueue or Flush.
    /// </summary>
    public abstract class QueueProcessor<T> : IDisposable where T : class
    {
        protected readonly IProcessingQueue<T> _Queue;
        private readonly WaitHandle stopHandle;
        private readonly AutoResetEvent itemsChanged = new AutoResetEvent(false);
        private readonly List<Thread> consumers = new List<Thread>();

        protected QueueProcessor(WaitHandle stopHandle, IProcessingQueue<T> queue)
        {
            this.stopHandle = stopHandle;
            _Queue = queue;
        }

        protected abstract void ProcessItem(T item);

        public void Enqueue(T item)
        {
            _Queue.Enqueue(item);
            Flush();
        }

        /// <summary>Wakes the consumers to look at the queue again (an item may have become runnable).</summary>
        public void Flush()
        {
            itemsChanged.Set();
        }

        public void Start(int numberOfConsumers, string queueLocationName)
        {
            for (int i = 0; i < numberOfConsumers; i++)
            {
                var consumer = new Thread(Consume) { IsBackground = true, Name = string.Format("{0}-{1}", queueLocationName, i) };
                consumers.Add(consumer);
                consumer.Start();
            }
        }

        public bool Join(int millisecondsTimeout)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
            foreach (Thread consumer in consumers)
            {
                TimeSpan left = end - DateTime.UtcNow;
                if (!consumer.Join(left > TimeSpan.Zero ? left : TimeSpan.Zero))
                    return false;
            }
            return true;
        }

        public void Abort()
        {
            foreach (Thread consumer in consumers)
                consumer.Abort();
        }

        public void Dispose()
        {
            itemsChanged.Close();
        }

        private void Consume()
        {
            WaitHandle[] handles = { stopHandle, itemsChanged };
            while (true)
            {
                T item;
                while ((item = _Queue.Dequeue()) != null)
                {
                    try
                    {
                        ProcessItem(item);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Warn(string.Format("Queue item could not be processed: {0}", e.Message), e);
                    }
                }
                if (WaitHandle.WaitAny(handles, TimeSpan.FromSeconds(5), false) == 0)
                    return;
            }
        }
    }
}
