/*
 * Turns a Windows Workflow tracking record into a flat, data-contract entity stored under the
 * "JournalTable" SQL table name. The tracking-record constructor first runs the default
 * constructor for baseline values. It then copies the fields every record has and, through a
 * series of type tests, the fields that only certain record kinds carry. PopulateActivity and
 * PopulateChildActivity fill the activity columns from an ActivityInfo. Fields not taken from the
 * record, such as Message, Duration or Milestone, stay at their defaults unless a caller assigns
 * them afterward.
 */
using System;
using System.Activities.Tracking;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Compute
{
    [DataContract]
    [Storage.SqlTable("JournalTable")]
    public class JournalEntryEntityDTO : Models.SimpleTenantDataEntity, ITenantDataEntity
    {
        /// <summary>
        /// Baseline for entities built without a tracking record, and for the tracking constructor,
        /// which chains here. Properties starts as an empty dictionary rather than null, and
        /// InstanceId holds Guid.Empty as text.
        /// </summary>
        public JournalEntryEntityDTO()
        {
            Properties = new Dictionary<string, string>();
            RecordType = "JournalEntry";
            RecordNumber = 0;
            InstanceId = Guid.Empty.ToString();
        }

        public JournalEntryEntityDTO(TrackingRecord trackingRecord)
            : this()
        {
            // Each conversion gets a fresh Id, so converting the same record twice yields two
            // distinct rows.
            Id = Guid.NewGuid();
            HostName = Environment.MachineName;
            // RecordType becomes the record's runtime class name, e.g. "ActivityStateRecord",
            // replacing the default "JournalEntry".
            RecordType = trackingRecord.GetType().Name;
            InstanceId = trackingRecord.InstanceId.ToString();
            RecordNumber = trackingRecord.RecordNumber;
            EventTime = trackingRecord.EventTime;
            // Content keeps the record's full text form, with each "<null>" marker rewritten as
            // "null".
            Content = trackingRecord.ToString().Replace("<null>", "null");

            // JobId is set only when the record has an annotation named "JobId". Guid.Parse throws
            // FormatException if that annotation is not GUID text, which aborts construction.
            if (trackingRecord.Annotations != null && trackingRecord.Annotations.ContainsKey("JobId"))
            {
                JobId = Guid.Parse(trackingRecord.Annotations["JobId"]);
            }

            // These are separate ifs, not else-if, because record types nest. A
            // WorkflowInstanceUnhandledExceptionRecord is also a WorkflowInstanceRecord, so it
            // gets the definition id and state here and the fault source and exception text below.
            if (trackingRecord is WorkflowInstanceRecord)
            {
                ActivityDefinitionId = ((WorkflowInstanceRecord)trackingRecord).ActivityDefinitionId;

                State = ((WorkflowInstanceRecord)trackingRecord).State;
            }

            if (trackingRecord is ActivityScheduledRecord)
            {
                PopulateActivity(((ActivityScheduledRecord)trackingRecord).Activity);

                PopulateChildActivity(((ActivityScheduledRecord)trackingRecord).Child);
            }

            if (trackingRecord is ActivityStateRecord)
            {
                PopulateActivity(((ActivityStateRecord)trackingRecord).Activity);

                State = ((ActivityStateRecord)trackingRecord).State;

                // Variables and Arguments become string maps: each value is stored as its ToString
                // text, and null values stay null instead of throwing.
                Variables = ((ActivityStateRecord)trackingRecord).Variables.ToDictionary(kvp => kvp.Key, kvp => kvp.Value != null ? kvp.Value.ToString() : null);

                Arguments = ((ActivityStateRecord)trackingRecord).Arguments.ToDictionary(kvp => kvp.Key, kvp => kvp.Value != null ? kvp.Value.ToString() : null);
            }

            if (trackingRecord is CustomTrackingRecord)
            {
                PopulateActivity(((CustomTrackingRecord)trackingRecord).Activity);

                Name = ((CustomTrackingRecord)trackingRecord).Name;

                // Custom data is flattened into one string in the dictionary's enumeration order,
                // e.g. entries a=1 and b="x" become "a=1, b=x".
                Data = string.Join(", ", ((CustomTrackingRecord)trackingRecord).Data.Select(kvp => string.Format("{0}={1}", kvp.Key, kvp.Value)));
            }

            if (trackingRecord is WorkflowInstanceUnhandledExceptionRecord)
            {
                PopulateActivity(((WorkflowInstanceUnhandledExceptionRecord)trackingRecord).FaultSource);
                // Data holds the exception's full ToString text, which includes its stack trace.
                Data = ((WorkflowInstanceUnhandledExceptionRecord)trackingRecord).UnhandledException.ToString();
            }
        }

        /// <summary>
        /// Leaves the four activity columns untouched when the record carries no ActivityInfo.
        /// </summary>
        private void PopulateActivity(ActivityInfo activityInfo)
        {
            if (activityInfo != null)
            {
                ActivityName = activityInfo.Name;

                ActivityId = activityInfo.Id;

                ActivityInstanceId = activityInfo.InstanceId;

                ActivityTypeName = activityInfo.TypeName;
            }
        }

        /// <summary>
        /// Counterpart of PopulateActivity for the scheduled child, so parent and child columns are
        /// filled independently and a null child leaves its columns empty.
        /// </summary>
        private void PopulateChildActivity(ActivityInfo activityInfo)
        {
            if (activityInfo != null)
            {
                ChildActivityName = activityInfo.Name;

                ChildActivityId = activityInfo.Id;

                ChildActivityInstanceId = activityInfo.InstanceId;

                ChildActivityTypeName = activityInfo.TypeName;
            }
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string RecordType { get; set; }

        [DataMember]
        public string InstanceId { get; set; }

        [DataMember]
        public Int64 RecordNumber { get; set; }

        [DataMember]
        public DateTime EventTime { get; set; }

        [DataMember]
        public string ActivityDefinitionId { get; set; }

        [DataMember]
        public string State { get; set; }

        [DataMember]
        public string ActivityName { get; set; }

        [DataMember]
        public string ActivityId { get; set; }

        [DataMember]
        public string ActivityInstanceId { get; set; }

        [DataMember]
        public string ActivityTypeName { get; set; }

        [DataMember]
        public string ChildActivityName { get; set; }

        [DataMember]
        public string ChildActivityId { get; set; }

        [DataMember]
        public string ChildActivityInstanceId { get; set; }

        [DataMember]
        public string ChildActivityTypeName { get; set; }

        /// <summary>
        /// Stays null unless the record is an ActivityStateRecord, since the default constructor
        /// does not create it.
        /// </summary>
        [DataMember]
        public IDictionary<string, string> Arguments { get; set; }

        [DataMember]
        public IDictionary<string, string> Variables { get; set; }

        [DataMember]
        public string Data { get; set; }

        [DataMember]
        public string Content { get; set; }

        [DataMember]
        public Guid JobId { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public EntryType EntryType { get; set; }

        [DataMember]
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Non-null after either constructor, but a caller can replace it. JournalEntry.AsEntity
        /// assigns its own stored dictionary here, so both objects then share one instance.
        /// </summary>
        [DataMember]
        public IDictionary<string, string> Properties { get; set; }

        [DataMember]
        public string Milestone { get; set; }
    }
}
