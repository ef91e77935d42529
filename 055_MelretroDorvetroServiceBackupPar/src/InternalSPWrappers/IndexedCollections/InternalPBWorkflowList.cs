/*
 * Serializable typed list of InternalPBWorkflow items; the int constructor only forwards its
 * argument to InternalPBSerializedObjectList.
 */
using System;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable]
    internal sealed class InternalPBWorkflowList : InternalPBSerializedObjectList<InternalPBWorkflow>
    {
        internal InternalPBWorkflowList() { }

        internal InternalPBWorkflowList(int count) : base(count) { }
    }
}
