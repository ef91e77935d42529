using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
   [Serializable]
   public sealed class PBGroupList : PBIndexedList<PBGroup>
   {
      /// <summary>The group with the given SharePoint id (an id, not a position in the list).</summary>
      public new PBGroup this[int id]
      {
         get
         {
            var item = List.Find(x => x.Id == id);
            if (item == null)
            {
               throw new KeyNotFoundException(string.Format("No group with id {0} in the list.", id));
            }
            return item;
         }
      }

      /// <summary>Whether the list holds a group with the same id.</summary>
      public bool Contains(PBGroup item)
      {
         return item != null && List.Exists(x => x.Id == item.Id);
      }
   }
}
