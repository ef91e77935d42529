using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Server.Storage;

namespace Brabefen.Cloud.Core.Server.Models
{
    /// <summary>
    /// This class ties a <see cref="JobDefinition"/> to a <see cref="Schedule"/> 
    /// so that the job definition executes on a regular basis.
    /// Includes a dictionary for passing key/value (string) pairs to the job link once it's kicked off
    /// </summary>
    [SqlTable("ScheduleJobDefinitionTable")]
    [DataContract]
    public class ScheduledJobDefinition : ITenantDataEntity
    {
        private Guid _id;
        private Guid _jobDefinitionId;
        private Guid _scheduleId;
        private ScheduleState _state;
        private Dictionary<string, string> _executionProperties;
        private DateTime? _createdDate;
        private DateTime? _modifiedDate;


        /// <summary>
        /// This tenant instance identifier of this scheduled job definition
        /// </summary>
        public string Tenant { get; set; }

        /// <summary>
        /// Date and time this scheduled job definition was created
        /// </summary>
        public DateTime? Created
        {
            get { return _createdDate; }
            set { _createdDate = value; }
        }

        /// <summary>
        /// Date and time this scheduled job definition was last modified
        /// </summary>
        public DateTime? LastModified
        {
            get { return _modifiedDate; }
            set { _modifiedDate = value; }
        }

        /// <summary>
        /// Scheduled job definition unique identifier
        /// </summary>
        [SqlKey]
        [DataMember]
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// The <see cref="JobDefinition"/> that is executed per the schedule.
        /// </summary>
        [SqlKey]
        [DataMember]
        public Guid JobDefinitionId
        {
            get { return _jobDefinitionId; }
            set { _jobDefinitionId = value; }
        }

        /// <summary>
        /// The <see cref="Schedule"/> object referenced by Id
        /// </summary>
        [SqlKey]
        [DataMember]
        public Guid ScheduleId
        {
            get { return _scheduleId; }
            set { _scheduleId = value; }
        }

        /// <summary>
        /// <see cref="ScheduleState"/>.
        /// </summary>
        [DataMember]
        public ScheduleState State
        {
            get { return _state; }
            set { _state = value; }
        }

        /// <summary>
        /// Provides key/value string pairs to pass tojob link when executed to control the runtime execution of the job engine.
        /// </summary>
        /// <seealso cref="Constants/SCHEDULED_JOB_PROPERTY"/>
        [DataMember]
        public Dictionary<string, string> ExecutionProperties
        {
            get { return _executionProperties; }
            set { _executionProperties = value; }
        }

        /// <summary>
        /// Generic constructor.
        /// </summary>
        public ScheduledJobDefinition()
        {
            Reset();
        }

        /// <summary>
        /// Reset all the properties in this object to initial "new" state
        /// </summary>
        public void Reset()
        {
            _createdDate = DateTime.Now;
            _id = Guid.NewGuid();
            Tenant = string.Empty;
            _modifiedDate = DateTime.Now;
            _state = ScheduleState.Enabled;
            _executionProperties = new Dictionary<string, string>();
        }
    }
}
