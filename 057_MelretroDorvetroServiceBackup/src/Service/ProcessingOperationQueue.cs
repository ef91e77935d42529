using System.Collections.Generic;
using Melretro.Dorvetro.Shared.Queue;
using Melretro.Dorvetro.Shared.Logging;
using Melretro.Dorvetro.Shared.Service.Backup;

namespace Melretro.Dorvetro.Service.Backup.Service
{
    /// <summary>
    /// Provides a thread-safe queue of operation configurations.
    /// </summary>
    class ProcessingOperationQueue : IProcessingQueue<OperationConfig>
    {
        /// <summary>
        /// Provides the backing queue.
        /// </summary>
        private readonly Queue<OperationConfig> _Queue;

        /// <summary>
        /// Initializes a new instance of the ProcessingOperationQueue class.
        /// </summary>
        public ProcessingOperationQueue()
        {
            _Queue = new Queue<OperationConfig>();
        }

        /// <summary>
        /// Provides the number of elements in the queue.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_Queue)
                {
                    return _Queue.Count;
                }
            }
        }

        /// <summary>
        /// Deletes the first element of the queue satisfying the lambda expression provided.
        /// </summary>
        /// <param name="equalsLambda">The Lambda function used to identify the element to be deleted from the queue.</param>
        /// <returns>True if the element was removed, false if not.</returns>
        public bool Remove(System.Func<OperationConfig, bool> equalsLambda)
        {
            bool removed = false;

            lock (_Queue)
            {
                OperationConfig First = null;
                OperationConfig dequeued = null;
                while (_Queue.Count > 0 && _Queue.Peek() != First)//Iterate over all items in the queue
                {
                    First = First ?? _Queue.Peek();
                    dequeued = _Queue.Dequeue();

                    if (equalsLambda(dequeued))
                    {
                        removed = true;
                        if (First == dequeued)
                        {
                            break; // We dequeued all (one) elements from the queue so don't run again
                        }
                        //Element removed - continue processing the rest of the queue
                    }
                    else
                        _Queue.Enqueue(dequeued);
                }
            }

            return removed;
        }

        /// <summary>
        /// Enqueues an element to the queue.
        /// </summary>
        /// <param name="item">The item to be enqueued</param>
        public void Enqueue(OperationConfig item)
        {
            lock (_Queue)
            {
                _Queue.Enqueue(item);
            }
        }

        public void EnqueueToFront(OperationConfig item)
        {
            lock (_Queue)
            {
                Queue<OperationConfig> dequeued = new Queue<OperationConfig>(_Queue.Count + 1);

                _Queue.Enqueue(item);

                while (_Queue.Count > 0 && _Queue.Peek() != item)
                {
                    _Queue.Enqueue(_Queue.Dequeue());                    
                }
            }
        }

        /// <summary>
        /// Dequeues the next element from the queue.
        /// </summary>
        /// <returns>The next item in the queue.</returns>
        public OperationConfig Dequeue()
        {
            OperationConfig First = null;
            OperationConfig ReturnValue = null;

            lock (_Queue)
            {
                //Iterate over all items in the queue, find the first one that can be 
                //executed in parallel with the OperationConfigs currently executing
                while (_Queue.Count > 0 && _Queue.Peek() != First)//Iterate over all items in the queue
                {
                    First = First ?? _Queue.Peek();
                    OperationConfig dequeued = _Queue.Dequeue();

                    //Return the first element that can run in parallel with the 
                    //executing OperationConfigs.
                    if (ReturnValue == null && OperationManager.Instance.CanBeExectedInParallel(dequeued))
                    {
                        //Determined this is the element we need to run.  Dequeue it and return it.
                        ReturnValue = dequeued;
                        if (First == ReturnValue)
                        {
                            break; // We dequeued all (one) elements from the queue so don't run again
                        }
                    }
                    else
                        _Queue.Enqueue(dequeued);
                }
            }

            return ReturnValue;
        }

        /// <summary>
        /// For unit testing ONLY!!
        /// Queues an element.
        /// Tests whether the element can be immediately dequeued and does so, if possible.
        /// If the element cannot be immediately dequeued, it is left in the queue.
        /// </summary>
        /// <param name="item">The element to be queued.</param>
        public void TestEnqueueDequeue(OperationConfig item)
        {
            lock (_Queue)
            {
                if (this.Count == 0)
                {
                    _Queue.Enqueue(item);
                    _Queue.Dequeue();
                }
            }
        }
    }
}
