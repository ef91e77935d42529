using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brabefen.Explorer;

namespace Brabefen.SharePoint
{
    /// <summary>What the field's schema XML says about it.</summary>
    public partial class SPField
    {
        /// <summary>The field's schema (a Field element).</summary>
        public XmlNode FieldXML { get; private set; }

        public Guid ID
        {
            get
            {
                Guid id;
                return Guid.TryParse(Attribute("ID"), out id) ? id : Guid.Empty;
            }
        }

        public bool IsChoiceField
        {
            get { return Type == "Choice" || Type == "MultiChoice"; }
        }

        public bool IsMultiChoiceField
        {
            get { return Type == "MultiChoice"; }
        }

        public bool IsLookupField
        {
            get { return Type == "Lookup" || Type == "LookupMulti"; }
        }

        public bool IsLookupMultiField
        {
            get { return Type == "LookupMulti" || IsTrue("Mult"); }
        }

        public bool Hidden
        {
            get { return IsTrue("Hidden"); }
        }

        public bool IsReadOnly
        {
            get { return IsTrue("ReadOnly"); }
        }

        public bool Required
        {
            get { return IsTrue("Required"); }
        }

        private string Attribute(string name)
        {
            return FieldXML == null ? null : FieldXML.GetAttributeValue(name);
        }

        private bool IsTrue(string name)
        {
            return string.Equals(Attribute(name), "TRUE", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Fields read from a Fields XML answer.</summary>
    public class SPFieldCollection : FieldCollection
    {
        public SPFieldCollection(string fieldsXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(fieldsXml);
            AddRange(doc.SelectNodes("//Field").Cast<XmlNode>().Select(f => new SPField(f)));
        }

        public SPFieldCollection(IEnumerable<SPField> fields)
        {
            AddRange(fields);
        }

        /// <summary>The field with this ID, or null.</summary>
        public SPField GetFieldById(Guid id)
        {
            return this.OfType<SPField>().FirstOrDefault(f => f.ID == id);
        }
    }

    public partial class SPList
    {
        public SPFieldCollection FieldCollection
        {
            get { return new SPFieldCollection(Fields); }
        }
    }
}
