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
        public SPUser GetByID(int id)
        {
            SPUser user = Find(u => u.ID == id);
            if (user == null) throw new SPException("User cannot be found.");
            return user;
        }
    }
}
