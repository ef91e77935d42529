// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Linq;
using System.Web.Configuration;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The user policies of a web application, found by user name.</summary>
    public class SPPolicyCollection : System.Collections.Generic.List<SPPolicy>
    {
        /// <summary>How the application's users sign in; forms users' policies are under their claims names.</summary>
        public AuthenticationMode AuthenticationMode { get; set; } = AuthenticationMode.Windows;

        /// <summary>The policy of this user, or null.</summary>
        public SPPolicy this[string userName]
        {
            get { return this.FirstOrDefault(p => string.Equals(p.UserName, userName, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>The user's policy; a new one, without roles, if the user had none.</summary>
        public SPPolicy Add(string userName, string displayName)
        {
            SPPolicy policy = this[userName];
            if (policy == null) Add(policy = new SPPolicy(userName, displayName));
            return policy;
        }
    }
}
