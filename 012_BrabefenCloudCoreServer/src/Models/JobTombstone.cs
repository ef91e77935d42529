using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Server.Compute.Tracking;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Core.Server.Models
{
    /// <summary>
    /// A job tombstone represents a job that has completed its cycle and has since been deleted.
    /// </summary>
    [SqlTable("JobTombstones")]
    [DataContract]
    public class JobTombstone : ITenantDataEntity
    {
        #region members

        private Guid _id;
        private Guid _definitionId;
        private string _tenancy;
        private string _flowname;
        private string _name;
        private string _submittedBy;
        private string _submittedToQueueName;
        private string _description;
        private string _suspendType;
        private Dictionary<string, object> _flowArgs;
        private UserContext _userContext;
        private List<Route> _routes;
        private DateTime? _created;
        private DateTime? _modified;
        private string _verb;
        private string _state;
        private string _lastWarning;
        private string _lastError;
        private Guid _flowInstanceId;
        private string _milestone;
        private int _milestoneProgress;
        private string _hostName;
        private int _retryCount;
        private int _waitingBookmarkCount;
        private string _viewModel;
        private ISupplementalsBase _supplementals;

        private DateTime? _jobCreated;
        private DateTime? _jobModified;

        private Guid _jobId;

        #endregion

        #region Properties

        [DataMember]
        [Column("Routes")]
        private List<Route> _RoutesRW
        {
            get { return this._routes; }
            set { this._routes = value; }
        }

        [DataMember]
        [SqlKeyAttribute()]
        public Guid Id { get { return _id; } set { _id = value; } }

        /// <summary>
        /// The ID of the definition that was used to create this job(message).
        /// </summary>
        /// <remarks>This property tracks the original definition. If the definition was deleted, this value can only be considered to be a reference.</remarks>
        [DataMember]
        public Guid DefinitionId { get { return _definitionId; } set { _definitionId = value; } }

        [DataMember]
        public string Name { get { return _name; } set { _name = value; } }
        [DataMember]
        /// <summary>
        /// The name of the host (reference only).
        /// </summary>
        /// <remarks>Because there is not a consistency with machine hostname + FQDN,
        /// this currently is a read-only property.</remarks>
        public string HostName { get { return _hostName; } set { _hostName = value; } }

        /// <summary>
        /// A reference to the view model. The view model contains a job definition
        /// in it's entirety in addition to any UI concerns.
        /// </summary>
        [DataMember]
        public string ViewModel { get { return _viewModel; } set { this._viewModel = value; } }

        /// <summary>
        /// Action applied against the <see cref="I3PFlowHost{T}"/>.
        /// </summary>
        [DataMember]
        public string Verb { get { return _verb; } set { _verb = value; } }


        [DataMember]
        [PropertyAlias("state")]
        public string Status { get { return _state; } set { _state = value; } }


        /// <summary>
        /// Total number of times the host has retried this job.
        /// </summary>
        [DataMember]
        public int RetryCount { get { return _retryCount; } set { _retryCount = value; } }


        /// <summary>
        /// Number of current dependencies needed for this job/bookmark/business payload to be unsuspended.
        /// </summary>
        [DataMember]
        public int WaitingBookmarkCount { get { return _waitingBookmarkCount; } set { _waitingBookmarkCount = value; } }

        /// <summary>
        /// Current status in relation to overall job progress.
        /// </summary>
        [DataMember]
        public int MilestoneProgress { get { return _milestoneProgress; } set { _milestoneProgress = value; } }

        /// <summary>
        /// Short human-readable description of the job's current status.
        /// </summary>
        [DataMember]
        public string Milestone { get { return _milestone; } set { _milestone = value; } }

        /// <summary>
        /// Last error message this job encountered. This value could remain over time even if the job eventually
        /// completes successfully. Error count will be greater than 0.
        /// </summary>
        [DataMember]
        public string LastError { get { return _lastError; } set { _lastError = value; } }


        /// <summary>
        /// Possible warning messages this job encountered. This shares a close relation to <see cref="JobTombstone.LastError"/>.
        /// </summary>
        [DataMember]
        public string LastWarning { get { return _lastWarning; } set { _lastWarning = value; } }

        /// <summary>
        /// Name of the user that submitted this job or created its definition.
        /// </summary>
        [DataMember]
        public string SubmittedBy { get { return _submittedBy; } set { _submittedBy = value; } }


        /// <summary>
        /// Name of the 3P environment the job is meant for.
        /// </summary>
        [DataMember]
        public string SubmittedToQueueName { get { return _submittedToQueueName; } set { _submittedToQueueName = value; } }


        /// <summary>
        /// Fully-qualified flow name.
        /// </summary>
        [DataMember]
        public string FlowName { get { return _flowname; } set { _flowname = value; } }

        [DataMember]
        public Dictionary<string, object> FlowArgs { get { return _flowArgs; } set { _flowArgs = value; } }

        /// <summary>
        /// Claim information submitted with the job originator.
        /// </summary>
        [DataMember]
        public UserContext UserContext { get { return _userContext; } set { _userContext = value; } }

        /// <summary>
        /// The workflow's instance was used to contextualize this job. It also closely resembles <see cref="JobMessage.Id"/> which is the
        /// unique ID of the job.
        /// </summary>
        [DataMember]
        public Guid FlowInstanceId { get { return _flowInstanceId; } set { this._flowInstanceId = value; } }


        /// <summary>
        /// Human-readable text summarizing the job.
        /// </summary>
        [DataMember]
        public string Description { get { return _description; } set { _description = value; } }

        /// <summary>
        /// Used to stage the option of how a client wants to handle pending dependencies on a job.
        /// </summary>
        [DataMember]
        public string SuspendType { get { return _suspendType; } set { _suspendType = value; } }

        /// <summary>
        /// Routing information to be sent with this job.
        /// </summary>
        [StorageIgnore]
        public IReadOnlyList<Route> Routes { get { return this._routes.AsReadOnly(); } }

        [DataMember]
        public DateTime? JobCreated { get { return _jobCreated; } set { this._jobCreated = value; } }

        [DataMember]
        public DateTime? JobLastModified { get { return _jobModified; } set { this._jobModified = value; } }

        /// <summary>
        /// Total number of warnings the job has had.
        /// </summary>
        [DataMember]
        public int WarningCount { get; set; }

        /// <summary>
        /// Total number of errors the job has had.
        /// </summary>
        [DataMember]
        public int ErrorCount { get; set; }

        /// <summary>
        /// When the job had last checked in.
        /// </summary>
        [DataMember]
        public DateTime HeartBeat { get; set; }

        /// <summary>
        /// When the current host first hooked up with the job.
        /// </summary>
        [DataMember]
        public DateTime? Started { get; set; }

        /// <summary>
        /// Last time the current host had resumed the job. This value will be null until the job is picked up by a host.
        /// </summary>
        [DataMember]
        public DateTime? Resumed { get; set; }

        /// <summary>
        /// When the job had either completed or stopped from either successful completion or failure.
        /// </summary>
        [DataMember]
        public DateTime? Completed { get; set; }

        /// <summary>
        /// Denotes the next time the job should be resumed. This may be null if all bookmarks have not been completed
        /// yet.
        /// </summary>
        [DataMember]
        public DateTime? AutoResume { get; set; }

        [DataMember]
        public string InitiatedBy { get; set; }

        [DataMember]
        /// <summary>
        /// Tenancy the message is meant for.
        /// </summary>
        public string Tenant { get { return _tenancy; } set { _tenancy = value; } }

        /// <summary>
        /// When the message was internally created.
        /// </summary>
        [DataMember()]
        public DateTime? Created { get { return _created; } set { _created = value; } }

        /// <summary>
        /// Last time the message was modified.
        /// </summary>
        [DataMember()]
        public DateTime? LastModified { get { return _modified; } set { _modified = value; } }

        #endregion

        #region Ctor

        public JobTombstone() { Reset(); }

        public void Reset()
        {
            this.JobId = Guid.Empty;

            _id = Guid.NewGuid();
            _definitionId = Guid.Empty;
            _tenancy = string.Empty;
            _flowname = string.Empty;
            if (_flowArgs == null) { _flowArgs = new Dictionary<string, object>(); }
            _flowArgs.Clear();
            if (this._routes == null) { this._routes = new List<Route>(); }
            this._routes.Clear();
            this._hostName = string.Empty;
            _name = string.Empty;
            _userContext = new UserContext();
            this._waitingBookmarkCount = 0;
            this._retryCount = 0;
            this._viewModel = string.Empty;
            this._jobCreated = null;
            this._jobModified = null;

        }

        /// <summary>
        /// Add routing information that will be attached to the <see cref="JobMessage"/> file.  This will determine
        /// where the workflow sends the job after it completes.
        /// </summary>
        /// <param name="route">Route to be attached</param>
        /// <returns>true if the route was successfully attached to the route collection. false otherwise.</returns>
        public bool AddRoute(Route route)
        {
            var returnCode = true;

            if (route == null || this._routes.Contains(route)) { returnCode = false; }
            if (returnCode) { this._routes.Add(route); }
            return returnCode;
        }

        /// <summary>
        /// Removes the specified route from the route collection.
        /// </summary>
        /// <param name="route">Route to remove</param>
        /// <returns>true if the remove was successful. false otherwise.</returns>
        public bool RemoveRoute(Route route)
        {
            var success = true;
            if (route == null) { success = false; }
            if (this._routes.Contains(route)) { success = this._routes.Remove(route); }
            else { success = false; }
            return success;
        }

        #endregion

        /// <summary>
        /// Creates a new <see cref="JobDefinition"/> from this tombstone and links it as the definition.
        /// </summary>
        /// <returns>The new definition</returns>
        public JobDefinition CreateJobDefinition()
        {
            var returnVal = new JobDefinition
            {
                Id = Guid.NewGuid(),

                Description = Description,
                FlowArgs = FlowArgs,
                FlowName = FlowName,
                LastModified = LastModified,
                Created = this._created,
                Metrics = Metrics,
                Name = Name,
                Status = "New",
                SubmittedBy = SubmittedBy,
                UserContext = UserContext,
                ViewModel = ViewModel,
                Tenant = Tenant
            };

            //Append Definition Routes to Job
            foreach (var routingInfo in this.Routes)
            {
                returnVal.AddRoute(routingInfo);
            }

            DefinitionId = returnVal.Id;
            return returnVal;
        }

        /// <summary>
        /// Free-form object that can hold job general job information.
        /// </summary>
        /// <remarks>
        /// This may be null if the service is the base service <see cref="I3PFlowHost{T}"/> where
        /// T is of <see cref="Object"/> type.
        /// 
        /// This property should not be set since it encourages an undesirable level of coupling between 
        /// the cloud infrastructure and actual workflows.
        /// </remarks>
        [StorageIgnore]
        [Obsolete("This property encourages an undesirable level of tight coupling between core and application workflows.")]
        public ISupplementalsBase Metrics
        {
            get
            {
                if (this._supplementals == null) { this._supplementals = new SupplementalsDefault(); }
                return this._supplementals;
            }
            set
            {
                this._supplementals = value;
            }
        }

        [DataMember]
        [Column("Metrics")]
        private string SerializableMetrics
        {
            get { return this.Metrics.ToString(); }
            set { this._supplementals = SupplementalsBase.LoadFromString(value); }
        }

        public Guid JobId { get => _jobId; set => _jobId = value; }

        public static implicit operator string(JobTombstone job)
        {
            return $"'{(string.IsNullOrEmpty(job.Name) ? "N/A" : job.Name)}' ({job.Id})";
        }

        public override string ToString() { return this; }

        /// <summary>
        /// These are properties and fields that will be deserialized as part of the lite render mode.
        /// </summary>
        public static readonly List<string> LiteProps = new List<string> { "Status", "WarningCount", "ErrorCount", "LastError",
            "LastWarning", "Milestone", "Metrics", "WaitingBookmarkCount", "Resumed", "Started", "Completed", "HostName", "RetryCount", "Name",
            "Started", "Verb", "DefinitionId", "AutoResume", "SuspendType"
        };
    }
}
