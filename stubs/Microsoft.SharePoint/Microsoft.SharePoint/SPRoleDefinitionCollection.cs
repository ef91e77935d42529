// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>A web's permission levels; a subweb's are its parent's until it breaks inheritance.</summary>
    public class SPRoleDefinitionCollection : System.Collections.Generic.List<SPRoleDefinition>
    {
        private readonly SPWeb m_web;

        internal SPRoleDefinitionCollection(SPWeb web) { m_web = web; }

        /// <summary>The permission level with this name.</summary>
        /// <exception cref="SPException">No permission level has the name.</exception>
        public SPRoleDefinition this[string name]
        {
            get
            {
                SPRoleDefinition role = Find(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                if (role == null) throw new SPException(string.Format("Permission level \"{0}\" cannot be found.", name));
                return role;
            }
        }

        public SPRoleDefinition GetById(int id)
        {
            SPRoleDefinition role = Find(r => r.Id == id);
            if (role == null) throw new SPException(string.Format("Permission level {0} cannot be found.", id));
            return role;
        }

        public SPRoleDefinition GetByType(SPRoleType roleType)
        {
            SPRoleDefinition role = Find(r => r.Type == roleType);
            if (role == null) throw new SPException(string.Format("Permission level of type {0} cannot be found.", roleType));
            return role;
        }

        /// <summary>Adds a permission level to a web with its own levels; a name in use throws.</summary>
        public new void Add(SPRoleDefinition role)
        {
            if (m_web != null && !m_web.IsRootWeb && !m_web.HasUniqueRoleDefinitions)
                throw new SPException("You cannot add a permission level to a web that inherits its permission levels.");
            if (Exists(r => string.Equals(r.Name, role.Name, StringComparison.OrdinalIgnoreCase)))
                throw new SPException(string.Format("A permission level with the name \"{0}\" already exists.", role.Name));
            if (role.Id == 0) role.Id = 1073741924 + Count;
            base.Add(role);
        }

        /// <summary>Gives the web its own permission levels: copies of the inherited ones, or none.</summary>
        public void BreakInheritance(bool CopyRoleDefinitions, bool KeepRoleAssignments)
        {
            if (m_web == null || m_web.IsRootWeb || m_web.HasUniqueRoleDefinitions) return;
            m_web.BreakRoleDefinitionInheritance(CopyRoleDefinitions);
        }
    }
}
