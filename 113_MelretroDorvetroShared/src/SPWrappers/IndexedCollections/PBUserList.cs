using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
   [Serializable]
   public sealed class PBUserList : PBIndexedList<PBUser>
   {
   }
}
