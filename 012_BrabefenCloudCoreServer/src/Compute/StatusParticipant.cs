using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Activities.Persistence;
using System.Threading;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Compute;
using System.Activities.Tracking;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using Brabefen.Cloud.Core.Server.Models;
using System.Activities;
using Brabefen.Cloud.Core.Server.Compute.Tracking;

namespace Brabefen.Cloud.Core.Server.Compute
{
    /// <summary>
    /// A Mechanism to store a status of jobs given to the <see cref="Brabefen.Cloud.Core.Server.Compute.WorkflowManager"/>.
    /// </summary>
    public sealed class StatusParticipant : PersistenceParticipant, IDisposable
    {
        private CancellationToken _suspendToken;
        private CancellationTokenSource _suspendTokenSource;
        private CancellationToken _abortToken;
        private CancellationTokenSource _abortTokenSource;
        #region Metric Storage
        private Guid _jobId;
        private string _jobName;
        private string _submittedBy;
        private string _tenant;
        private string _jobStatus;
        private string _message;
        private string _stepStatus;
        private string _milestone;
        private ITraceEventProvider _logger;
        private int _waitingBookmarkCount;
        private string _waitReason;
        private string _lastWorker;
        private string _lastError;
        private string _lastWarning;
        private int _warningCount;
        private int _errorCount;
        private int _milestoneProgress;
        private Journal _journal;
        private ISupplementalsBase _supplementals;
        #endregion
        #region Token Accessors
        /// <summary>
        /// Provides access to the cancellation token source for suspend.
        /// </summary>
        public CancellationToken SuspendToken
        {
            get { return _suspendToken; }
            set { _suspendToken = value; }
        }

        /// <summary>
        /// Provides access to the cancellation token source used to request a suspend.
        /// </summary>
        public CancellationTokenSource SuspendTokenSource
        {
            get { return _suspendTokenSource; }
            set { _suspendTokenSource = value; }
        }

        /// <summary>
        /// Provides access to the abort token for cancellation.
        /// </summary>
        public CancellationToken AbortToken
        {
            get { return _abortToken; }
            set { _abortToken = value; }
        }

        /// <summary>
        /// Provides access to the cancellation token source used to request an abort.
        /// </summary>
        public CancellationTokenSource AbortTokenSource
        {
            get { return _abortTokenSource; }
            set { _abortTokenSource = value; }
        }

        /// <summary>
        /// Simple method used to check if cancellation has been requested.
        /// </summary>
        /// <param name="writeJournal">To write or not to write</param>
        /// <returns>True if cancellation is pending.</returns>
        public bool ShouldExit(Boolean writeJournal = false)
        {
            if (AbortToken.IsCancellationRequested)
            {
                if (writeJournal)
                    Journal.WriteEntry("Abort Requested... Aborting {0}...", this.Milestone);

                return true;
            }

            if (SuspendToken.IsCancellationRequested)
            {
                if (writeJournal)
                    Journal.WriteEntry("Suspend Requested... Suspending {0}...", this.Milestone);

                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// The job id of data under security.
        /// </summary>
        public Guid JobId
        {
            get { return _jobId; }
            set { _jobId = value; }
        }

        /// <summary>
        /// The human readable name of the job.
        /// </summary>
        public string JobName
        {
            get { return _jobName; }
            set { _jobName = value; }
        }

        /// <summary>
        /// Who submitted the job.
        /// </summary>
        public string SubmittedBy
        {
            get { return _submittedBy; }
            set { _submittedBy = value; }
        }

        /// <summary>
        /// The tenant that the job is running under.
        /// </summary>
        public string Tenant
        {
            get { return _tenant; }
            set { _tenant = value; }
        }

        /// <summary>
        /// The current status of the job (Waiting, Running, Aborted, etc)
        /// </summary>
        public string JobStatus
        {
            get { return _jobStatus; }
            set { _jobStatus = value; }
        }

        /// <summary>
        /// Any message about the job's current status.
        /// </summary>
        public string Message
        {
            get { return _message; }
            set { _message = value; }
        }

        /// <summary>
        /// The status of the different steps or sub-jobs that are currently running.
        /// </summary>
        public string StepStatus
        {
            get { return _stepStatus; }
            set { _stepStatus = value; }
        }

        /// <summary>
        /// The current milestone that the job is working on.
        /// </summary>
        public string Milestone
        {
            get { return _milestone; }
            set 
            {
                if (_milestone != value)
                {
                    _milestone = value;
                    _milestoneProgress = 0;
                }
            }
        }

        /// <summary>
        /// The amount of pending bookmarks that have been recorded.
        /// </summary>
        public int WaitingBookmarkCount
        {
            get { return _waitingBookmarkCount; }
            set { _waitingBookmarkCount = value; }
        }

        /// <summary>
        /// The reason that the job is waiting (Suspended).
        /// </summary>
        public string WaitReason
        {
            get { return _waitReason; }
            set { _waitReason = value; }
        }

        /// <summary>
        /// The last worker that the job ran on.
        /// </summary>
        public string LastWorker
        {
            get { return _lastWorker; }
            set { _lastWorker = value; }
        }

        /// <summary>
        /// Any errors that the job has encountered.
        /// </summary>
        public string LastError
        {
            get { return _lastError; }
            set { _lastError = value; }
        }

        /// <summary>
        /// Any recent warnings that the job has had.
        /// </summary>
        public string LastWarning
        {
            get { return _lastWarning; }
            set { _lastWarning = value; }
        }

        /// <summary>
        /// The total amount of warnings.
        /// </summary>
        public Int32 WarningCount
        {
            get { return _warningCount; }
            set { _warningCount = value; }
        }

        /// <summary>
        /// The total amount of errors.
        /// </summary>
        public Int32 ErrorCount
        {
            get { return _errorCount; }
            set { _errorCount = value; }
        }

        /// <summary>
        /// The completion percentage of the current milestone.
        /// </summary>
        public int MilestoneProgress
        {
            get { return _milestoneProgress; }
            set { _milestoneProgress = value; }
        }

        /// <summary>
        /// The object to write logs to.
        /// </summary>
        public IJobJournal Journal
        {
            get { return _journal; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="logger"></param>
        /// <param name="metrics"></param>
        public StatusParticipant(ICoreServiceFactory factory, ITraceEventProvider logger, SupplementalsBase metrics)
        {
            Guard.ArgumentNotNull(logger, "logger");
            _logger = logger;

            Guard.ArgumentNotNull(metrics, "supplementals");
            _supplementals = metrics;
            this.OnMilestoneCompleted += _supplementals.OnMilestoneCompleted;
            this.OnMilestoneStarted += _supplementals.OnMilestoneStarted;

            _journal = new Journal(factory, statusExtension: this);

            _suspendTokenSource = new CancellationTokenSource();
            _suspendToken = _suspendTokenSource.Token;

            AbortTokenSource = new CancellationTokenSource();
            AbortToken = AbortTokenSource.Token;
        }

        /// <summary>
        /// Provides access to the propertylist.
        /// </summary>
        public static List<XName> PropertyList { get { return _propertyList; } }

        // Creates a Namespace for the Extension.
        private static readonly XNamespace xNS = XNamespace.Get("http://workflowstatus.example/WorkflowStatus");

        private static List<XName> _propertyList = new List<XName>
        {
            xNS.GetName("JobId"),
            xNS.GetName("JobName"),
            xNS.GetName("Tenant"),
            xNS.GetName("JobStatus"),
            xNS.GetName("StepStatus"),
            xNS.GetName("Message"),
            xNS.GetName("Milestone"),
            xNS.GetName("WaitReason"),
            xNS.GetName("LastWorker"),
            xNS.GetName("LastWarning"),
            xNS.GetName("LastError"),
            xNS.GetName("WarningCount"),
            xNS.GetName("ErrorCount"),
            xNS.GetName("MilestoneProgress"),
            xNS.GetName("Metrics"),
            xNS.GetName("WaitingBookmarkCount")
        };

        #region PersistenceParticipant members

        protected override void CollectValues(out IDictionary<XName, object> readWriteValues, out IDictionary<XName, object> writeOnlyValues)
        {
            // Creates a container to hold the data to be persisted.
            readWriteValues = new Dictionary<XName, object>();

            // Gives the Container to Workflow to Persist in runtime.
            readWriteValues.Add(xNS.GetName("JobId"), this.JobId);
            readWriteValues.Add(xNS.GetName("JobName"), this.JobName);
            readWriteValues.Add(xNS.GetName("SubmittedBy"), this.SubmittedBy);
            readWriteValues.Add(xNS.GetName("Tenant"), this.Tenant);
            readWriteValues.Add(xNS.GetName("JobStatus"), this.JobStatus);
            readWriteValues.Add(xNS.GetName("StepStatus"), this.StepStatus);
            readWriteValues.Add(xNS.GetName("Message"), this.Message);
            readWriteValues.Add(xNS.GetName("Milestone"), this.Milestone);
            readWriteValues.Add(xNS.GetName("WaitReason"), this.WaitReason);
            readWriteValues.Add(xNS.GetName("LastWorker"), this.LastWorker);
            readWriteValues.Add(xNS.GetName("LastError"), this.LastError);
            readWriteValues.Add(xNS.GetName("LastWarning"), this.LastWarning);
            readWriteValues.Add(xNS.GetName("WarningCount"), this.WarningCount);
            readWriteValues.Add(xNS.GetName("ErrorCount"), this.ErrorCount);
            readWriteValues.Add(xNS.GetName("MilestoneProgress"), this.MilestoneProgress);
            readWriteValues.Add(xNS.GetName("Metrics"), this.Metrics.ToString());
            readWriteValues.Add(xNS.GetName("WaitingBookmarkCount"), this.WaitingBookmarkCount);

            writeOnlyValues = null;
        }


        protected override void PublishValues(IDictionary<XName, object> readWriteValues)
        {
            this.JobId = (Guid)readWriteValues[xNS.GetName("JobId")];
            this.JobName = (String)readWriteValues[xNS.GetName("JobName")];
            this.SubmittedBy = (String)readWriteValues[xNS.GetName("SubmittedBy")];
            this.Tenant = (String)readWriteValues[xNS.GetName("Tenant")];
            this.JobStatus = (String)readWriteValues[xNS.GetName("JobStatus")];
            this.StepStatus = (String)readWriteValues[xNS.GetName("StepStatus")];
            this.Message = (String)readWriteValues[xNS.GetName("Message")];
            this.Milestone = (String)readWriteValues[xNS.GetName("Milestone")];
            this.WaitReason = (String)readWriteValues[xNS.GetName("WaitReason")];
            this.LastWorker = (String)readWriteValues[xNS.GetName("LastWorker")];
            this.LastError = (String)readWriteValues[xNS.GetName("LastError")];
            this.LastWarning = (String)readWriteValues[xNS.GetName("LastWarning")];
            this.WarningCount = (Int32)readWriteValues[xNS.GetName("WarningCount")];
            this.ErrorCount = (Int32)readWriteValues[xNS.GetName("ErrorCount")];
            this.MilestoneProgress = (Int32)readWriteValues[xNS.GetName("MilestoneProgress")];
            this.Metrics = SupplementalsBase.LoadFromString((String)readWriteValues[xNS.GetName("Metrics")]);
            this.WaitingBookmarkCount = (Int32)readWriteValues[xNS.GetName("WaitingBookmarkCount")];
            base.PublishValues(readWriteValues);
        }

        #endregion

        /// <summary>
        /// Sets the <see cref="ISupplementals"/>.Progress value.
        /// </summary>
        /// <param name="name">The name of the requested milestone.</param>
        /// <param name="progress">An integer value representing a percentage.</param>
        /// <remarks>There can only be 1 milestone currently active.  
        /// The milestone MUST match the requested milestone property.  
        /// Progress MUST have a value between 0 - 100.
        /// Progress must be committed to store only that value.</remarks>
        public void SetProgress(string name, int progress)
        {
            Guard.ArgumentNotNullOrEmptyString(name, "name");
            Guard.ArgumentNotGreaterThan(progress, 100, "progress");

            if (0 > progress || 100 < progress)
            {
                throw new ArgumentOutOfRangeException("Milestone Progress value represents a Percentage and must fall between 0 and 100.");
            }

            if (Milestone != null && name != Milestone)
            {
                if(MilestoneProgress != 100)
                    throw new ArgumentOutOfRangeException(string.Format("Milestone update for ({0}) does not apply to current milestone ({1}) which is only {2}% complete.", name, this.Milestone, MilestoneProgress));
            }

            this.Milestone = name;
            this.MilestoneProgress = progress;
        }

        /// <summary>
        /// Begins the <see cref="ISupplementals"/> Milestone.
        /// </summary>
        public void BeginMilestone(string name, ICoreServiceFactory factory)
        {
            Milestone = name;
            if (!string.IsNullOrEmpty(_milestone))
            {
                if (OnMilestoneStarted != null)
                {
                    OnMilestoneStarted(_milestone);
                }
            }

            UpdateJobMileStone(factory, name, MilestoneProgress);

        }

        /// <summary>
        /// Completes a milestone with the value provided in the name param.
        /// </summary>
        /// <param name="name">The name of the milestone.</param>
        public void CompleteMilestone(string name, NativeActivityContext context)
        {
            Guard.ArgumentNotNullOrEmptyString(name, "name");

            if (Milestone != null && name != Milestone)
            {
                throw new ArgumentOutOfRangeException(string.Format("Milestone completion cannot be committed for ({0}) because this is not the currently active milestone. Currently active milestone is ({1})", name, this.Milestone));
            }

            if (!string.IsNullOrEmpty(_milestone))
            {
                if (OnMilestoneCompleted != null)
                {
                    OnMilestoneCompleted(_milestone);
                }
            }

            ICoreServiceFactory factory = context.GetExtension<ICoreServiceFactory>();

            UpdateJobMileStone(factory, name, 100);

            context.Track(new JobMilestone(name, 100));

            // Keep these for local updates.
            this.Milestone = name;
            this.MilestoneProgress = 100;
        }

        private void UpdateJobMileStone(ICoreServiceFactory factory, string milestoneName, int? milestoneProgress = null)
        {
            var jobManager = new JobManager(factory, "jobs", "InstanceStorage", "jobs-cmd");
            var job = jobManager.GetJob(this.JobId);
            job.Milestone = milestoneName;
            if (milestoneProgress.HasValue)
            {
                job.MilestoneProgress = milestoneProgress.Value;
            }
            jobManager.UpdateJobProperties(job, new List<string> { "Milestone", "MilestoneProgress" });
        }

        /// <summary>
        /// Simple method to log exceptions.
        /// </summary>
        /// <param name="ex"></param>
        public void Error(Exception ex)
        {
            ErrorCount++;
            LastError = ex.Message;
            _logger.TraceError(ex);
        }

        /// <summary>
        /// Simple method to log warnings.
        /// </summary>
        /// <param name="msg"></param>
        public void Warn(string msg)
        {
            WarningCount++;
            LastWarning = msg;
            _logger.TraceWarning(msg);
        }

        public MilestoneStartedHandler OnMilestoneStarted { get; set; }

        public MilestoneCompletedHandler OnMilestoneCompleted { get; set; }

        [Obsolete("This property encourages an undesirable level of tight coupling between core and application workflows.")]
        public ISupplementalsBase Metrics
        {
            get
            {
                // Failsafe
                if (_supplementals == null)
                {
                    _supplementals = new SupplementalsDefault();
                }

                return _supplementals;
            }
            set
            {
                if (value == _supplementals)
                    { return; }

                this.OnMilestoneCompleted -= _supplementals.OnMilestoneCompleted;
                this.OnMilestoneStarted -= _supplementals.OnMilestoneStarted;
                _supplementals.Dispose();
                _supplementals = value ?? new SupplementalsDefault();

                this.OnMilestoneCompleted += _supplementals.OnMilestoneCompleted;
                this.OnMilestoneStarted += _supplementals.OnMilestoneStarted;
            }
        }

        // Ideally, we make no reference to the IsDisposed as it avoids de-referencing issues in outbound 
        // callees.
        bool _isDisposed = false;
        public bool IsDisposed
        {
            get { return _isDisposed; }
        }
        public void Dispose()
        {
            _isDisposed = true;
            if (_supplementals != null)
            {
                _supplementals.Dispose();
                _supplementals = null;
                this._abortTokenSource?.Dispose();
                this._suspendTokenSource?.Dispose();
            }
        }
    }
}
