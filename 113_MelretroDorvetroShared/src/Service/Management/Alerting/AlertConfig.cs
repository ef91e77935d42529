using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using Melretro.Dorvetro.Shared.Operations;
using Melretro.Dorvetro.Shared.Service.Management;
using Melretro.Dorvetro.Shared.Service.Management.Alerting;

namespace Melretro.Dorvetro.Shared.Service.Management.Alerting
{
    /// <summary>
    /// Represents a collection of <see cref="AlertTrigger"/> objects a
    /// service uses to decide when it should publish operation-related alerts.
    /// </summary>
    [Serializable]
    public class AlertConfig
    {
        // Identifies the user or service request associated with this configuration
        // or, if no request is in progress, Guid.Empty.
        private Guid requestGuid;
        private Guid alertConfigGuid;
        private bool publishToEventLog;
        private bool publishToSMTP;
        private TimeSpan defaultAlertExpirationTime;
        private DateTime lastAlertCheckDate;
        private String smtpSenderName;

        private String smtpReplyToAddress;

        private List<ManagementContactCard> smtpRecipients;
        private String smtpMessageFooter;
        private String smtpOutgoingServerAddress;
        private Int32 smtpOutgoingServerPort;
        private SmtpEncryptionLevel smtpOutgoingServerEncryptionLevel;
        private Boolean smtpOutgoingRequiresCredentials;
        private String smtpServerUserName;
        private String smtpServerPassword;

        /// <summary>
        /// The alert triggers of this configuration.
        /// </summary>
        private readonly List<AlertTrigger> triggers;

        /// <summary>
        /// Gets or sets the Guid used to identify which request on the Service
        /// to store the AlertConfig under.
        /// </summary>
        /// <value>A Guid instance to use as a key to store and retrieve this alert configuration.</value>
        public Guid RequestGuid
        {
            get { return requestGuid; }
            set
            { requestGuid = value; }
        }

        /// <summary>
        /// Gets or sets the Guid used to identify the alert configuration, on both the
        /// client and the Service.
        /// </summary>
        /// <value>A Guid instance that identifies the alert configuration object.</value>
        public Guid AlertConfigGuid
        {
            get { return alertConfigGuid; }
            set
            {
                alertConfigGuid = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether, when a Service publishes an
        /// alert, it should be written to the Windows Application event log.
        /// </summary>
        /// <value>True if the Service should write the alert to the event log; otherwise, false.</value>
        public Boolean PublishToEventLog
        {
            get { return publishToEventLog; }
            set { publishToEventLog = value; }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether, when a Service publishes an
        /// alert, it should be sent via SMTP to the configured e-mail recipients.
        /// </summary>
        /// <value>True if the Service should send the alert via SMTP; otherwise, false.</value>
        public Boolean PublishToSmtp
        {
            get { return publishToSMTP; }
            set { publishToSMTP = value; }
        }

        /// <summary>
        /// Gets or sets the maximum amount of time an alert, once published, should
        /// exist in the queue of alerts available to client code via the Service's
        /// <see cref="IManagementService.GetAvailableAlerts"/> call.
        /// </summary>
        /// <value>
        /// A <see cref="TimeSpan"/> instance that identifies, for each service client,
        /// how long a published alert will remain available. After this amount of time
        /// elapses, the alert will be purged from the queue.
        /// </value>
        public TimeSpan DefaultAlertExpirationTime
        {
            get { return defaultAlertExpirationTime; }
            set { defaultAlertExpirationTime = value; }
        }

        /// <summary>
        /// Gets or sets the last time any alert queue available to client code was checked.
        /// </summary>
        /// <value>
        /// A <see cref="DateTime"/> value that indicates the last time any client queue
        /// of alerts was checked, and expired alerts removed from the queue.
        /// </value>
        /// <remarks>
        /// This value should not be set in client code.
        /// </remarks>
        public DateTime LastAlertCheckDate
        {
            get { return lastAlertCheckDate; }
            set { lastAlertCheckDate = value; }
        }

        /// <summary>
        /// Represents a collection of Email addresses to publish SMTP notifications
        /// to a network in which a client - server relationship applies where the
        /// client requests notifications related to any configuration of this AlertConfig object.
        /// </summary>
        public List<ManagementContactCard> SmtpRecipients
        {
            get { return smtpRecipients; }
            set { smtpRecipients = value; }
        }

        /// <summary>
        /// Gets or sets a text message that is used as the content for a written footer within
        /// alerts generated by the Service.
        /// </summary>
        public String SmtpMessageFooter
        {
            get { return smtpMessageFooter; }
            set { smtpMessageFooter = value; }
        }

        /// <summary>
        /// Represents the value that appears in the "Sender" field of all send operations (Backups/restores/etc) in SMTP notifications.
        /// </summary>
        public String SmtpSenderName
        {
            get { return smtpSenderName; }
            set 
            {
                if (requestGuid != Guid.Empty)
                {
                    throw new PBException("SmtpSenderName cannot be set for request-specific alert configurations");
                }
                smtpSenderName = value; 
            }
        }

        /// <summary>
        /// A value as specified by the Sender as an email address and is sent with the send operation to an SMTP
        /// server.
        /// </summary>
        public String SmtpReplyToAddress
        {
            get { return smtpReplyToAddress; }
            set 
            {
                if (requestGuid != Guid.Empty)
                {
                    throw new PBException("SmtpReplyToAddress cannot be set for request-specific alert configurations");
                }
                smtpReplyToAddress = value; 
            }
        }

        /// <summary>
        /// Gets or sets the DNS host name of the SMTP server on the network that the Service should use to send alerts.
        /// </summary>
        public String SmtpOutgoingServerAddress 
        {
            get { return smtpOutgoingServerAddress; }
            set
            {
                if (requestGuid != Guid.Empty)
                {
                    throw new PBException("SmtpOutgoingServerAddress cannot be set for request-specific alert configurations");
                }
                smtpOutgoingServerAddress = value;                
            }
        }

        /// <summary>
        /// Gets or sets the integer network port the SMTP server listens on for alert
        /// delivery requests.
        /// </summary>
        public Int32 SmtpOutgoingServerPort
        {
            get { return smtpOutgoingServerPort;}
            set 
            {
                if (requestGuid != Guid.Empty)
                {
                    throw new PBException("SmtpOutgoingServerPort cannot be set for request-specific alert configurations");
                }
                smtpOutgoingServerPort = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether the SMTP server requires
        /// credentials when sending mail.
        /// </summary>
        public Boolean SmtpOutgoingRequiresCredentials
        {
            get { return smtpOutgoingRequiresCredentials; }
            set 
            {
                if (requestGuid != Guid.Empty)
                {
                    throw new PBException("SmtpOutgoingRequiresCredentials cannot be set for request-specific alert configurations");
                }
                smtpOutgoingRequiresCredentials = value; 
            }
        }

        public SmtpEncryptionLevel SmtpOutgoingServerEncryptionLevel
        {
            get { return smtpOutgoingServerEncryptionLevel; }
            set 
            {
                if (requestGuid != Guid.Empty)
                {
                    throw new PBException("SmtpOutgoingServerEncryptionLevel cannot be set for request-specific alert configurations");
                }
                smtpOutgoingServerEncryptionLevel = value;
            }
        }
        /// <summary>
        /// Gets or sets the 'Username' part of a set of credentials to use when
        /// authenticating with the configured SMTP server.
        /// </summary>
        public String SmtpServerUserName
        {
           get { return smtpServerUserName; }
           set 
           {
               if (requestGuid != Guid.Empty)
               {
                   throw new PBException("SmtpServerUserName cannot be set for request-specific alert configurations");
               }
               smtpServerUserName = value; 
           }
        }

        /// <summary>
        /// Gets or sets the 'Password' part of a set of credentials to use when
        /// authenticating with the configured SMTP server.
        /// </summary>
        public String SmtpServerPassword
        {
            get { return smtpServerPassword; }
            set 
            {
                if (requestGuid != Guid.Empty)
                {
                    throw new PBException("SmtpServerPassword cannot be set for request-specific alert configurations");
                }
                smtpServerPassword = value; 
            }
        }

        /// <summary>
        /// Contains a collection of <see cref="AlertTrigger"/> objects that define
        /// when the Service publishes alerts.
        /// </summary>
        public List<AlertTrigger> Triggers
        {
            get { return triggers; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlertConfig"/> class.
        /// </summary>
        public AlertConfig()
        {
            this.alertConfigGuid = System.Guid.NewGuid();
            this.requestGuid = Guid.Empty;
            this.lastAlertCheckDate = SqlDateTime.MinValue.Value;
            this.smtpMessageFooter = String.Empty;
            this.triggers = new List<AlertTrigger>();
            this.smtpRecipients = new List<ManagementContactCard>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AlertConfig"/> class for use as
        /// a request-specific alert configuration on the <see cref="IManagementService">
        /// service interface</see>. When the service receives request-specific alert
        /// configurations, the settings for SMTP configurations are ignored. Only the
        /// alert triggers are used by the service since it already has the SMTP
        /// configuration in its own configuration scope.
        /// </summary>
        /// <param name="requestGuid"></param>
        public AlertConfig( Guid requestGuid )
        {
            if( requestGuid == Guid.Empty )
            {
                throw new PBException(
                    "An empty Request guid cannot be specified when instantiating an AlertConfig." );
            }

            this.alertConfigGuid = System.Guid.NewGuid();
            this.requestGuid = requestGuid;
            this.smtpMessageFooter = String.Empty;
            this.triggers = new List<AlertTrigger>();
            this.smtpRecipients = new List<ManagementContactCard>();
        }

        /// <summary>
        /// Gets a value that indicates whether an <see cref="AlertTrigger"/>
        /// instance of the specified type exists in the current collection.
        /// </summary>
        /// <typeparam name="T">
        /// The specific type of <see cref="AlertTrigger"/> to check for.
        /// </typeparam>
        /// <returns>
        /// True if a <see cref="AlertTrigger"/> of the given type is defined;
        /// otherwise, false.
        /// </returns>
        public bool TriggerExists<T>()
        {
            foreach( AlertTrigger trigger in this.triggers )
            {
                if( trigger is T )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Attempts to get an <see cref="AlertTrigger"/> instance of the specified type.
        /// </summary>
        /// <typeparam name="T">
        /// The specific type of <see cref="AlertTrigger"/> to check for.
        /// </typeparam>
        /// <param name="value">The <see cref="AlertTrigger"/> instance, if found.</param>
        /// <returns>True if the instance was found; otherwise, false.</returns>
        public bool TryGetTrigger<T>( out T value ) where T : AlertTrigger
        {
            foreach( AlertTrigger trigger in this.triggers )
            {
                if( trigger is T )
                {
                    value = (T)trigger;
                    return true;
                }
            }

            value = null;
            return false;
        }
    }
}
