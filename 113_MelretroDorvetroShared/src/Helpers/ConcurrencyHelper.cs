/*
 * Runs a caller-supplied action over every element of a sequence, using one thread-pool work item
 * per processor, and blocks the caller until every work item has exited. The workers share one
 * enumerator and take the next element under a lock on it. They also share an ExceptionHolder that
 * records failures from the action. A countdown of live workers sets an AutoResetEvent when the
 * last one finishes. After that wait, the recorded exception is rethrown only when throwException
 * is true; otherwise failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Melretro.Dorvetro.Shared.Helpers
{
    /// <summary>
    /// Helper for concurrent actions
    /// </summary>
    public static class ConcurrencyHelper
    {
        /// <summary>
        /// Processes concurrently every element of a collection
        /// </summary>
        /// <typeparam name="T">Generic type of the element of the collection to work with</typeparam>
        /// <param name="elements">Collection of elements to process concurrently</param>
        /// <param name="process">Method to process each element</param>
        public static void ProcessData<T>(IEnumerable<T> elements, Action<T> process, bool throwException = false)
        {
            // A null or empty sequence returns at once without queuing any work.
            if (elements != null && elements.Any())
            {
                ExceptionHolder exceptionHolder = new ExceptionHolder();
                int processorCount = System.Environment.ProcessorCount;
                AutoResetEvent finish = new AutoResetEvent(false);
                // This counts queued workers, not elements: with 4 processors and 10 elements,
                // four workers start, and the fourth to exit drops the count to 0 and sets the
                // event.
                int countdown = processorCount;

                using (IEnumerator<T> enumerator = elements.GetEnumerator())
                {
                    for (int i = 0; i < processorCount; ++i)
                    {
                        ThreadPool.QueueUserWorkItem(delegate
                        {
                            try
                            {
                                while (true)
                                {
                                    T element;
                                    // MoveNext and Current must be read together under the lock,
                                    // or two workers could receive the same element or skip one.
                                    lock (enumerator)
                                    {
                                        if (enumerator.MoveNext())
                                            element = enumerator.Current;
                                        else
                                            break;
                                    }
                                    try
                                    {
                                        process(element);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Only the most recent non-null exception is kept; earlier
                                        // ones from other elements are overwritten.
                                        exceptionHolder.Value = ex;
                                    }

                                    // Each worker checks only after its own element, so elements
                                    // already in progress on other workers still finish before
                                    // those workers stop.
                                    if (throwException && exceptionHolder.HasValue)
                                        break;
                                }
                            }
                            finally
                            {
                                // This runs in finally so that a worker which exits early still
                                // counts down; otherwise WaitOne would block forever.
                                if (Interlocked.Decrement(ref countdown) == 0)
                                    finish.Set();
                            }
                        });
                    } // for
                    //Wait until all threads have finished
                    finish.WaitOne();
                    finish.Dispose();

                    if (throwException && exceptionHolder.HasValue)
                    {
                        throw exceptionHolder.Value;
                    }
                } // using
            }
        }
    } // class

    /// <summary>
    /// Helper class to hold exceptions in a synchronized manner
    /// </summary>
    sealed class ExceptionHolder
    {
        private Exception _value;

        public Exception Value
        {
            get {
                return _value;
            }
            set {
                lock (this)
                {
                    if (value != null)
                        _value = value;
                }
            }
        }

        public bool HasValue
        {
            get
            {
                lock (this)
                {
                    return _value != null;
                }
            }
        }

        public ExceptionHolder()
        {
            _value = null;
        }
    }
}
