using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
   [Serializable]
   public sealed class PBGroupList : PBIndexedList<PBGroup>
   {
      /// <summary>The group with the given SharePoint id (an id, not a position in the list).</summary>
      public new PBGroup this[int id]
      {
         get { return Find(x => x.Id == id, "No group with id " + id + " in the list."); }
      }

      /// <summary>Whether the list holds a group with the same id.</summary>
      public bool Contains(PBGroup item)
      {
         return item != null && List.Exists(x => x.Id == item.Id);
      }
   }
}
