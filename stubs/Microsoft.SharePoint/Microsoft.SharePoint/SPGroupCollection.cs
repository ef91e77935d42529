// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Linq;

namespace Microsoft.SharePoint
{
    public class SPGroupCollection : System.Collections.Generic.List<SPGroup>
    {
        /// <summary>The group with this name.</summary>
        /// <exception cref="SPException">No group has the name.</exception>
        public SPGroup this[string name]
        {
            get
            {
                SPGroup group = Find(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
                if (group == null) throw new SPException("Group cannot be found.");
                return group;
            }
        }

        /// <summary>The group with this ID.</summary>
        /// <exception cref="SPException">No group has the ID.</exception>
        public SPGroup GetByID(int id)
        {
            SPGroup group = Find(g => g.ID == id);
            if (group == null) throw new SPException("Group cannot be found.");
            return group;
        }

        /// <summary>Creates a group with its owner, a first member (or null) and a description.</summary>
        /// <exception cref="SPException">A group with the name exists already.</exception>
        public void Add(string name, SPMember owner, SPUser defaultUser, string description)
        {
            lock (this)
            {
                if (Exists(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new SPException(string.Format("The specified name is already in use: {0}.", name));
                var group = new SPGroup(Count == 0 ? 1 : this.Max(g => g.ID) + 1, name) { Owner = owner as SPPrincipal, Description = description };
                if (defaultUser != null) group.AddUser(defaultUser);
                Add(group);
            }
        }

        public void RemoveByID(int id)
        {
            if (RemoveAll(g => g.ID == id) == 0) throw new SPException("Group cannot be found.");
        }
    }
}
