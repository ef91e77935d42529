using Brabefen.Actions;
using Brabefen.Jobs.Options;

namespace Brabefen.Jobs.Options
{
    public class JobRunnerOptions : ActionOptions
    {
        /// <summary>Run the jobs as UserName instead of the current account.</summary>
        public bool RunAsUserName { get; set; }
        public string UserName { get; set; }
    }
}

namespace Brabefen.Jobs.Actions
{
    public delegate void ActionStatusChangedHandler(ActionStatus status);

    /// <summary>Runs stored jobs one after another, passing on their operations and its own status.</summary>
    public class JobRunner : Action<JobRunnerOptions>
    {
        private readonly Job[] m_jobs;

        public JobRunner(Job[] jobs)
        {
            m_jobs = jobs;
        }

        public event ActionOperationEventHandler OperationUpdated;
        public event ActionStatusChangedHandler StatusChanged;

        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            if (ActionOptions.RunAsUserName)
                throw new System.NotSupportedException("Running jobs as another user (" + ActionOptions.UserName + ") is not supported on this platform.");
            SetStatus(ActionStatus.StartingUp);
            SetStatus(ActionStatus.Running);
            foreach (Job job in m_jobs)
            {
                if (CheckForAbort())
                {
                    SetStatus(ActionStatus.Cancelling);
                    break;
                }
                job.Action.OperationStarted += FireOperationStarted;
                job.Action.OperationFinished += FireOperationFinished;
                try
                {
                    job.Status = ActionStatus.Running;
                    job.Action.Run(job.Source, job.Target);
                }
                catch (System.Exception ex)
                {
                    LogItem failure = new LogItem("Run Job", job.JobID, "", "", ActionOperationStatus.Failure) { Information = ex.Message, Details = ex.ToString(), Exception = ex };
                    FireOperationFinished(failure);
                }
                finally
                {
                    job.Status = ActionStatus.Completed;
                    job.Action.OperationStarted -= FireOperationStarted;
                    job.Action.OperationFinished -= FireOperationFinished;
                    if (OperationUpdated != null)
                        OperationUpdated(new LogItem("Run Job", job.JobID, "", "", ActionOperationStatus.Completed));
                }
            }
            SetStatus(ActionStatus.Completed);
        }

        private void SetStatus(ActionStatus status)
        {
            if (StatusChanged != null)
                StatusChanged(status);
        }
    }
}
