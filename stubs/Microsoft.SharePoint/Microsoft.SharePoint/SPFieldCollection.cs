// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPFieldCollection : List<SPField>
    {
        public SPFieldCollection() { }
        public SPFieldCollection(SPWeb web) { Web = web; }
        public SPFieldCollection(SPList list) { List = list; }

        /// <summary>Adds a column from its schema XML and returns its internal name.</summary>
        public string AddFieldAsXml(string schemaXml)
        {
            return AddFieldAsXml(schemaXml, false, SPAddFieldOptions.Default);
        }
    
        // Added for the content backup provider.
        /// <summary>The web of these columns: as set, else the list's web.</summary>
        public SPWeb Web { get { return m_web ?? (List == null ? null : List.ParentWeb); } set { m_web = value; } }
        private SPWeb m_web;

        /// <summary>The list whose columns these are; null for a web's site columns.</summary>
        public SPList List { get; private set; }

        /// <summary>Adds a column from its schema XML (a missing ID gets a new one, a taken Name a number) and returns its internal name.</summary>
        public string AddFieldAsXml(string schemaXml, bool addToDefaultView, SPAddFieldOptions op)
        {
            XElement schema = XElement.Parse(schemaXml);
            string id = (string)schema.Attribute("ID");
            if (id == null) schema.SetAttributeValue("ID", Guid.NewGuid().ToString("B"));
            else if (Exists(f => f.Id == new Guid(id))) throw new SPException("A duplicate field id " + id + " was found.");
            string name = (string)schema.Attribute("Name") ?? (string)schema.Attribute("DisplayName") ?? "Field";
            string unique = name;
            for (int i = 0; ContainsInternalName(unique); i++) unique = name + i;
            schema.SetAttributeValue("Name", unique);
            return Add(SPField.Create(schema.ToString(SaveOptions.DisableFormatting)));
        }

        /// <summary>Adds the field to this collection and returns its internal name.</summary>
        public new string Add(SPField field)
        {
            field.ParentList = List;
            base.Add(field);
            return field.InternalName;
        }

        public void Delete(string internalName) { Remove(GetFieldByInternalName(internalName)); }

        public SPField this[Guid id]
        {
            get
            {
                SPField field = Find(f => f.Id == id);
                if (field == null) throw new ArgumentException("Value does not fall within the expected range.", "id");
                return field;
            }
        }

        /// <summary>The field with this display name (or internal name); throws when there is none.</summary>
        public SPField this[string displayName]
        {
            get
            {
                SPField field = Find(f => f.Title == displayName) ?? Find(f => f.InternalName == displayName);
                if (field == null) throw new ArgumentException("Value does not fall within the expected range.", "displayName");
                return field;
            }
        }

        public bool ContainsField(string fieldName) { return TryGetField(fieldName) != null; }
        public bool ContainsFieldWithStaticName(string staticName) { return TryGetFieldByStaticName(staticName) != null; }
        public SPField TryGetFieldByStaticName(string staticName) { return Find(f => f.StaticName == staticName); }

        /// <summary>The field with this display, internal or static name; throws when there is none.</summary>
        public SPField GetField(string strName)
        {
            SPField field = TryGetField(strName);
            if (field == null) throw new ArgumentException("Value does not fall within the expected range.", "strName");
            return field;
        }

        public SPField GetFieldByInternalName(string strName)
        {
            SPField field = Find(f => f.InternalName == strName);
            if (field == null) throw new ArgumentException("Value does not fall within the expected range.", "strName");
            return field;
        }

        private SPField TryGetField(string name)
        {
            return Find(f => f.Title == name) ?? Find(f => f.InternalName == name) ?? TryGetFieldByStaticName(name);
        }

        private bool ContainsInternalName(string name) { return Exists(f => f.InternalName == name); }
    }
}
