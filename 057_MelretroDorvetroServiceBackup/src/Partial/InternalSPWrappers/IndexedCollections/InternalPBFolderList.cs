using System;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal sealed class InternalPBFolderList
        : InternalPBSerializedObjectList<InternalPBFolder>
    {
        internal InternalPBFolderList()
        {
        }

        internal InternalPBFolderList(Int32 count)
            : base(count)
        {
        }
    }
}
