using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Melretro.Dorvetro.Shared.Helpers;
using Melretro.Dorvetro.Shared.Operations;

namespace Melretro.Dorvetro.Shared.Service.Management.Alerting
{
    /// <summary>
    /// Abstract base class for an alert field. An alert field represents
    /// information or characteristics used by an operations related alert.
    /// For example, the <see cref="EventLogEntryTypeAlertField"/> type
    /// represents the type of alert (information, warning, error) as well
    /// as the resulting Windows event log entry type.
    /// </summary>
    [Serializable]
    [KnownType("GetServiceModelKnownTypes")]
    public abstract class AlertField
    {
        /// <summary>
        /// Identifies what type of alert information or value is represented by
        /// the current instance.
        /// </summary>
        protected AlertFieldType fieldType;

        /// <summary>
        /// Gets or sets the database identifier for the alert field.
        /// </summary>
        protected int alertFieldId;

        /// <summary>
        /// Gets or sets the database identifier for the alert field.
        /// </summary>
        /// <value>The <see cref="AlertFieldId" />.</value>
        public int AlertFieldId
        {
            get { return alertFieldId; }
            set { alertFieldId = value; }
        }

        /// <summary>
        /// Gets a value that identifies the precise alert field represented by
        /// the current instance.
        /// </summary>
        /// <value>The <see cref="AlertFieldType" /></value>
        public AlertFieldType FieldType
        {
            get { return this.fieldType; }
        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation
        /// is stored in the configuration database along with a number
        /// indicating which <see cref="AlertFieldType"/> this represents.
        /// </returns>
        public abstract byte[] GetSerializedFieldData();

        /// <summary>
        /// Reports the list of .Net types which are subclasses of this abstract class
        /// </summary>
        private static IEnumerable<Type> GetServiceModelKnownTypes()
        {
            // Make sure to add additional alert field classes to list
            return new Type[]{
				typeof(EventLogEntryTypeAlertField),
				typeof(EventLogPublishStatusTextAlertField),
				typeof(EventLogPublishSucceededAlertField),
				typeof(MailToAlertField),
				typeof(MessageFooterAlertField),
				typeof(SmtpPublishStatusTextAlertField),
				typeof(SmtpPublishSucceededAlertField)};

        }
    }

    /// <summary>
    /// Provides information about the recipients of an alert notification.
    /// </summary>
    [Serializable]
    public sealed class MailToAlertField : AlertField
    {
        private readonly IEnumerable<String> recipients;

        /// <summary>
        /// Gets the recipients of an alert notification.
        /// </summary>
        public IEnumerable<String> Recipients
        {
            get { return this.recipients; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MailToAlertField" />
        /// class.
        /// </summary>
        /// <param name="recipients">The recipient information.</param>
        public MailToAlertField( IEnumerable<String> recipients )
        {
            this.fieldType = AlertFieldType.MailTo;
            this.recipients = new List<String>( GetCompactRecipientList( recipients ) );
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MailToAlertField" />
        /// class.
        /// </summary>
        /// <param name="fieldData">The serialized field data.</param>
        public MailToAlertField( byte[] fieldData )
        {
            this.fieldType = AlertFieldType.MailTo;
            this.recipients = fieldData.Convert<List<String>>();
        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation
        /// is stored in the configuration database along with a number
        /// indicating which <see cref="AlertFieldType"/> this represents.
        /// </returns>
        public override byte[] GetSerializedFieldData()
        {
            return this.recipients.Convert();
        }

        /// <summary>
        /// Creates a collection of unique recipients, compared case-insensitively,
        /// keeping the order in which each recipient first appears.
        /// </summary>
        /// <param name="recipients">Before state collection of recipients</param>
        /// <returns>Collection of comparer-distinct recipients</returns>
        public static IEnumerable<string> GetCompactRecipientList( IEnumerable<string> recipients )
        {
            Dictionary<string, string> compactRecipients = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );

            foreach( var current in recipients )
            {
                if( compactRecipients.ContainsKey( current ) )
                    continue;

                compactRecipients.Add( current, current );
                yield return current;
            }
        }
    }

    /// <summary>
    /// Stores administrator-defined alert message footer information.
    /// </summary>
    [Serializable]
    public sealed class MessageFooterAlertField : AlertField
    {
        private readonly String messageFooter;

        /// <summary>
        /// Gets the message footer contents.
        /// </summary>
        public String MessageFooter
        {
            get { return this.messageFooter; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageFooterAlertField" />
        /// class.
        /// </summary>
        /// <param name="messageFooter">The message footer.</param>
        public MessageFooterAlertField( String messageFooter )
        {
            this.fieldType = AlertFieldType.MessageFooter;
            this.messageFooter = messageFooter;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageFooterAlertField" />
        /// class.
        /// </summary>
        /// <param name="fieldData">The serialized field data.</param>
        public MessageFooterAlertField( byte[] fieldData )
        {
            this.fieldType = AlertFieldType.MessageFooter;
            this.messageFooter = fieldData.Convert<string>();
        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation
        /// is stored in the configuration database along with a number
        /// indicating which <see cref="AlertFieldType"/> this represents.
        /// </returns>
        public override byte[] GetSerializedFieldData()
        {
            return this.messageFooter.Convert();
        }
    }

    /// <summary>
    /// Indicates whether an alert notification was successfully sent
    /// via SMTP to the configured recipients.
    /// </summary>
    [Serializable]
    public sealed class SmtpPublishSucceededAlertField : AlertField
    {
        private readonly Boolean smtpPublishSucceeded;

        /// <summary>
        /// Gets a value indicating whether the notification was successfully
        /// sent via SMTP to the recipients.
        /// </summary>
        public Boolean SmtpPublishSucceeded
        {
            get { return this.smtpPublishSucceeded; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SmtpPublishSucceededAlertField" />
        /// class.
        /// </summary>
        /// <param name="publishSucceeded">True if the notification was sent via SMTP;
        /// otherwise, false.</param>
        public SmtpPublishSucceededAlertField( Boolean publishSucceeded )
        {
            this.fieldType = AlertFieldType.SmtpPublishSucceeded;
            this.smtpPublishSucceeded = publishSucceeded;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SmtpPublishSucceededAlertField" />
        /// class.
        /// </summary>
        /// <param name="fieldData">The serialized field data.</param>
        public SmtpPublishSucceededAlertField( byte[] fieldData )
        {
            this.fieldType = AlertFieldType.SmtpPublishSucceeded;
            this.smtpPublishSucceeded = fieldData.Convert<bool>();
        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation
        /// is stored in the configuration database along with a number
        /// indicating which <see cref="AlertFieldType"/> this represents.
        /// </returns>
        public override byte[] GetSerializedFieldData()
        {
            return this.smtpPublishSucceeded.Convert();
        }
    }

    /// <summary>
    /// Provides the message sent to the recipient when an alert notification
    /// is sent via SMTP.
    /// </summary>
    [Serializable]
    public sealed class SmtpPublishStatusTextAlertField : AlertField
    {
        private readonly String smtpPublishStatusText;

        /// <summary>
        /// Gets the status information sent to alert recipients.
        /// </summary>
        public String SmtpPublishStatusText
        {
            get { return this.smtpPublishStatusText; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SmtpPublishStatusTextAlertField" />
        /// class.
        /// </summary>
        /// <param name="statusText">The SMTP message's body text.</param>
        public SmtpPublishStatusTextAlertField( String statusText )
        {
            this.fieldType = AlertFieldType.SmtpPublishStatusText;
            this.smtpPublishStatusText = statusText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SmtpPublishStatusTextAlertField" />
        /// class.
        /// </summary>
        /// <param name="fieldData">The serialized field data.</param>
        public SmtpPublishStatusTextAlertField( byte[] fieldData )
        {
            this.fieldType = AlertFieldType.SmtpPublishStatusText;
            this.smtpPublishStatusText = fieldData.Convert<string>();
        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation
        /// is stored in the configuration database along with a number
        /// indicating which <see cref="AlertFieldType"/> this represents.
        /// </returns>
        public override byte[] GetSerializedFieldData()
        {
            return this.smtpPublishStatusText.Convert();
        }
    }

    /// <summary>
    /// Indicates whether an alert notification was successfully written to the event log of the host.
    /// </summary>
    [Serializable]
    public sealed class EventLogPublishSucceededAlertField : AlertField
    {
        private readonly Boolean eventLogPublishSucceeded;

        /// <summary>
        /// Gets a value indicating whether the alert was successfully
        /// written to the event log.
        /// </summary>
        public Boolean EventLogPublishSucceeded
        {
            get { return this.eventLogPublishSucceeded; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLogPublishSucceededAlertField" />
        /// class.
        /// </summary>
        /// <param name="publishSucceeded">True if the event was written to the event
        /// log; otherwise, false.</param>
        public EventLogPublishSucceededAlertField( Boolean publishSucceeded )
        {
            this.fieldType = AlertFieldType.EventLogPublishSucceeded;
            this.eventLogPublishSucceeded = publishSucceeded;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLogPublishSucceededAlertField" />
        /// class.
        /// </summary>
        /// <param name="fieldData">The serialized field data.</param>
        public EventLogPublishSucceededAlertField( byte[] fieldData )
        {
            this.fieldType = AlertFieldType.EventLogPublishSucceeded;
            this.eventLogPublishSucceeded = fieldData.Convert<bool>();
        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// </summary>
        ///<returns>
        /// A byte array representation of the instance. This representation
        /// is stored in the configuration database along with a number
        /// indicating which <see cref="AlertFieldType"/> this represents.
        /// </returns>
        public override byte[] GetSerializedFieldData()
        {
            return this.eventLogPublishSucceeded.Convert();
        }
    }

    /// <summary>
    /// Provides the message text written to the application log when 
    /// an alert notification is sent.
    /// </summary>
    [Serializable]
    public sealed class EventLogPublishStatusTextAlertField : AlertField
    {
        private readonly String eventLogPublishStatusText;

        /// <summary>
        /// Gets the status information written to the application log.
        /// </summary>
        public String EventLogPublishStatusText
        {
            get { return this.eventLogPublishStatusText; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLogPublishStatusTextAlertField" />
        /// class.
        /// </summary>
        /// <param name="statusText">Status text written to the application log.</param>
        public EventLogPublishStatusTextAlertField( String statusText )
        {
            this.fieldType = AlertFieldType.EventLogPublishStatusText;
            this.eventLogPublishStatusText = statusText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLogPublishStatusTextAlertField" />
        /// class.
        /// </summary>
        /// <param name="fieldData">The serialized field data.</param>
        public EventLogPublishStatusTextAlertField( byte[] fieldData )
        {
            this.fieldType = AlertFieldType.EventLogPublishStatusText;
            this.eventLogPublishStatusText = fieldData.Convert<string>();
        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation
        /// is stored in the configuration database along with a number
        /// indicating which <see cref="AlertFieldType"/> this represents.
        /// </returns>
        public override byte[] GetSerializedFieldData()
        {
            return this.eventLogPublishStatusText.Convert();
        }
    }

    /// <summary>
    /// Indicates the type/level of the alert entered in the application 
    /// log when the alert notification is sent.
    /// </summary>
    [Serializable]
    public sealed class EventLogEntryTypeAlertField : AlertField
    {
        private readonly EventLogEntryType eventLogEntryType;

        /// <summary>
        /// Gets the event log entry type of the alert.
        /// </summary>
        public EventLogEntryType EventLogEntryType
        {
            get { return this.eventLogEntryType; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLogEntryTypeAlertField" />
        /// class.
        /// </summary>
        /// <param name="entryType">The event log entry type.</param>
        public EventLogEntryTypeAlertField( EventLogEntryType entryType )
        {
            this.fieldType = AlertFieldType.EventLogEntryType;
            this.eventLogEntryType = entryType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLogEntryTypeAlertField" />
        /// class.
        /// </summary>
        /// <param name="fieldData">The serialized field data.</param>
        public EventLogEntryTypeAlertField( byte[] fieldData )
        {
            this.fieldType = AlertFieldType.EventLogEntryType;
            this.eventLogEntryType = fieldData.Convert<EventLogEntryType>();
        }

        /// <summary>
        /// Returns a byte array representation of the instance.
        /// </summary>
        /// <returns>
        /// A byte array representation of the instance. This representation
        /// is stored in the configuration database along with a number
        /// indicating which <see cref="AlertFieldType"/> this represents.
        /// </returns>
        public override byte[] GetSerializedFieldData()
        {
            return this.eventLogEntryType.Convert();
        }
    }
}
