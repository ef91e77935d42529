/*
 * JobMessage is the stored and serialized record of one job, kept in JobsTable with Id as its key
 * and linked to a definition row. It holds what to run (flow name, arguments, routes, user
 * context) and the status, counters, timestamps and milestone fields an engine updates while
 * running it. Routes live in a private list: storage reaches it through a private property, and
 * callers read a read-only view and change it only through AddRoute and RemoveRoute.
 * CreateJobDefinition and CreateJobTombstone copy the job's fields into new records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;

using Brabefen.Cloud.Core.Server.Compute.Tracking;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Models
{
    [SqlTable("JobsTable")]
    [DataContract]
    public class JobMessage : ITenantDataEntity
    {
        /// <summary>
        /// Property names of this class, mostly status, counters, timestamps and identifying
        /// fields, that make up a smaller subset of the record. The entries are plain strings, so
        /// renaming one of those properties does not update this list.
        /// </summary>
        public static readonly List<string> LiteProps = new List<string>
        {
            "Status",
            "WarningCount",
            "ErrorCount",
            "LastError",
            "LastWarning",
            "Milestone",
            "Metrics",
            "WaitingBookmarkCount",
            "Resumed",
            "Started",
            "Completed",
            "HostName",
            "RetryCount",
            "Name",
            "Started",
            "Verb",
            "DefinitionId",
            "AutoResume",
            "SuspendType"
        };

        /// <summary>
        /// Primary key of the jobs table. Each Reset generates a new value, including the Reset the
        /// constructor runs.
        /// </summary>
        private Guid _id;
        [DataMember]
        [SqlKey]
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Links the job to its row in JobDefinitionsTable. It is Guid.Empty after Reset until a
        /// definition is assigned or CreateJobDefinition sets it.
        /// </summary>
        private Guid _definitionId;
        [DataMember]
        [SqlForeignKey("JobDefinitionsTable")]
        public Guid DefinitionId
        {
            get { return _definitionId; }
            set { _definitionId = value; }
        }

        private string _tenancy;
        [DataMember]
        public string Tenant
        {
            get { return _tenancy; }
            set { _tenancy = value; }
        }


        /// <summary>
        /// Serialized and stored form of the routes, written to the Routes column. It reads and
        /// writes the same _routes field that the public Routes view wraps, and it is private so
        /// outside code cannot replace the list.
        /// </summary>
        [DataMember]
        [Column("Routes")]
        private List<Route> _RoutesRW
        {
            get { return _routes; }
            set { _routes = value; }
        }

        private string _flowname;
        [DataMember]
        public string FlowName
        {
            get { return _flowname; }
            set { _flowname = value; }
        }

        private string _name;
        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _submittedBy = null;
        [DataMember]
        public string SubmittedBy
        {
            get { return _submittedBy; }
            set { _submittedBy = value; }
        }

        private string _submittedToQueueName = null;
        [DataMember]
        public string SubmittedToQueueName
        {
            get { return _submittedToQueueName; }
            set { _submittedToQueueName = value; }
        }


        private string _description = null;
        [DataMember]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        private string _suspendType = null;
        [DataMember]
        public string SuspendType
        {
            get { return _suspendType; }
            set { _suspendType = value; }
        }

        /// <summary>
        /// Reset empties the existing dictionary rather than replacing it, so a reference taken
        /// from this getter before Reset is cleared as well.
        /// </summary>
        private Dictionary<string, object> _flowArgs;
        [DataMember]
        public Dictionary<string, object> FlowArgs
        {
            get { return _flowArgs; }
            set { _flowArgs = value; }
        }

        private UserContext _userContext;
        [DataMember]
        public UserContext UserContext
        {
            get { return _userContext; }
            set { _userContext = value; }
        }

        /// <summary>
        /// Read-only wrapper over the live list, so it reflects later AddRoute and RemoveRoute
        /// calls. It is excluded from storage because _RoutesRW carries the same data.
        /// </summary>
        private List<Route> _routes;
        [StorageIgnore]
        public IReadOnlyList<Route> Routes { get { return _routes.AsReadOnly(); } }

        private DateTime? _created;
        [DataMember]
        public DateTime? Created
        {
            get { return _created; }
            set { _created = value; }
        }

        private DateTime? _modified;
        [DataMember]
        public DateTime? LastModified
        {
            get { return _modified; }
            set { _modified = value; }
        }

        private string _verb;
        [DataMember]
        public string Verb
        {
            get { return _verb; }
            set { _verb = value; }
        }

        // NOTE: old storage mechanism chokes on what is supposed to be aliased to the kv 'Status'
        private string _state;
        /// <summary>
        /// The Can… checks below compare this with exact, case-sensitive strings, so a value such
        /// as "running" passes none of them.
        /// </summary>
        [DataMember]
        [PropertyAlias("state")]
        public string Status
        {
            get { return _state; }
            set { _state = value; }
        }

        /// <summary>
        /// Indicates the number of warnings that were generated during the execution of this job
        /// </summary>
        [DataMember]
        public int WarningCount { get; set; }

        /// <summary>
        /// Indicates the number of errors that were generated during the execution of this job
        /// </summary>
        [DataMember]
        public int ErrorCount { get; set; }

        private string _lastWarning = null;
        [DataMember]
        public string LastWarning
        {
            get { return _lastWarning; }
            set { _lastWarning = value; }
        }
        private string _lastError = null;
        [DataMember]
        public string LastError
        {
            get { return _lastError; }
            set { _lastError = value; }
        }

        /// <summary>
        /// A timestamp that tracks the last time the job message was updated by the engine that is managing the workflow.
        /// </summary>
        [DataMember]
        public DateTime HeartBeat { get; set; }

        private Guid _flowInstanceId = Guid.Empty;
        [DataMember]
        public Guid FlowInstanceId
        {
            get { return _flowInstanceId; }
            set { _flowInstanceId = value; }
        }

        /// <summary>
        /// The current running state the of the job
        /// </summary>
        private string _milestone;
        [DataMember]
        public string Milestone
        {
            get { return _milestone; }
            set { _milestone = value; }
        }

        /// <summary>
        /// The current completion percentage (0-100) associated with the current milestone state of the job
        /// </summary>
        private int _milestoneProgress;
        [DataMember]
        public int MilestoneProgress
        {
            get { return _milestoneProgress; }
            set { _milestoneProgress = value; }
        }

        private string _hostName = string.Empty;
        [DataMember]
        public string HostName
        {
            get { return _hostName; }
            set { _hostName = value; }
        }

        /// <summary>
        /// The number of times that this job has been retried due to transient failures
        /// </summary>
        private int _retryCount;
        [DataMember]
        public int RetryCount
        {
            get { return _retryCount; }
            set { _retryCount = value; }
        }

        /// <summary>
        /// How many bookmarks are needed from external implementors in order to resume a parent workflow.
        /// </summary>
        private int _waitingBookmarkCount;
        [DataMember]
        public int WaitingBookmarkCount
        {
            get { return _waitingBookmarkCount; }
            set { _waitingBookmarkCount = value; }
        }

        /// <summary>
        /// A timestamp of when the job message was started by an engine.
        /// </summary>
        [DataMember]
        public DateTime? Started { get; set; }

        /// <summary>
        /// A timestamp of when the job message was resumed by an engine.
        /// </summary>
        [DataMember]
        public DateTime? Resumed { get; set; }

        /// <summary>
        /// A timestamp of when the job message was completed by an engine.
        /// </summary>
        [DataMember]
        public DateTime? Completed { get; set; }

        /// <summary>
        /// A timestamp that governs when the job submitter is expecting a job that is in the suspended state should be automatically resumed.
        /// </summary>
        [DataMember]
        public DateTime? AutoResume { get; set; }

        /// <summary>
        /// An opaque string reference of who or what initiated the job.
        /// </summary>
        [DataMember]
        public string InitiatedBy { get; set; }

        private string _viewModel = null;
        [DataMember]
        public string ViewModel
        {
            get { return _viewModel; }
            set { _viewModel = value; }
        }

        /// <summary>
        /// Null means the supplementals are not yet created or loaded. The getter replaces null
        /// with a SupplementalsDefault, so Metrics never returns null.
        /// </summary>
        private ISupplementalsBase _supplementals = null;
        /// <summary>
        /// The Obsolete flag is false, so references raise a build warning, not an error. The
        /// property is excluded from storage because SerializableMetrics stores its text form.
        /// </summary>
        [StorageIgnore]
        [Obsolete("This property encourages an undesirable level of tight coupling between core and application workflows.",false)]
        public ISupplementalsBase Metrics
        {
            get
            {
                // The first read on a new instance stores a default object that later reads
                // return; this includes the read SerializableMetrics makes when saving.
                if (null == _supplementals)
                {
                    _supplementals = new SupplementalsDefault();
                }
                return _supplementals;
            }
            set
            {
                _supplementals = value;
            }
        }

        /// <summary>
        /// Text form of Metrics, kept in the Metrics column. Reading it returns the text of the
        /// non-null supplementals object. Writing it replaces _supplementals with whatever
        /// SupplementalsBase.LoadFromString returns for the stored text.
        /// </summary>
        [DataMember]
        [Column("Metrics")]
        [SuppressMessage("SonarLint.CodeSmell", "S1144:UnusedPrivateMember", Justification = Constants.Justifications.DynamicDotNetMemberCallOnDataObject)]
        private string SerializableMetrics
        {
            get { return Metrics.ToString(); }
            set { _supplementals = SupplementalsBase.LoadFromString(value); }
        }

        public JobMessage()
        {
            this.Reset();
        }

        /// <summary>
        /// Sets a new Id and empty strings, empties the flow arguments and routes, creates a new
        /// UserContext and zeroes the bookmark and retry counts. Status, warning and error counts,
        /// timestamps, Description, Metrics and the other progress fields keep their values. The
        /// collections are cleared in place, so anyone holding them sees them emptied.
        /// </summary>
        public void Reset()
        {
            this._id = Guid.NewGuid();
            this._definitionId = Guid.Empty;
            this._tenancy = string.Empty;
            this._flowname = string.Empty;
            if (null == this._flowArgs) this._flowArgs = new Dictionary<string, object>();
            this._flowArgs.Clear();
            if (null == this._routes) this._routes = new List<Route>();
            this._routes.Clear();
            this._hostName = string.Empty;
            this._name = string.Empty;
            this._userContext = new UserContext();
            this._waitingBookmarkCount = 0;
            this._retryCount = 0;
            this._viewModel = string.Empty;
        }

        /// <summary>
        /// Only a Running job can be suspended. A null Status makes this check and the two below
        /// return false.
        /// </summary>
        public bool CanBeSuspended()
        {
            return string.Equals(Status, "Running");
        }
        public bool CanBeAborted()
        {
            return string.Equals(Status, "Queued") || string.Equals(Status, "Running") || string.Equals(Status, "Suspended");
        }
        /// <summary>
        /// Suspended, Aborting and Stalled jobs pass this check, so a job partway through aborting
        /// can be resumed, while a Running job cannot.
        /// </summary>
        public bool CanBeResumed()
        {
            return string.Equals(Status, "Suspended") || string.Equals(Status, "Aborting") || string.Equals(Status, "Stalled");
        }

        /// <summary>
        /// Adds a route to this job message
        /// </summary>
        /// <param name="route"></param>
        /// <returns>true if the route was added</returns>
        public bool AddRoute(Route route)
        {
            bool ret = true;

            // Route does not override equality, so Contains matches by reference. Adding the same
            // Route object twice fails the second time, but a separate Route with identical
            // contents is accepted.
            if (null == route || _routes.Contains(route))
                ret = false;

            if (ret)
                _routes.Add(route);

            return ret;
        }

        /// <summary>
        /// Removes a route from this job message
        /// </summary>
        /// <param name="route"></param>
        /// <returns>true if the route was removed</returns>
        public bool RemoveRoute(Route route)
        {
            bool ret = true;

            if (null == route)
                ret = false;

            // Removal also matches by reference. It returns false when the route is not in the
            // list.
            if (_routes.Contains(route))
                ret = _routes.Remove(route);
            else
                ret = false;

            return ret;
        }

        public JobDefinition CreateJobDefinition()
        {
            // The definition gets its own new Id and the status New, and takes this job's
            // descriptive and request fields. Verb, counters, runtime timestamps and DefinitionId
            // are not carried over.
            var jobDef = new JobDefinition
            {
                Id = Guid.NewGuid(),
                Description = Description,
                FlowArgs = FlowArgs,
                FlowName = FlowName,
                LastModified = LastModified,
                Created = Created,
                Metrics = Metrics,
                Name = Name,
                Status = "New",
                SubmittedBy = SubmittedBy,
                UserContext = UserContext,
                ViewModel = ViewModel,
                Tenant = Tenant
            };
            // The same Route objects are passed one by one to the definition's AddRoute.
            foreach (var route in Routes)
            {
                jobDef.AddRoute(route);
            }
            // This changes the job itself: it now points at the new definition, so calling the
            // method twice leaves it linked only to the second definition.
            DefinitionId = jobDef.Id;
            return jobDef;
        }

        public JobTombstone CreateJobTombstone()
        {
            // The tombstone gets a new Id of its own and records this job's Id as JobId and its
            // Created and LastModified as JobCreated and JobLastModified. It copies each other
            // property, including Status and all runtime fields, and leaves this job unchanged.
            var tomb = new JobTombstone()
            {
                Id = Guid.NewGuid(),
                JobId = Id,
                Description = Description,
                FlowArgs = FlowArgs,
                FlowName = FlowName,
                JobLastModified = LastModified,
                JobCreated = Created,
                Metrics = Metrics,
                Name = Name,
                Status = Status,
                SubmittedBy = SubmittedBy,
                UserContext = UserContext,
                ViewModel = ViewModel,
                DefinitionId = DefinitionId,
                Tenant = Tenant,
                HeartBeat = HeartBeat,
                Completed = Completed,
                AutoResume = AutoResume,
                ErrorCount = ErrorCount,
                FlowInstanceId = FlowInstanceId,
                HostName = HostName,
                LastError = LastError,
                LastWarning = LastWarning,
                Milestone = Milestone,
                MilestoneProgress = MilestoneProgress,
                Resumed = Resumed,
                RetryCount = RetryCount,
                Started = Started,
                SubmittedToQueueName = SubmittedToQueueName,
                SuspendType = SuspendType,
                Verb = Verb,
                WaitingBookmarkCount = WaitingBookmarkCount,
                WarningCount = WarningCount,
                InitiatedBy = InitiatedBy
            };
            foreach (var route in Routes)
            {
                tomb.AddRoute(route);
            }
            return tomb;
        }

        /// <summary>
        /// Gives the name in single quotes, or 'N/A' when the name is null or empty, followed by
        /// the Id in parentheses. For example, a job named Nightly gives 'Nightly' and then its Id
        /// in parentheses.
        /// </summary>
        public static implicit operator string(JobMessage job)
        {
            return $"'{(string.IsNullOrEmpty(job.Name) ? "N/A" : job.Name)}' ({job.Id})";
        }

        public override string ToString()
        {
            // Uses the implicit conversion, so ToString and a cast to string always give the same
            // text.
            return (string)this;
        }
    }
}
