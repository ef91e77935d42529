using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Actions;

namespace Brabefen.Jobs
{
    /// <summary>Strings (such as job ids) that an action can take as its source.</summary>
    public class StringCollection : List<string>, IXMLAbleList
    {
        object IXMLAbleList.this[int index]
        {
            get { return this[index]; }
        }
    }

    /// <summary>An action with the source and target it runs on, kept so it can be run (again) later.</summary>
    public class Job
    {
        public Job(Brabefen.Actions.Action action, IXMLAbleList source, IXMLAbleList target)
        {
            JobID = Guid.NewGuid().ToString();
            Action = action;
            Source = source;
            Target = target;
            Created = DateTime.UtcNow;
        }

        public string JobID { get; private set; }
        public Brabefen.Actions.Action Action { get; private set; }
        public IXMLAbleList Source { get; private set; }
        public IXMLAbleList Target { get; private set; }
        public DateTime Created { get; private set; }
        public ActionStatus Status { get; internal set; }
    }

    /// <summary>The jobs of this process, by id.</summary>
    public class JobHistoryStore
    {
        private readonly Dictionary<string, Job> m_jobs = new Dictionary<string, Job>();

        public void AddJob(Job job)
        {
            lock (m_jobs)
                m_jobs[job.JobID] = job;
        }

        /// <summary>The stored jobs with these ids, in that order; an unknown id is an error.</summary>
        public IEnumerable<Job> GetJobs(string[] jobIds)
        {
            lock (m_jobs)
                return jobIds.Select(id =>
                {
                    Job job;
                    if (!m_jobs.TryGetValue(id.Trim(), out job))
                        throw new KeyNotFoundException("No job " + id + " in the job history.");
                    return job;
                }).ToList();
        }
    }

    /// <summary>Jobs to be written to a history store; Update stores the ones added since.</summary>
    public class JobCollection : List<Job>
    {
        private readonly JobHistoryStore m_store;

        public JobCollection(JobHistoryStore store)
        {
            m_store = store;
        }

        public void Update()
        {
            foreach (Job job in this)
                m_store.AddJob(job);
        }
    }
}
