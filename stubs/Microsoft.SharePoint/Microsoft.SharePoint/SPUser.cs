// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPUser
    {
        public SPUser(int id, string loginName, string name)
        {
            ID = id;
            LoginName = loginName;
            Name = name;
        }

        public int ID { get; private set; }
        public string LoginName { get; private set; }
        public string Name { get; set; }
        public string Email { get; set; }

        public string Xml { get { return ToXml().ToString(SaveOptions.DisableFormatting); } }

        internal XElement ToXml()
        {
            return new XElement("User", new XAttribute("ID", ID), new XAttribute("Name", Name ?? string.Empty),
                new XAttribute("LoginName", LoginName), new XAttribute("Email", Email ?? string.Empty));
        }
    }
}
