using Brabefen.Jobs;

namespace Melretro.Dorvetro.Framework
{
    /// <summary>The restore framework's process-wide state: the history of the jobs it has set up.</summary>
    public static class Framework
    {
        private static readonly object s_lock = new object();
        private static JobHistoryStore s_jobHistoryStore;

        /// <summary>Sets up the job history; later calls keep the one there is.</summary>
        public static void Initialize()
        {
            lock (s_lock)
            {
                if (s_jobHistoryStore == null)
                    s_jobHistoryStore = new JobHistoryStore();
            }
        }

        public static JobHistoryStore GetJobHistoryStore()
        {
            Initialize();
            return s_jobHistoryStore;
        }
    }
}
