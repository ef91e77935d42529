using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Server.Compute.Tracking;
using Newtonsoft.Json;

namespace Brabefen.Cloud.Core.Server.Models
{
    /// <summary>
    /// Job definitions represent the root entry in the microservice architecture with respects to work performed.
    /// With this as a basis/template, jobs memorialize an actual event that happens.
    /// This class represents a means for modellling the template while the "real" job (<see cref="JobMessage"/>)
    /// represents an actual event that occured.
    /// </summary>
    /// <remarks>It is not the definition itself that is interesting here, but what it represents and how it differentiates a similar job execution.</remarks>
    /// <seealso cref="JobMessage"/>
    [SqlTable("JobDefinitionsTable")]
    [DataContract]
    public class JobDefinition : ITenantDataEntity
    {
        #region fields

        private Guid _id;
        private string _tenancy;
        private string _flowname;
        private string _name;
        private string _description;
        private Dictionary<string, object> _flowArgs;
        private UserContext _userContext;
        private List<JobMessage> _jobs;
        private List<Schedule> _schedules;
        private List<Route> _routes;
        private DateTime? _created;
        private DateTime? _modified;
        private string _state;
        private string _viewModel;
        private string _submittedBy;

        private ISupplementalsBase _supplementals;

        #endregion


        #region properties

        /// <summary>
        /// Unique ID. This is the main identifier and both resembles and links to other records in the microservice.
        /// </summary>
        [DataMember]
        [SqlKey()]
        public Guid Id { get { return _id; } set { _id = value; } }

        /// <summary>
        /// Human-readable name.
        /// </summary>
        [DataMember]
        public string Name { get { return _name; } set { _name = value; } }

        [DataMember]
        public string ViewModel { get { return _viewModel; } set { this._viewModel = value; } }

        [DataMember]
        public string SubmittedBy { get { return _submittedBy; } set { _submittedBy = value; } }

        [DataMember]
        [PropertyAlias("state")]
        public string Status { get { return _state; } set { _state = value; } }

        [DataMember]
        /// <summary>
        /// Fully-qualified flow name. It is expected this name is accessible in any node under the same Nuget.
        /// </summary>
        public string FlowName { get { return _flowname; } set { _flowname = value; } }

        /// <summary>
        /// Workflow arguments.
        /// </summary>
        [DataMember]
        public Dictionary<string, object> FlowArgs { get { return _flowArgs; } set { _flowArgs = value; } }

        [DataMember]
        public UserContext UserContext { get { return _userContext; } set { _userContext = value; } }

        [DataMember]
        public string Description { get { return _description; } set { _description = value; } }

        /// <summary>
        /// Jobs that have been submitted against this definition.
        /// </summary>
        [StorageIgnore]
        public IReadOnlyList<JobMessage> Jobs
        {
            get { return _jobs.AsReadOnly(); }
            private set { if (value != null) { _jobs = value.ToList(); } }
        }

        /// <summary>
        /// Schedules attached to this definition. Schedules control the frequency of invocation of the definition
        /// which in turn controls the frequency in which jobs are submitted.
        /// </summary>
        [StorageIgnore]
        public IReadOnlyList<Schedule> Schedules
        {
            get { return _schedules.AsReadOnly(); }
            private set { if (value != null) { _schedules = value.ToList(); } }
        }

        /// <summary>
        /// Routes attached to this job. A route dictates where and when a job is sent once completed.
        /// </summary>
        [DataMember]
        [Column("Routes")]
        [PropertyAlias("Routes")]
        private List<Route> _RoutesRW
        {
            get { return this._routes; }
            set { this._routes = value; }
        }

        [StorageIgnore]
        public IReadOnlyList<Route> Routes { get { return this._routes.AsReadOnly(); } }


        /// <summary>
        /// Tenancy the message is meant for.
        /// </summary>
        [DataMember]
        public string Tenant { get { return _tenancy; } set { _tenancy = value; } }


        /// <summary>
        /// When the definition was internally created.
        /// </summary>
        [DataMember()]
        public DateTime? Created { get { return _created; } set { _created = value; } }


        /// <summary>
        /// Last time the definition was modified.
        /// </summary>
        [DataMember()]
        [PropertyAlias("modified")]
        public DateTime? LastModified { get { return _modified; } set { _modified = value; } }

        /// <summary>
        /// If true, the execution/processing of this job should not be run simultaneously with another job.
        /// </summary>
        [DataMember]
        public bool RunExclusive { get; set; }

        #endregion

        #region ctor

        public JobDefinition() { Reset(); }

        /// <summary>
        /// Allows the definition to be reset for reuse.
        /// </summary>
        public void Reset()
        {
            _id = Guid.NewGuid();
            _tenancy = string.Empty;
            _flowname = string.Empty;
            if (_flowArgs == null) { _flowArgs = new Dictionary<string, object>(); }
            _flowArgs.Clear();
            if (_jobs == null) { _jobs = new List<JobMessage>(); }
            _jobs.Clear();
            if (this._routes == null) { this._routes = new List<Route>(); }
            this._routes.Clear();
            if (_schedules == null) { _schedules = new List<Schedule>(); }
            _schedules.Clear();
            _name = string.Empty;
            _userContext = new UserContext();
            this._viewModel = string.Empty;
            _submittedBy = string.Empty;
            _description = null;
            _state = null;
            _created = null;
            _modified = null;
            _supplementals = null;
            RunExclusive = false;
        }

        /// <summary>
        /// Add routing information that will be attached to any job spawned from this definition.
        /// </summary>
        /// <param name="route">Route a job will be redirected to.</param>
        /// <returns>True if the route was successfully attached to the route collection.</returns>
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
        /// <param name="route">Route to remove from the collection</param>
        /// <returns>True if the route was removed from the collection. False otherwise.</returns>
        public bool RemoveRoute(Route route)
        {
            var success = true;
            if (route == null) { success = false; }
            if (this._routes.Contains(route)) { success = this._routes.Remove(route); }
            else { success = false; }
            return success;
        }

        #endregion ctor

        /// <summary>
        /// Creates a <see cref="JobMessage"/> based on the current state of a definition.
        /// </summary>
        /// <returns>A new job linked to this definition</returns>
        public JobMessage CreateJobMessage()
        {
            var returnVal = new JobMessage
            {
                Id = Guid.NewGuid(),
                Description = Description,
                FlowArgs = FlowArgs,
                FlowName = FlowName,
                Metrics = Metrics,
                Name = Name,
                Status = "New",
                SubmittedBy = SubmittedBy,
                UserContext = UserContext,
                ViewModel = ViewModel,
                DefinitionId = Id,
                Tenant = Tenant
            };

            //Append Definition Routes to Job
            foreach (var routingInfo in this.Routes)
            {
                returnVal.AddRoute(routingInfo);
            }

            return returnVal;
        }

        /// <summary>
        /// Holds on metrics pertaining to the definition of this job.
        /// </summary>
        /// <remarks>
        /// Do not assign derived implementations of <see cref="ISupplementalsBase"/> to this property in application workflows surrounding job definitions.
        /// This property encourages undesirable coupling between cloud core and applications.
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

        public static implicit operator string(JobDefinition job)
        {
            return $"'{(string.IsNullOrEmpty(job.Name) ? "N/A" : job.Name)}' ({job.Id})";
        }

        public override string ToString() { return this; }

        /// <summary>
        /// These are properties and fields that will be deserialized as part of the lite render mode.
        /// </summary>
        public static readonly List<string> LiteProps = new List<string> { "Status", "Metrics", "Name", "Description", "FlowName", "Created", "LastModified" };
    }
}
