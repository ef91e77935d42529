/*
 * Records one health monitoring event. Identity, date, type, severity, instance name, subject,
 * description and last modified date are fixed by the constructor and read-only. Only the
 * acknowledgement state can change afterwards, through three settable properties. Nothing links
 * those properties, so a caller acknowledging an event must set the flag, the user and the date
 * separately.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.Management
{
    [Serializable]
    public class HealthMonitoringEvent
    {
        private readonly Guid eventGuid;

        private readonly DateTime eventDate;

        private readonly HealthMonitoringEventType type;

        private readonly HealthMonitoringEventSeverity severity;

        private readonly string instanceName;

        private readonly string subject;

        private readonly string description;

        /// <summary>
        /// The constructor also takes initial acknowledgement values, so an event can be created
        /// already acknowledged.
        /// </summary>
        private bool acknowledged;

        private string acknowledgedBy;

        private DateTime? acknowledgedDate;

        /// <summary>
        /// Readonly, so changing the acknowledgement fields does not move this date; it keeps the
        /// value given to the constructor.
        /// </summary>
        private readonly DateTime lastModifiedDate;

        public Guid EventGuid
        {
            get
            {
                return eventGuid;
            }
        }

        public DateTime EventDate
        {
            get
            {
                return eventDate;
            }
        }

        public HealthMonitoringEventType Type
        {
            get
            {
                return type;
            }
        }

        public HealthMonitoringEventSeverity Severity
        {
            get
            {
                return severity;
            }
        }

        public string InstanceName
        {
            get
            {
                return instanceName;
            }
        }

        public string Subject
        {
            get
            {
                return subject;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
        }

        public bool Acknowledged
        {
            get
            {
                return acknowledged;
            }

            set
            {
                acknowledged = value;
            }
        }

        public string AcknowledgedBy
        {
            get
            {
                return acknowledgedBy;
            }

            set
            {
                acknowledgedBy = value;
            }
        }

        /// <summary>
        /// Nullable, so an unacknowledged event can carry no date. Nothing here clears it when
        /// Acknowledged is set back to false.
        /// </summary>
        public DateTime? AcknowledgedDate
        {
            get
            {
                return acknowledgedDate;
            }

            set
            {
                acknowledgedDate = value;
            }
        }

        public DateTime LastModifiedDate
        {
            get
            {
                return lastModifiedDate;
            }
        }

        /// <summary>
        /// Stores every argument as given without checks. A null subject or description, or an
        /// acknowledged flag with no user or date, is kept as is.
        /// </summary>
        public HealthMonitoringEvent(Guid eventGuid, DateTime eventDate, HealthMonitoringEventType eventType, HealthMonitoringEventSeverity eventSeverity,
                                     string instanceName, string subject, string description, bool acknowledged, string acknowledgedBy,
                                     DateTime? acknowledgedDate, DateTime lastModifiedDate)
        {
            this.eventGuid = eventGuid;
            this.eventDate = eventDate;
            type = eventType;
            severity = eventSeverity;
            this.instanceName = instanceName;
            this.subject = subject;
            this.description = description;
            this.acknowledged = acknowledged;
            this.acknowledgedBy = acknowledgedBy;
            this.acknowledgedDate = acknowledgedDate;
            this.lastModifiedDate = lastModifiedDate;
        }


    }
}
