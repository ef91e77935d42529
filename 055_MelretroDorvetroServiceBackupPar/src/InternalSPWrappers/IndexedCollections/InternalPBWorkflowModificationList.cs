/*
 * Serializable typed list of InternalPBWorkflowModification items; the int constructor, with a
 * parameter named capacity, forwards it to the base.
 */
using System;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable]
    internal sealed class InternalPBWorkflowModificationList : InternalPBSerializedObjectList<InternalPBWorkflowModification>
    {
        internal InternalPBWorkflowModificationList() { }

        internal InternalPBWorkflowModificationList(int capacity) : base(capacity) { }
    }
}
