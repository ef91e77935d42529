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
        public string Group { get { return (string)m_schema.Attribute("Group"); } set { SetAttr("Group", value); } }
        public bool Hidden { get { return string.Equals((string)m_schema.Attribute("Hidden"), "TRUE", System.StringComparison.OrdinalIgnoreCase); } }
    
        // Added for the content backup provider: attributes of the schema XML.
        private string Attr(string name) { return (string)m_schema.Attribute(name); }
        private bool Flag(string name) { return string.Equals(Attr(name), "TRUE", System.StringComparison.OrdinalIgnoreCase); }
        public System.Guid Id { get { string id = Attr("ID"); return id == null ? System.Guid.Empty : new System.Guid(id); } }
        public string Title { get { return Attr("DisplayName") ?? InternalName; } set { SetAttr("DisplayName", value); } }
        public string StaticName { get { return Attr("StaticName") ?? InternalName; } }
        /// <summary>The Type attribute; a multi-value type ("LookupMulti", "UserMulti") is of its single-value type.</summary>
        public SPFieldType Type
        {
            get
            {
                string type = TypeAsString ?? string.Empty;
                if (type.EndsWith("Multi", System.StringComparison.Ordinal) && type != "MultiChoice") type = type.Substring(0, type.Length - 5);
                SPFieldType t;
                return System.Enum.TryParse(type, out t) ? t : default(SPFieldType);
            }
        }
        public string Description { get { return Attr("Description"); } }
        public string DefaultValue { get { return (string)m_schema.Element("Default"); } set { SetElement("Default", value); } }
        public string DefaultFormula { get { return (string)m_schema.Element("DefaultFormula"); } set { SetElement("DefaultFormula", value); } }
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
        public bool PushChangesToLists { get { return Flag("PushChangesToLists"); } set { SetAttr("PushChangesToLists", value ? "TRUE" : "FALSE"); } }
        public bool ReadOnlyField { get { return Flag("ReadOnly"); } }
        public bool Required { get { return Flag("Required"); } set { SetAttr("Required", value ? "TRUE" : "FALSE"); } }
        public bool Sealed { get { return Flag("Sealed"); } }
        public bool? AllowDeletion { get { return Attr("AllowDeletion") == null ? (bool?)null : Flag("AllowDeletion"); } }
        public bool ShowInDisplayForm { get { return Attr("ShowInDisplayForm") == null || Flag("ShowInDisplayForm"); } }
        public bool ShowInEditForm { get { return Attr("ShowInEditForm") == null || Flag("ShowInEditForm"); } }
        public bool ShowInListSettings { get { return Attr("ShowInListSettings") == null || Flag("ShowInListSettings"); } }
        public bool ShowInNewForm { get { return Attr("ShowInNewForm") == null || Flag("ShowInNewForm"); } }
        public bool ShowInVersionHistory { get { return Attr("ShowInVersionHistory") == null || Flag("ShowInVersionHistory"); } }
        public bool ShowInViewForms { get { return Attr("ShowInViewForms") == null || Flag("ShowInViewForms"); } }
        public bool EnforceUniqueValues { get { return Flag("EnforceUniqueValues"); } set { SetAttr("EnforceUniqueValues", value ? "TRUE" : "FALSE"); } }
        public string TypeAsString { get { return Attr("Type"); } }
        public SPFieldTypeDefinition FieldTypeDefinition { get { return new SPFieldTypeDefinition(TypeAsString); } }

        /// <summary>The list whose columns hold this field; null for a site column.</summary>
        public SPList ParentList { get; internal set; }

        /// <summary>Commits the field's changes; this in-memory field holds them at once.</summary>
        public void Update() { }
        public void Update(bool pushChangesToLists) { }

        internal XElement Schema { get { return m_schema; } }
        private void SetAttr(string name, string value) { m_schema.SetAttributeValue(name, value); }
        private void SetElement(string name, string value) { m_schema.SetElementValue(name, value); }

        /// <summary>A field of the class its schema's Type asks for (lookup, user, taxonomy...).</summary>
        internal static SPField Create(string schemaXml)
        {
            string type = (string)XElement.Parse(schemaXml).Attribute("Type");
            switch (type)
            {
                case "Lookup": case "LookupMulti": return new SPFieldLookup(schemaXml);
                case "User": case "UserMulti": return new SPFieldUser(schemaXml);
                case "TaxonomyFieldType": case "TaxonomyFieldTypeMulti": return new Taxonomy.TaxonomyField(schemaXml);
                default: return new SPField(schemaXml);
            }
        }
    }
}
