using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections
{
   [Serializable]
   public sealed class PBRoleDefinitionList : PBIndexedList<PBRoleDefinition>
   {
      /// <summary>The role definition with the given SharePoint id (an id, not a position in the list).</summary>
      public new PBRoleDefinition this[int id]
      {
         get { return Find(x => x.Id == id, "No role definition with id " + id + " in the list."); }
      }

      /// <summary>Whether the list holds a role definition with the same id.</summary>
      public bool Contains(PBRoleDefinition item)
      {
         return item != null && List.Exists(x => x.Id == item.Id);
      }
   }
}
