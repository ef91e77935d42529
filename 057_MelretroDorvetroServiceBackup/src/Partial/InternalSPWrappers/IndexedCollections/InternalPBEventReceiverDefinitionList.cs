/*
 * Serializable list of event receiver definitions with no members of its own. Guid lookup and the
 * Add, Remove and Clear bookkeeping come from the generic serialized object list.
 */
using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBEventReceiverDefinitionList
        : InternalPBSerializedObjectList<InternalPBEventReceiverDefinition>
    {
        internal InternalPBEventReceiverDefinitionList()
        {
        }

        internal InternalPBEventReceiverDefinitionList(Int32 count)
            : base(count)
        {
        }
    }
}
