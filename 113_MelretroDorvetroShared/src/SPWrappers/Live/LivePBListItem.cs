/*
 * Concrete list item; every constructor argument is passed unchanged to the base, which stores the
 * URL as the web-relative URL.
 */
using System;

namespace Melretro.Dorvetro.Shared.SPWrappers.Live
{
   [Serializable]
   public sealed class LivePBListItem : PBListItem
   {
      public LivePBListItem(Guid uniqueId, int ordinalId, string name, string displayName, string url, Guid parentList, bool hasUniqueRoleAssignments)
         : base(uniqueId, ordinalId, name, displayName, url, parentList, hasUniqueRoleAssignments)
      {
      }
   }
}
