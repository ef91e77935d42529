// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A user's policy on a web application: the policy roles bound to the user.</summary>
    public class SPPolicy
    {
        public SPPolicy(string userName, string displayName) { UserName = userName; DisplayName = displayName; }

        public string UserName { get; private set; }
        public string DisplayName { get; set; }
        public List<SPPolicyRole> PolicyRoleBindings { get; } = new List<SPPolicyRole>();
    }
}
