/*
 * Abstract serializable layer over PBIndexedList that only passes its two constructors through,
 * giving the internal list types one common base.
 */
using System;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections
{
    [Serializable()]
    internal abstract class InternalPBIndexedList<T>
        : PBIndexedList <T>
    {
        protected InternalPBIndexedList()
        {
        }

        protected InternalPBIndexedList(Int32 count)
            : base(count)
        {
        }
    }
}
