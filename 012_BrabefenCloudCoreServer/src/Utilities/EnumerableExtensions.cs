/*
 * Runs an async delegate over the items of a sequence with bounded concurrency and returns one
 * Task for the whole run. ForEachAsync splits the source into the number of partitions chosen by
 * CalculatePartitionCount and starts one async loop per partition on the given scheduler; each
 * loop awaits the body one item at a time. All loops share one linked cancellation source, which
 * stops them when the caller cancels or when the body throws one of the listed terminating
 * exception types. A continuation on all loops maps their combined outcome onto a
 * TaskCompletionSource and then disposes the linked source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Adds the concurreny features of the ParallelEnumerable over to all IEnumerables.
    /// 
    /// Before using this, evaluate the async/parallel implementation in your enumerable member delegates.
    /// ****This isn't intended for general use in code that is in itself encased in an async method.****
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Upper bound on partitions, and so on items in flight at once, whatever degree of
        /// parallelism is requested.
        /// </summary>
        public const int MAX_CONCURRENCY = 100;

        /// <summary>
        /// **Preview version of Asynchronous Parallel ForEach
        /// </summary>
        public static Task ForEachAsync<T>(this IEnumerable<T> source
                                         , TaskScheduler scheduler
                                         , int degreeOfParallelism
                                         , Func<T, Task> body
                                         , CancellationToken ct
                                         , Type[] terminatingExceptionTypes = null)
        {
            // Written by a loop that hits a terminating exception and read by the completion
            // continuation; if several loops write it, the caller sees the last one written.
            Exception terminalExceptionFerry = null;

            // Null or empty input completes at once without touching the scheduler or the body.
            if (source == null || source.Count() == 0) return Task.FromResult(0);

            var tcs = new TaskCompletionSource<object>();
            // Linked to ct, so caller cancellation and a terminating exception cancel the same
            // token that every loop checks.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            var partitionCount = CalculatePartitionCount(scheduler, source, degreeOfParallelism);
            // Partitioner.Create over a plain IEnumerable hands items out on demand, so the
            // partitions draw from one shared enumeration and a slow item does not hold up the
            // other partitions.
            var partitions = Partitioner.Create(source).GetPartitions(partitionCount).ToList();

            var taskFactory = new TaskFactory(scheduler);
            var operations = new List<Task>();

            for (int i = 0; i < partitions.Count; i++)
            {
                //There has to be an enumerator per partition...

                var partition = partitions[i];

                // StartNew with an async lambda returns Task<Task>; Unwrap gives the task for the
                // whole partition loop, so WhenAll waits for the loops to finish rather than just
                // start. A loop that has not started when the token is cancelled ends canceled
                // without running.
                var operation = taskFactory.StartNew(async () =>
                {
                    using (partition)
                    {
                        var partitionExceptions = new List<Exception>();

                        // MoveNext runs before the cancellation check, so once cancelled a loop
                        // may draw one more item and skip it.
                        while (partition.MoveNext() && !linkedCts.IsCancellationRequested)
                        {
                            try
                            {
                                await body(partition.Current).ConfigureAwait(continueOnCapturedContext: false);
                            }
                            catch (Exception ex)
                            {
                                // Matching is by exact runtime type, so a subclass of a listed
                                // type counts as non-terminating; a null array makes every
                                // exception non-terminating.
                                var isTerminal = terminatingExceptionTypes?.Contains(ex.GetType());

                                if (isTerminal.GetValueOrDefault())
                                {
                                    // Cancel first so the other loops stop pulling items; the
                                    // rethrow faults this partition's task.
                                    linkedCts.Cancel();
                                    terminalExceptionFerry = ex;

                                    throw;
                                }

                                // Non-terminating failures do not stop the loop; the remaining
                                // items in this partition are still processed.
                                partitionExceptions.Add(ex);
                            }
                        }

                        if (partitionExceptions.Any())
                        {
                            // Raised only after the partition is exhausted, so every
                            // non-terminating failure from this partition arrives in one
                            // AggregateException.
                            throw new AggregateException(
                              $"The delegate passed to ForEachAsync has thrown {partitionExceptions.Count} unhandled (but non-terminating) exceptions. ",
                              partitionExceptions);
                        }

                        // A loop that stopped on cancellation ends canceled rather than completed,
                        // so caller cancellation surfaces as a canceled Task.
                        linkedCts.Token.ThrowIfCancellationRequested();
                    }
                }
                , linkedCts.Token
                , TaskCreationOptions.HideScheduler
                , scheduler).Unwrap();

                operations.Add(operation);
            }

            Task.WhenAll(operations).ContinueWith(allTasksCompleted =>
            {
                switch (allTasksCompleted.Status)
                {
                    case TaskStatus.RanToCompletion:
                        tcs.SetResult(null);
                        break;

                    case TaskStatus.Canceled:
                        // When the run ends canceled and a terminating exception was recorded, the
                        // caller sees that exception instead of a bare cancellation.
                        if (terminalExceptionFerry != null)
                        {
                            tcs.SetException(terminalExceptionFerry);
                        }
                        else
                        {
                            tcs.SetCanceled();
                        }
                        break;

                    case TaskStatus.Faulted:
                        var aggregatedEx = allTasksCompleted.Exception;
                        // Flatten merges the per-partition AggregateExceptions into one level, so
                        // the caller sees the individual body exceptions directly.
                        var flattenedAe = allTasksCompleted.Exception?.Flatten();

                        if (flattenedAe != null) aggregatedEx = flattenedAe;

                        tcs.SetException(aggregatedEx);
                        break;
                }

                // Disposed only after every loop has finished with the token.
                linkedCts.Dispose();
            });

            return tcs.Task;
        }

        public static Task ForEachAsync<T>(this IEnumerable<T> source, ParallelOptions parallelOptions, Func<T, Task> body)
        {
            // Passes CancellationToken.None rather than parallelOptions.CancellationToken, and no
            // terminating types.
            return source.ForEachAsync(parallelOptions.TaskScheduler, parallelOptions.MaxDegreeOfParallelism, body, CancellationToken.None);
        }

        public static Task ForEachAsync<T>(this IEnumerable<T> source, ParallelOptions parallelOptions, Func<T, Task> body, CancellationToken ct, Type[] terminatingExceptionTypes = null)
        {
            return source.ForEachAsync(parallelOptions.TaskScheduler, parallelOptions.MaxDegreeOfParallelism, body, ct, terminatingExceptionTypes);
        }

        private static int CalculatePartitionCount<T>(TaskScheduler scheduler, IEnumerable<T> source, int degreeOfParallelism)
        {
            // Example: degreeOfParallelism 0 on the default scheduler, whose
            // MaximumConcurrencyLevel is int.MaxValue, gives 8 partitions; with 3 items it drops
            // to 3.
            if (degreeOfParallelism <= 0) degreeOfParallelism = 8;

            int partitionCount = degreeOfParallelism > MAX_CONCURRENCY ? MAX_CONCURRENCY : degreeOfParallelism;

            // A scheduler cap between 1 and 99 replaces the requested value whether it is larger
            // or smaller: a request of 2 on a scheduler capped at 4 yields 4.
            if (scheduler.MaximumConcurrencyLevel > 0 && scheduler.MaximumConcurrencyLevel < MAX_CONCURRENCY)
            {
                partitionCount = scheduler.MaximumConcurrencyLevel;
            }

            var itemCount = source.Count();

            if (itemCount < partitionCount)
            {
                partitionCount = itemCount;
            }

            // Keeps the count at least 1 when the source is empty.
            if (partitionCount == 0) partitionCount = 1;

            return partitionCount;
        }
    }
}
