// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public partial class SPUser : SPPrincipal
    {
        public SPUser(int id, string loginName, string name)
        {
            ID = id;
            LoginName = loginName;
            Name = name;
        }

        public string Email { get; set; }

        public string Xml { get { return ToXml().ToString(SaveOptions.DisableFormatting); } }

        internal XElement ToXml()
        {
            return new XElement("User", new XAttribute("ID", ID), new XAttribute("Name", Name ?? string.Empty),
                new XAttribute("LoginName", LoginName), new XAttribute("Email", Email ?? string.Empty));
        }
    
        // Added for the content backup provider.
        public string Sid { get; set; }
        public string Notes { get; set; }
        public bool IsSiteAdmin { get; set; }
        public bool IsDomainGroup { get; set; }

        /// <summary>Commits the user's changes; this in-memory user holds them at once.</summary>
        public void Update() { }
    }
}
