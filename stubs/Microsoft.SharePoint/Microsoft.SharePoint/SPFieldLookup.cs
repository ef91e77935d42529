// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>A lookup column: List (the looked-up list's id, or "Self"/"UserInfo"), ShowField, Mult in its schema XML.</summary>
    public class SPFieldLookup : SPField
    {
        public SPFieldLookup(string schemaXml) : base(schemaXml) { }

        public string LookupList
        {
            get { return (string)Schema.Attribute("List"); }
            set { Schema.SetAttributeValue("List", value); }
        }

        public string LookupField
        {
            get { return (string)Schema.Attribute("ShowField") ?? "Title"; }
            set { Schema.SetAttributeValue("ShowField", value); }
        }

        /// <summary>Multi-valued: a "...Multi" type with Mult="TRUE".</summary>
        public bool AllowMultipleValues
        {
            get { return TypeAsString.EndsWith("Multi", System.StringComparison.Ordinal) || string.Equals((string)Schema.Attribute("Mult"), "TRUE", System.StringComparison.OrdinalIgnoreCase); }
            set
            {
                string type = TypeAsString.EndsWith("Multi", System.StringComparison.Ordinal) ? TypeAsString.Substring(0, TypeAsString.Length - 5) : TypeAsString;
                Schema.SetAttributeValue("Type", value ? type + "Multi" : type);
                Schema.SetAttributeValue("Mult", value ? "TRUE" : null);
            }
        }
    }
}
