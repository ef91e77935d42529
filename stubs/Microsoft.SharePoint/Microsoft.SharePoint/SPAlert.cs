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
    }
}
