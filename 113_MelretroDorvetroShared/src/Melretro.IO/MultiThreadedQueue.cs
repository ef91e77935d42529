// Melretro.IO's bounded producer/consumer queue, from its callers.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Melretro.IO
{
    /// <summary>
    /// A queue of at most maxSize items shared by threads: Enqueue waits while it is full, Dequeue waits while
    /// it is empty. Once the consumer has stopped, Enqueue no longer waits (nobody would make room).
    /// </summary>
    public class MultiThreadedQueue<T>
    {
        private readonly Queue<T> items = new Queue<T>();
        private readonly int maxSize;
        private bool consumerThreadStopped;

        public MultiThreadedQueue(int maxSize)
        {
            if (maxSize < 1) throw new ArgumentOutOfRangeException("maxSize");
            this.maxSize = maxSize;
        }

        public int Count
        {
            get { lock (items) return items.Count; }
        }

        public bool ConsumerThreadStopped
        {
            get { lock (items) return consumerThreadStopped; }
            set { lock (items) { consumerThreadStopped = value; Monitor.PulseAll(items); } }
        }

        public void Enqueue(T item)
        {
            lock (items)
            {
                while (items.Count >= maxSize && !consumerThreadStopped)
                    Monitor.Wait(items);
                items.Enqueue(item);
                Monitor.PulseAll(items);
            }
        }

        public T Dequeue()
        {
            lock (items)
            {
                while (items.Count == 0)
                    Monitor.Wait(items);
                T item = items.Dequeue();
                Monitor.PulseAll(items);
                return item;
            }
        }
    }
}
