using System;

namespace Melretro.Dorvetro.Shared.Queue
{
    /// <summary>
    /// A thread-safe queue a QueueProcessor takes its items from. Dequeue may pass over items that cannot
    /// run yet and returns null when none can.
    /// </summary>
    public interface IProcessingQueue<T> where T : class
    {
        int Count { get; }
        bool Remove(Func<T, bool> equalsLambda);
        void Enqueue(T item);
        void EnqueueToFront(T item);
        T Dequeue();
        void TestEnqueueDequeue(T item);
    }
}
