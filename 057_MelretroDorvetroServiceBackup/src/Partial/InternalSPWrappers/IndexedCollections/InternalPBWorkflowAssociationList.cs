/*
 * Serializable public list of workflow associations, with both constructors public. Guid lookup,
 * typed indexing and index bookkeeping come from the generic serialized object list.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    public sealed class InternalPBWorkflowAssociationList
        : InternalPBSerializedObjectList<InternalPBWorkflowAssociation>
    {
        public InternalPBWorkflowAssociationList()
        {
        }

        public InternalPBWorkflowAssociationList(Int32 capacity)
            : base(capacity)
        {
        }
    }
}
