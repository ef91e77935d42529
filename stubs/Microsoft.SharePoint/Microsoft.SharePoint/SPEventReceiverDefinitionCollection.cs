// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    public class SPEventReceiverDefinitionCollection : System.Collections.Generic.List<SPEventReceiverDefinition>
    {
        // Added for the content backup provider.
        /// <summary>A new definition (with a new id), kept in the collection at once.</summary>
        public SPEventReceiverDefinition Add()
        {
            return Add(Guid.NewGuid());
        }

        /// <summary>A new definition with this id, kept in the collection at once.</summary>
        public SPEventReceiverDefinition Add(Guid id)
        {
            var definition = new SPEventReceiverDefinition { Id = id };
            Add(definition);
            return definition;
        }

        public SPEventReceiverDefinition this[Guid eventReceiverId]
        {
            get
            {
                SPEventReceiverDefinition definition = Find(d => d.Id == eventReceiverId);
                if (definition == null) throw new ArgumentException("Value does not fall within the expected range.", "eventReceiverId");
                return definition;
            }
        }

        public bool EventReceiverDefinitionExist(Guid eventReceiverId)
        {
            return Exists(d => d.Id == eventReceiverId);
        }
    }
}
