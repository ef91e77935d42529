/*
 * Flat record that pairs a schedule's id, type and state with its submitter and a name, plus
 * tenant and timestamp properties. Only the first five properties carry the DataMember attribute.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using System;
using System.Runtime.Serialization;

namespace Brabefen.Cloud.Core.Server.Models
{
    public class UserSchedules : ITenantDataEntity
    {
        [DataMember]
        public Guid ScheduleId { get; set; }

        [DataMember]
        public ScheduleType ScheduleType { get; set; }

        [DataMember]
        public ScheduleState State { get; set; }

        [DataMember]
        public string SubmittedBy { get; set; }

        [DataMember]
        public string Name { get; set; }

        public string Tenant { get; set; }

        public Nullable<DateTime> Created { get; set; }

        public Nullable<DateTime> LastModified { get; set; }
    }
}
