using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    internal sealed class InternalPBUserCustomAction : InternalPBSerializedObject
    {
        internal InternalPBUserCustomAction(Guid id) : base(id) { }
    }
}
