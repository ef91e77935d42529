// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPUserCollection : List<SPUser>
    {
        public string Xml
        {
            get { return new XElement("Users", this.Select(u => u.ToXml())).ToString(SaveOptions.DisableFormatting); }
        }
    
        // Added for the content backup provider.
        /// <summary>The user with this login name.</summary>
        /// <exception cref="SPException">No user has the login name.</exception>
        public SPUser this[string loginName]
        {
            get
            {
                SPUser user = Find(u => string.Equals(u.LoginName, loginName, System.StringComparison.OrdinalIgnoreCase));
                if (user == null) throw new SPException("User cannot be found.");
                return user;
            }
        }

        public SPUser GetByID(int id)
        {
            SPUser user = Find(u => u.ID == id);
            if (user == null) throw new SPException("User cannot be found.");
            return user;
        }
    }
}
