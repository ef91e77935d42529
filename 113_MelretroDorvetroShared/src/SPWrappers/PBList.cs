/*
 * Base for lists: it keeps title, description, root folder URL, hidden flag, template type and
 * role assignment state, all fixed at construction, plus an empty role assignment list that
 * callers fill. The title is stored as the name and the description as the display name, so Title
 * and DisplayName read back those values.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared.Partial;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
   [Serializable]
   public abstract class PBList : PBSerializedObject
   {
      private readonly string description;
      private readonly Guid parentWeb;
      private readonly string rootFolderServerRelativeUrl;
      private readonly bool hidden;
      private readonly bool hasUniqueRoleAssignments;
      private readonly int listTemplateType;
      private readonly PBRoleAssignmentList roleAssignments = new PBRoleAssignmentList();

      public string Title
      {
         get { return Name; }
      }

      public string Description
      {
         get { return description; }
      }

      public Guid ParentWeb
      {
         get { return parentWeb; }
      }

      public string RootFolderServerRelativeUrl
      {
         get { return rootFolderServerRelativeUrl; }
      }

      /// <summary>
      /// The template type can override the stored flag: when the helper reports it for this
      /// template, the getter returns false even if the list was built hidden; otherwise it returns
      /// the stored value.
      /// </summary>
      public bool Hidden
      {
         get
         {
            if (BackupSetPBObjectHelper.ListShouldBeNotBeHiddenFromApplication(listTemplateType))
            {
               return false;
            }

            return hidden;
         }
      }

      public int ListTemplateType
      {
         get { return listTemplateType; }
      }

      public bool HasUniqueRoleAssignments
      {
         get { return hasUniqueRoleAssignments; }
      }

      public PBRoleAssignmentList RoleAssignments
      {
         get { return roleAssignments; }
      }

      protected PBList(Guid id, string title, string description, string url, bool hidden, Guid parentWeb, int listTemplateType, bool hasUniqueRoleAssignments)
         : base(id, title, description)
      {
         this.description = description;
         this.parentWeb = parentWeb;
         // The url argument is kept as the root folder's server-relative URL.
         this.rootFolderServerRelativeUrl = url;
         this.hidden = hidden;
         this.listTemplateType = listTemplateType;
         this.hasUniqueRoleAssignments = hasUniqueRoleAssignments;
      }
   }
}
