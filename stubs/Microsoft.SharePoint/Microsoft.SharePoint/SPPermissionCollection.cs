// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPPermissionCollection : List<SPPermission>
    {
        /// <summary>The permissions by member ID and mask.</summary>
        public string Xml
        {
            get
            {
                return new XElement("Permissions", this.Select(p => new XElement("Permission",
                    new XAttribute("MemberID", p.MemberId), new XAttribute("Mask", p.Mask)))).ToString(SaveOptions.DisableFormatting);
            }
        }

        /// <summary>The permission levels in use, each with its mask and members.</summary>
        public string Xml2
        {
            get
            {
                return new XElement("PermissionLevels", this.GroupBy(p => p.Level).Select(g => new XElement("PermissionLevel",
                    new XAttribute("Name", g.Key), new XAttribute("Mask", g.First().Mask),
                    g.Select(p => new XElement("Member", new XAttribute("ID", p.MemberId), new XAttribute("Name", p.MemberName)))))).ToString(SaveOptions.DisableFormatting);
            }
        }
    }
}
