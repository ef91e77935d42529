// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    public class SPRoleAssignmentCollection : System.Collections.Generic.List<SPRoleAssignment>
    {
        /// <summary>The assignment of this user or group.</summary>
        /// <exception cref="ArgumentException">The principal has no assignment here.</exception>
        public SPRoleAssignment GetAssignmentByPrincipal(SPPrincipal principal)
        {
            SPRoleAssignment assignment = Find(a => a.Member != null && principal != null && a.Member.ID == principal.ID && a.Member.GetType() == principal.GetType());
            if (assignment == null) throw new ArgumentException("The principal has no role assignment here.");
            return assignment;
        }

        /// <summary>Removes the assignment at this index.</summary>
        public void Remove(int index) { RemoveAt(index); }
    }
}
