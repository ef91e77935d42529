// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPContentType
    {
        public SPContentType(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; set; }
        public string Group { get; set; }

        public string SchemaXml
        {
            get { return new XElement("ContentType", new XAttribute("ID", Id), new XAttribute("Name", Name), new XAttribute("Group", Group ?? string.Empty)).ToString(SaveOptions.DisableFormatting); }
        }
    }
}
