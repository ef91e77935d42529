/*
 * Serializable typed list of InternalPBWorkflowTask items; both constructors only forward to
 * InternalPBSerializedObjectList, with capacity passed unchanged.
 */
using System;
using Melretro.Dorvetro.Shared;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable]
    internal sealed class InternalPBWorkflowTaskList : InternalPBSerializedObjectList<InternalPBWorkflowTask>
    {
        internal InternalPBWorkflowTaskList() { }

        internal InternalPBWorkflowTaskList(int capacity) : base(capacity) { }
    }
}
