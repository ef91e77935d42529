using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
   [Serializable]
   public sealed class PBUserList : PBIndexedList<PBUser>
   {
      /// <summary>The user with the given SharePoint id (an id, not a position in the list).</summary>
      public new PBUser this[int id]
      {
         get { return Find(x => x.Id == id, "No user with id " + id + " in the list."); }
      }

      /// <summary>Whether the list holds a user with the same id.</summary>
      public bool Contains(PBUser item)
      {
         return item != null && List.Exists(x => x.Id == item.Id);
      }
   }
}
