using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// These enumerable extensions are meant to replace the Parallel.ForEach with an async version so that
    /// our platform code can run tasks that utilize async methods inside the block. The Parallel.ForEach library
    /// would kill the thread upon hitting a method that utilized asyncs methods and would stop the task operation (our timeout would be hit too early then).
    /// </summary>
    public static class PlatformEnumerableExtensions
    {
        /// <summary>
        /// The maximum number of tasks to use while enumerating a list.
        /// </summary>
        public const int MAX_CONCURRENCY = 100;

        /// <summary>
        /// Overload of the core ForEachAsync extention method to make it easier to call with a ParallelOptions argument.
        /// </summary>
        public static Task ForEachAsync<T>(
            this IEnumerable<T> source, ParallelOptions dop, PlatformSessionFactory factory, Func<T, IPlatformSession, Task> body)
        {
            return ForEachAsync<T>(source, dop.TaskScheduler, factory, body);
        }

        /// <param name="source">The source list to enumerate.</param>
        /// <param name="scheduler">The task scheduler to use for the task operations.</param>
        /// <param name="factory">The platform session factory used to create a session per task/</param>
        /// <param name="body">The action to perform on each item in the source list.</param>
        public static Task ForEachAsync<T>(
            this IEnumerable<T> source, TaskScheduler scheduler, PlatformSessionFactory factory, Func<T, IPlatformSession, Task> body)
        {
            if (source == null || source.Count() == 0)
            {
                return Task.FromResult(0);
            }

            int partitionCount = CalculatePartitionCount(scheduler, source);
            
            var partitions = Partitioner.Create(source).GetPartitions(partitionCount).ToList();
            var taskFactory = new TaskFactory(scheduler);
            var tasks = new List<Task>();

            for (int i = 0; i < partitions.Count; ++i)
            {
                var partition = partitions[i];

                Task t = taskFactory.StartNew(async () =>
                {
                    using (partition)
                    {
                        IPlatformSession session = factory.CreateSession();
                        while (partition.MoveNext())
                        {
                            await body(partition.Current, session).ConfigureAwait(false);
                        }
                    }
                }, CancellationToken.None, TaskCreationOptions.HideScheduler, scheduler).Unwrap();

                tasks.Add(t);
            }

            return Task.WhenAll(tasks);
        }

        private static int CalculatePartitionCount<T>(TaskScheduler scheduler, IEnumerable<T> source)
        {
            int maxConcurrency = 8;
            if (scheduler.MaximumConcurrencyLevel > 0 && scheduler.MaximumConcurrencyLevel < MAX_CONCURRENCY)
            {
                maxConcurrency = scheduler.MaximumConcurrencyLevel;
            }

            // If the result, if set, was less than our MaxConcurrency, then reset to the count.
            int numResults = source.Count();
            if (numResults < maxConcurrency)
            {
                maxConcurrency = numResults;
            }

            // Ensure we have a concurrency of at least 1.
            if (maxConcurrency == 0)
            {
                maxConcurrency = 1;
            }
            return maxConcurrency;
        }
    }
}
