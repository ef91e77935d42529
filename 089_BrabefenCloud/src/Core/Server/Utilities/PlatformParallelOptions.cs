using System.Threading.Tasks;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// Subclass of ParallelOptions that constructs a ParallelOptions object and will
    /// also setup the TaskScheduler based on the MaxDegreeOfParallelism.
    /// This will help limit the number of parallel tasks to what we would like to for each Platform.
    /// </summary>
    public class PlatformParallelOptions : ParallelOptions
    {
        public PlatformParallelOptions(int maxDegreeOfParallelism)
        {
            this.MaxDegreeOfParallelism = maxDegreeOfParallelism;
            this.TaskScheduler = new LimitedConcurrencyLevelTaskScheduler(maxDegreeOfParallelism);
        }
    }
}
