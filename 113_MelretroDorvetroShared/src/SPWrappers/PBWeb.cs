/*
 * Base for webs: it keeps URLs, the root web flag and the uniqueness flags fixed at construction,
 * while site id and parent web id can be changed later. Four lists for role assignments, role
 * definitions, groups and users start empty and are filled by callers; the last three look entries
 * up by SharePoint id. Title reads the display name, which holds the title argument.
 */
using System.Text;
using System;
using Melretro.Dorvetro.Shared.SPWrappers.IndexedCollections;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
   [Serializable]
   public abstract class PBWeb : PBSerializedObject
   {
      private readonly bool isRootWeb;
      private readonly string absoluteUrl;
      private readonly string serverRelativeUrl;
      private readonly bool hasUniqueRoleDefinitions;
      private readonly bool hasUniqueRoleAssignments;
      private readonly PBRoleAssignmentList roleAssignments = new PBRoleAssignmentList();
      private readonly PBRoleDefinitionList roleDefinitions = new PBRoleDefinitionList();
      private readonly PBGroupList groups = new PBGroupList();
      private readonly PBUserList users = new PBUserList();

      public string AbsoluteUrl { get { return absoluteUrl; } }
      public string Title { get { return DisplayName; } }
      public bool IsRootWeb { get { return isRootWeb; } }
      public Guid SiteId { get; set; }
      public Guid? ParentWeb { get; set; }
      public string ServerRelativeUrl { get { return serverRelativeUrl; } }
      /// <summary>
      /// Drops everything up to and including the first slash. Example: "/sites/team" gives
      /// "sites/team" and "a/b" gives "b"; with no slash, IndexOf returns -1 and the whole URL
      /// comes back.
      /// </summary>
      public string GetSubwebUrl()
      {
         return serverRelativeUrl.Substring(serverRelativeUrl.IndexOf("/") + 1);
      }

      public bool HasUniqueRoleDefinitions { get { return hasUniqueRoleDefinitions; } }
      public bool HasUniqueRoleAssignments { get { return hasUniqueRoleAssignments; } }
      public PBRoleAssignmentList RoleAssignments { get { return roleAssignments; } }
      public PBRoleDefinitionList RoleDefinitions { get { return roleDefinitions; } }
      public PBGroupList Groups { get { return groups; } }
      public PBUserList Users { get { return users; } }

      protected PBWeb(Guid id, Guid? parentWeb, Guid siteId, string name, string title, string absoluteUrl,
         string serverRelativeUrl, bool isRootWeb, bool hasUniqueRoleDefinitions, bool hasUniqueRoleAssignments) : base(id, name, title)
      {
         this.absoluteUrl = absoluteUrl;
         this.serverRelativeUrl = serverRelativeUrl;
         this.isRootWeb = isRootWeb;
         this.SiteId = siteId;
         this.ParentWeb = parentWeb;
         this.hasUniqueRoleDefinitions = hasUniqueRoleDefinitions;
         this.hasUniqueRoleAssignments = hasUniqueRoleAssignments;

         // When no name is given the title stands in, so Name is filled for the index document and
         // ToString; a null title leaves it null.
         if (String.IsNullOrEmpty(Name))
         {
            Name = title;
         }
      }

      public override string ToString()
      {
         StringBuilder sb = new StringBuilder();
         sb.AppendFormat("{0}, Absolute URL: {1}", base.ToString(), absoluteUrl);

         return sb.ToString();
      }
   }
}
