// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>A column, defined by its schema XML (Field element with Name, Type, Group, Hidden, List...).</summary>
    public class SPField
    {
        private XElement m_schema;

        public SPField(string schemaXml) { SchemaXml = schemaXml; }

        public string SchemaXml
        {
            get { return m_schema.ToString(SaveOptions.DisableFormatting); }
            set { m_schema = XElement.Parse(value); }
        }

        public string InternalName { get { return (string)m_schema.Attribute("Name"); } }
        public string Group { get { return (string)m_schema.Attribute("Group"); } }
        public bool Hidden { get { return string.Equals((string)m_schema.Attribute("Hidden"), "TRUE", System.StringComparison.OrdinalIgnoreCase); } }
    }
}
