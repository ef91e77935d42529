namespace Brabefen.Jobs
{
    /// <summary>The job history the job manager shows: jobs added to Jobs are stored by Jobs.Update.</summary>
    public class JobHistoryDb
    {
        public JobHistoryDb() : this(new JobHistoryStore())
        {
        }

        public JobHistoryDb(JobHistoryStore store)
        {
            Store = store;
            Jobs = new JobCollection(store);
        }

        public JobHistoryStore Store { get; private set; }

        public JobCollection Jobs { get; private set; }
    }
}
