using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    public sealed class InternalPBAlertList
        : InternalPBSerializedObjectList<InternalPBAlert>
    {
        internal InternalPBAlertList()
        {
        }

        internal InternalPBAlertList(Int32 count)
            : base(count)
        {
        }
    }
}
