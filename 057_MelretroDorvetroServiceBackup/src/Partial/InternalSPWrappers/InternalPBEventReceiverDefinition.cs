/*
 * Captures an event receiver registration as a read-only snapshot that can be serialized into the
 * backup. Two constructors fill the same eighteen readonly fields: one reads an upgrade-format
 * object and the other a live SPEventReceiverDefinition. The getters only hand those fields back.
 * Both constructors pass the source name to the base constructor. Each keeps the source identifier
 * unless it is Guid.Empty, in which case a fresh random one is used. Only the live constructor
 * sets Url; an instance built from the upgrade object leaves it null.
 */
using System;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// Every instance field is written when the object is serialized, including the
    /// compiler-generated backing field of Url, so any field added here needs a serializable type.
    /// </summary>
    [Serializable]
    internal sealed class InternalPBEventReceiverDefinition : InternalPBSerializedObject
    {
        /// <summary>
        /// The assembly and class that implement the receiver are copied verbatim. On the live path
        /// the class comes from SPEventReceiverDefinition.Class.
        /// </summary>
        private readonly string assembly;
        private readonly string eventClass;
        /// <summary>
        /// The context fields are stored exactly as received and are never checked or combined in
        /// this class.
        /// </summary>
        private readonly Guid contextCollectionId;
        private readonly Guid contextEventType;
        private readonly Guid contextId;
        private readonly int contextItemId;
        private readonly string contextItemUrl;
        private readonly Guid contextObjectId;
        private readonly Guid contextType;
        private readonly int credential;
        private readonly string data;
        private readonly string filter;
        private readonly Guid hostId;
        /// <summary>
        /// Host and parent host types are kept as SharePoint enum values, which the upgrade path
        /// reaches only through casts.
        /// </summary>
        private readonly SPEventHostType hostType;
        private readonly Guid parentHostId;
        private readonly SPEventHostType parentHostType;
        /// <summary>
        /// The sequence number is copied as-is; nothing here orders receivers by it or removes
        /// duplicates.
        /// </summary>
        private readonly int sequenceNumber;
        /// <summary>
        /// The receiver type uses the SharePoint enum on both paths; the live constructor reads it
        /// from the Type property.
        /// </summary>
        private readonly SPEventReceiverType eventType;

        internal string Assembly
        {
            get { return assembly; }
        }

        internal string EventClass
        {
            get { return eventClass; }
        }

        internal Guid ContextCollectionId
        {
            get { return contextCollectionId; }
        }

        internal Guid ContextEventType
        {
            get { return contextEventType; }
        }

        internal Guid ContextId
        {
            get { return contextId; }
        }

        internal int ContextItemId
        {
            get { return contextItemId; }
        }

        internal string ContextItemUrl
        {
            get { return contextItemUrl; }
        }

        internal Guid ContextObjectId
        {
            get { return contextObjectId; }
        }

        internal Guid ContextType
        {
            get { return contextType; }
        }

        internal int Credential
        {
            get { return credential; }
        }

        internal string Data
        {
            get { return data; }
        }

        internal string Filter
        {
            get { return filter; }
        }

        internal Guid HostId
        {
            get { return hostId; }
        }

        internal SPEventHostType HostType
        {
            get { return hostType; }
        }

        internal Guid ParentHostId
        {
            get { return parentHostId; }
        }

        internal SPEventHostType ParentHostType
        {
            get { return parentHostType; }
        }

        internal int SequenceNumber
        {
            get { return sequenceNumber; }
        }

        internal SPEventReceiverType EventType
        {
            get { return eventType; }
        }

        /// <summary>
        ///     Parameterized constructor that creates a new instance
        ///     of the <see cref="InternalPBEventReceiverDefinition" /> class using the specified arguments
        /// </summary>
        /// <param name="eventReceiverDefinition">Upgrade object being backuped</param>
        public InternalPBEventReceiverDefinition(UpgradeInternalPBEventReceiverDefinition eventReceiverDefinition)
            : base(eventReceiverDefinition.Id == Guid.Empty ? Guid.NewGuid() : eventReceiverDefinition.Id, eventReceiverDefinition.Name)
        {
            // Every field is copied straight from the upgrade object, and strings are not checked
            // for null or empty values.
            assembly = eventReceiverDefinition.Assembly;
            eventClass = eventReceiverDefinition.EventClass;
            contextCollectionId = eventReceiverDefinition.ContextCollectionId;
            contextEventType = eventReceiverDefinition.ContextEventType;
            contextId = eventReceiverDefinition.ContextId;
            contextItemId = eventReceiverDefinition.ContextItemId;
            contextItemUrl = eventReceiverDefinition.ContextItemUrl;
            contextObjectId = eventReceiverDefinition.ContextObjectId;
            contextType = eventReceiverDefinition.ContextType;
            credential = eventReceiverDefinition.Credential;
            data = eventReceiverDefinition.Data;
            filter = eventReceiverDefinition.Filter;
            hostId = eventReceiverDefinition.HostId;
            // An enum cast keeps the underlying number, so the upgrade object's host type must use
            // the same numbering as SPEventHostType. A number with no match is stored without
            // error as an undefined enum value.
            hostType = (SPEventHostType) eventReceiverDefinition.HostType;
            parentHostId = eventReceiverDefinition.ParentHostId;
            parentHostType = (SPEventHostType) eventReceiverDefinition.ParentHostType;
            sequenceNumber = eventReceiverDefinition.SequenceNumber;
            // The receiver type goes through the same numeric cast, so an unmatched value passes
            // through unchecked.
            eventType = (SPEventReceiverType)eventReceiverDefinition.EventType;
        }

        /// <summary>
        ///     Parameterized constructor that creates a new instance
        ///     of the <see cref="InternalPBEventReceiverDefinition" /> class using the specified arguments
        /// </summary>
        /// <param name="eventReceiverDefinition">Event receiver being backed up</param>
        /// <summary>The url of a remote event receiver (empty for receivers in an assembly).</summary>
        internal string Url { get; private set; }

        /// <summary>
        /// Builds the snapshot from a live definition. A non-empty Id is kept, but an empty one is
        /// replaced with Guid.NewGuid(), so the same receiver backed up twice ends up with two
        /// different ids.
        /// </summary>
        internal InternalPBEventReceiverDefinition(SPEventReceiverDefinition eventReceiverDefinition)
            :
                base(eventReceiverDefinition.Id == Guid.Empty ? Guid.NewGuid() : eventReceiverDefinition.Id,
                     eventReceiverDefinition.Name)
        {
            assembly = eventReceiverDefinition.Assembly;
            eventClass = eventReceiverDefinition.Class;
            // Url is assigned only on this path; the upgrade constructor never sets it.
            Url = eventReceiverDefinition.Url;
            contextCollectionId = eventReceiverDefinition.ContextCollectionId;
            contextEventType = eventReceiverDefinition.ContextEventType;
            contextId = eventReceiverDefinition.ContextId;
            contextItemId = eventReceiverDefinition.ContextItemId;
            contextItemUrl = eventReceiverDefinition.ContextItemUrl;
            contextObjectId = eventReceiverDefinition.ContextObjectId;
            contextType = eventReceiverDefinition.ContextType;
            credential = eventReceiverDefinition.Credential;
            data = eventReceiverDefinition.Data;
            filter = eventReceiverDefinition.Filter;
            hostId = eventReceiverDefinition.HostId;
            // No cast is needed here, because the live object already exposes SPEventHostType
            // values.
            hostType = eventReceiverDefinition.HostType;
            parentHostId = eventReceiverDefinition.ParentHostId;
            parentHostType = eventReceiverDefinition.ParentHostType;
            sequenceNumber = eventReceiverDefinition.SequenceNumber;
            eventType = eventReceiverDefinition.Type;
        }
    }
}
