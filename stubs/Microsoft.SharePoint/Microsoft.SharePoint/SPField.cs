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
    
        // Added for the content backup provider: attributes of the schema XML.
        private string Attr(string name) { return (string)m_schema.Attribute(name); }
        private bool Flag(string name) { return string.Equals(Attr(name), "TRUE", System.StringComparison.OrdinalIgnoreCase); }
        public System.Guid Id { get { string id = Attr("ID"); return id == null ? System.Guid.Empty : new System.Guid(id); } }
        public string Title { get { return Attr("DisplayName") ?? InternalName; } }
        public string StaticName { get { return Attr("StaticName") ?? InternalName; } }
        public SPFieldType Type { get { SPFieldType t; return System.Enum.TryParse(Attr("Type"), out t) ? t : default(SPFieldType); } }
        public string Description { get { return Attr("Description"); } }
        public string DefaultValue { get { return (string)m_schema.Element("Default"); } }
        public string DefaultFormula { get { return (string)m_schema.Element("DefaultFormula"); } }
        public string AggregationFunction { get { return Attr("Aggregation"); } }
        public string Direction { get { return Attr("Direction"); } }
        public string DisplaySize { get { return Attr("DisplaySize"); } }
        public string IMEMode { get { return Attr("IMEMode"); } }
        public string PIAttribute { get { return Attr("PIAttribute"); } }
        public string PITarget { get { return Attr("PITarget"); } }
        public string PrimaryPIAttribute { get { return Attr("PrimaryPIAttribute"); } }
        public string PrimaryPITarget { get { return Attr("PrimaryPITarget"); } }
        public string RelatedField { get { return Attr("RelatedField"); } }
        public string TranslationXml { get { return Attr("TranslationXml"); } }
        public string XPath { get { return Attr("XPath"); } }
        public bool Indexed { get { return Flag("Indexed"); } }
        public bool NoCrawl { get { return Flag("NoCrawl"); } }
        public bool PushChangesToLists { get { return Flag("PushChangesToLists"); } }
        public bool ReadOnlyField { get { return Flag("ReadOnly"); } }
        public bool Required { get { return Flag("Required"); } }
        public bool Sealed { get { return Flag("Sealed"); } }
        public bool? AllowDeletion { get { return Attr("AllowDeletion") == null ? (bool?)null : Flag("AllowDeletion"); } }
        public bool ShowInDisplayForm { get { return Attr("ShowInDisplayForm") == null || Flag("ShowInDisplayForm"); } }
        public bool ShowInEditForm { get { return Attr("ShowInEditForm") == null || Flag("ShowInEditForm"); } }
        public bool ShowInListSettings { get { return Attr("ShowInListSettings") == null || Flag("ShowInListSettings"); } }
        public bool ShowInNewForm { get { return Attr("ShowInNewForm") == null || Flag("ShowInNewForm"); } }
        public bool ShowInVersionHistory { get { return Attr("ShowInVersionHistory") == null || Flag("ShowInVersionHistory"); } }
        public bool ShowInViewForms { get { return Attr("ShowInViewForms") == null || Flag("ShowInViewForms"); } }
    }
}
