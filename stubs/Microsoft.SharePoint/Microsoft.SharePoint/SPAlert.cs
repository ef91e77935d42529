// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Specialized;

namespace Microsoft.SharePoint
{
    public class SPAlert
    {
        public Guid ID { get; set; }
        public string Title { get; set; }
        public SPAlertFrequency AlertFrequency { get; set; }
        public string AlertTemplateName { get; set; }
        public DateTime AlertTime { get; set; }
        public SPAlertType AlertType { get; set; }
        public bool AlwaysNotify { get; set; }
        public string DynamicRecipient { get; set; }
        public SPEventType EventType { get; set; }
        public int EventTypeBitmask { get; set; }
        public string Filter { get; set; }
        public int ItemID { get; set; }
        public Guid ListID { get; set; }
        public Guid MatchId { get; set; }
        public StringDictionary Properties { get; } = new StringDictionary();
        public SPAlertStatus Status { get; set; }
        public int UserId { get; set; }

        // Added for the content backup provider.
        private SPAlertCollection m_alerts;
        internal SPAlert(SPAlertCollection alerts) { m_alerts = alerts; ID = Guid.NewGuid(); }
        public SPAlert() { }

        public SPList List { get; set; }
        public SPListItem Item { get; set; }
        public SPAlertDeliveryChannels DeliveryChannels { get; set; } = SPAlertDeliveryChannels.Email;

        /// <summary>The alert's user; setting it sets <see cref="UserId"/>.</summary>
        public SPUser User { get { return m_user; } set { m_user = value; UserId = value == null ? 0 : value.ID; } }
        private SPUser m_user;

        /// <summary>The alert's template; setting it sets <see cref="AlertTemplateName"/>.</summary>
        public SPAlertTemplate AlertTemplate { get { return m_template; } set { m_template = value; AlertTemplateName = value == null ? null : value.Name; } }
        private SPAlertTemplate m_template;

        /// <summary>Stores a new alert in its web's alerts.</summary>
        public void Update()
        {
            if (m_alerts != null) lock (m_alerts) if (!m_alerts.Contains(this)) m_alerts.Add(this);
        }
    }
}
