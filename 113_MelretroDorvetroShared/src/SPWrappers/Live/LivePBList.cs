/*
 * Concrete list that also carries its root folder and two collections of list items, one for items
 * that are folders and one for items, which callers fill after construction; all other state comes
 * from the base list.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public sealed class LivePBList : PBList
   {
      private readonly PBSerializedObjectList<LivePBListItem> listItemFolders = new PBSerializedObjectList<LivePBListItem>();
      private readonly PBSerializedObjectList<LivePBListItem> items = new PBSerializedObjectList<LivePBListItem>();

      /// <summary>
      /// Null until a caller assigns it.
      /// </summary>
      public LivePBFolder RootFolder { get; set; }

      public PBSerializedObjectList<LivePBListItem> ListItemFolders { get { return listItemFolders; } }
      public PBSerializedObjectList<LivePBListItem> Items { get { return items; } }

      public LivePBList(Guid id, string title, string description, string url, bool hidden, Guid parentWeb, int listTemplateType, bool hasUniqueRoleAssignments)
         : base(id, title, description, url, hidden, parentWeb, listTemplateType, hasUniqueRoleAssignments)
      {
      }
   }
}
