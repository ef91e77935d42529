/*
 * Holds one alert raised for a farm. The constructor gives it a fresh GUID and fixes the operation
 * link, date, trigger type, subject and message. The processed, expired and last-modified values
 * stay writable for later handling. Extra data is attached as AlertField objects in a list that
 * callers fill through Fields, and FieldExists and TryGetField look them up by runtime type in
 * list order.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.Service.Management.Alerting
{
    [Serializable]
    public sealed class Alert
    {
        /// <summary>
        /// Not readonly because AlertGuid has a public setter; the constructor gives each alert a
        /// new GUID, which a caller may replace.
        /// </summary>
        private Guid alertGuid;
        /// <summary>
        /// Nullable; the constructor stores whatever the caller passes, including null.
        /// </summary>
        private readonly Guid? operationGuid;
        private readonly DateTime alertDate;
        private readonly AlertTriggerType alertTriggerType;
        private bool isProcessed;
        private bool isExpired;
        private readonly string subject;
        private readonly string message;
        private readonly List<AlertField> fields;
        /// <summary>
        /// The constructor never sets this, so it stays DateTime.MinValue until a caller assigns
        /// it.
        /// </summary>
        private DateTime lastModifiedDate;
        private Guid farmId;

        public Alert(Guid? operationGuid, DateTime alertDate, AlertTriggerType alertTriggerType, string subject, string message, Guid farmId)
        {
            AlertGuid = Guid.NewGuid();
            this.operationGuid = operationGuid;
            this.alertDate = alertDate;
            this.alertTriggerType = alertTriggerType;
            this.subject = subject;
            this.message = message;
            fields = new List<AlertField>();
            this.farmId = farmId;
        }

        public Guid AlertGuid
        {
            get
            {
                return alertGuid;
            }

            set
            {
                alertGuid = value;
            }
        }

        public Guid? OperationGuid
        {
            get { return operationGuid; }
        }
        public DateTime AlertDate
        {
            get { return alertDate; }
        }
        public AlertTriggerType AlertTriggerType
        {
            get { return alertTriggerType; }
        }
        public bool IsProcessed
        {
            get { return isProcessed; }
            set { isProcessed = value; }
        }
        public bool IsExpired
        {
            get { return isExpired; }
            set { isExpired = value; }
        }
        public string Subject
        {
            get { return subject; }
        }
        public string Message
        {
            get { return message; }
        }
        /// <summary>
        /// Returns the field's own list rather than a copy, so adding to it is how fields are
        /// attached to the alert.
        /// </summary>
        public List<AlertField> Fields
        {
            get { return fields; }
        }
        
        public DateTime LastModifiedDate
        {
            get
            {
                return lastModifiedDate;
            }

            set
            {
                lastModifiedDate = value;
            }
        }

        public Guid FarmId
        {
            get
            {
                return farmId;
            }

            set
            {
            }
        }

        /// <summary>
        /// Uses an is test, so a field of a subclass of T also counts; T has no constraint, so an
        /// interface type works too.
        /// </summary>
        public bool FieldExists<T>()
        {
            foreach (var field in fields)
            {
                if (field is T) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first field in list order that is a T; when none matches, value is
        /// default(T) and the result is false.
        /// </summary>
        public bool TryGetField<T>(out T value) where T : AlertField
        {
            foreach (var field in fields)
            {
                if (field is T)
                {
                    value = (T)field;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

    }
}
