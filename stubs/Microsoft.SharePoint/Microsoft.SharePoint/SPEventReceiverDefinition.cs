// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    public class SPEventReceiverDefinition
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Assembly { get; set; }
        public string Class { get; set; }
        public Guid ContextCollectionId { get; set; }
        public Guid ContextEventType { get; set; }
        public Guid ContextId { get; set; }
        public int ContextItemId { get; set; }
        public string ContextItemUrl { get; set; }
        public Guid ContextObjectId { get; set; }
        public Guid ContextType { get; set; }
        public int Credential { get; set; }
        public string Data { get; set; }
        public string Filter { get; set; }
        public Guid HostId { get; set; }
        public SPEventHostType HostType { get; set; }
        public Guid ParentHostId { get; set; }
        public SPEventHostType ParentHostType { get; set; }
        public int SequenceNumber { get; set; }
        public SPEventReceiverType Type { get; set; }

        // Added for the content backup provider.
        public string Url { get; set; }
    }
}
