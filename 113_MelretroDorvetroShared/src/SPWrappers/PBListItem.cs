/*
 * Base for list items: it keeps the item's unique id, passed to the base as Id, and its int
 * ordinal id, plus the parent list id, web-relative URL and whether it has its own role
 * assignments. All these are fixed at construction; the role assignment list starts empty and
 * callers fill it.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.Partial;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
   [Serializable]
   public abstract class PBListItem : PBSerializedObject
   {
      private readonly int ordinalId;
      private readonly Guid parentList;
      private readonly string webRelativeUrl;
      private readonly bool hasUniqueRoleAssignments;
      private readonly PBRoleAssignmentList roleAssignments = new PBRoleAssignmentList();

      public int OrdinalId
      {
         get { return ordinalId; }
      }

      public Guid ParentList
      {
         get { return parentList; }
      }

      public string WebRelativeUrl
      {
         get { return webRelativeUrl; }
      }

      public bool HasUniqueRoleAssignments
      {
         get { return hasUniqueRoleAssignments; }
      }

      public PBRoleAssignmentList RoleAssignments
      {
         get { return roleAssignments; }
      }

      protected PBListItem(Guid uniqueId, int ordinalId, string name, string displayName, string url, Guid parentList, bool hasUniqueRoleAssignments)
         : base(uniqueId, name, displayName)
      {
         this.ordinalId = ordinalId;
         this.parentList = parentList;
         // The url argument is stored as the web-relative URL.
         this.webRelativeUrl = url;
         this.hasUniqueRoleAssignments = hasUniqueRoleAssignments;
      }
   }
}
