/*
 * Serializable typed list of InternalPBWorkflowAssociation items; the int constructor, whose
 * parameter is named capacity, forwards it to the base.
 */
using System;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable]
    internal sealed class InternalPBWorkflowAssociationList : InternalPBSerializedObjectList<InternalPBWorkflowAssociation>
    {
        internal InternalPBWorkflowAssociationList() { }

        internal InternalPBWorkflowAssociationList(int capacity) : base(capacity) { }
    }
}
