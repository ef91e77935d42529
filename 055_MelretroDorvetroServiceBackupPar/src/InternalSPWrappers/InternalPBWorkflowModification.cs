using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal sealed class InternalPBWorkflowModification : InternalPBSerializedObject
    {
        internal InternalPBWorkflowModification(Guid id) : base(id) { }
    }
}
