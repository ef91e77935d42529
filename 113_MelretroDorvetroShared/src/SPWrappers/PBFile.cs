/*
 * Base for files: it stores the parent folder id, the unique id of the linked list item, whether
 * the file has its own role assignments, and its length, all fixed at construction. The role
 * assignment list starts empty and is filled through RoleAssignments; the display name stays null
 * because only id and name reach the base.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
   [Serializable]
   public abstract class PBFile : PBSerializedObject
   {
      private readonly Guid parentFolder;
      private readonly Guid listItemUniqueId;
      private readonly bool hasUniqueRoleAssignments;
      private readonly PBRoleAssignmentList roleAssignments = new PBRoleAssignmentList();
      private readonly long length;

      public Guid ParentFolder
      {
         get { return parentFolder; }
      }

      public Guid ListItemUniqueId
      {
         get { return listItemUniqueId; }
      }

      public bool HasUniqueRoleAssignments
      {
         get { return hasUniqueRoleAssignments; }
      }

      public PBRoleAssignmentList RoleAssignments
      {
         get { return roleAssignments; }
      }

      public long Length { get { return length; } }

      protected PBFile(Guid id, Guid parentFolder, string name, Guid listItemUniqueId, bool hasUniqueRoleAssignments, long length)
         : base(id, name)
      {
         this.parentFolder = parentFolder;
         this.listItemUniqueId = listItemUniqueId;
         this.hasUniqueRoleAssignments = hasUniqueRoleAssignments;
         this.length = length;
      }
   }
}
