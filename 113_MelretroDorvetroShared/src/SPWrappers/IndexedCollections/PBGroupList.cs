using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
   [Serializable]
   public sealed class PBGroupList : PBIndexedList<PBGroup>
   {
   }
}
