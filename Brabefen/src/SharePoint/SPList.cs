using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brabefen.Explorer;

namespace Brabefen.SharePoint
{
    /// <summary>The lists of a site, from the reader's Lists/List XML.</summary>
    public class SPListCollection : IEnumerable<SPList>
    {
        private readonly List<SPList> m_lists = new List<SPList>();

        internal SPListCollection(SPWeb web)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(web.Adapter.Reader.GetLists());
            foreach (XmlNode listXml in doc.SelectNodes("//List"))
                m_lists.Add(new SPList(web, listXml));
        }

        public int Count
        {
            get { return m_lists.Count; }
        }

        /// <summary>The list with this title (or internal name).</summary>
        public SPList this[string name]
        {
            get
            {
                SPList list = m_lists.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? m_lists.FirstOrDefault(l => string.Equals(l.InternalName, name, StringComparison.OrdinalIgnoreCase));
                if (list == null)
                    throw new ArgumentException("The site has no list '" + name + "'.");
                return list;
            }
        }

        public IEnumerator<SPList> GetEnumerator()
        {
            return m_lists.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A list or document library; it is also its own root folder.</summary>
    public partial class SPList : SPFolder, List
    {
        private readonly XmlNode m_listXml;
        private List<SPField> m_fields;

        internal SPList(SPWeb web, XmlNode listXml) : base(null, "")
        {
            ParentWeb = web;
            Parent = web;
            m_listXml = listXml;
            Name = listXml.GetAttributeValue("Title");
            Url = listXml.GetAttributeValue("Url");
        }

        public SPWeb ParentWeb { get; private set; }

        public override SPList ParentList
        {
            get { return this; }
        }

        public string ID
        {
            get { return m_listXml.GetAttributeValue("ID"); }
        }

        public string InternalName
        {
            get { return m_listXml.GetAttributeValue("Name"); }
        }

        public bool IsDocumentLibrary
        {
            get { return m_listXml.GetAttributeValue("BaseType") == "DocumentLibrary"; }
        }

        /// <summary>Whether the target takes content through the SharePoint Online migration pipeline.</summary>
        public bool IsMigrationPipelineSupported
        {
            get { return m_listXml.GetAttributeValue("MigrationPipelineSupported") == "True"; }
        }

        public IList<SPField> Fields
        {
            get
            {
                if (m_fields == null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(Adapter.Reader.GetFields(ID, false));
                    m_fields = doc.SelectNodes("//Field").Cast<XmlNode>().Select(f => new SPField(f)).ToList();
                }
                return m_fields;
            }
        }

        bool List.EnableVersioning
        {
            get { return m_listXml.GetAttributeValue("EnableVersioning") == "True"; }
        }

        Explorer.FieldCollection List.Fields
        {
            get
            {
                Explorer.FieldCollection fields = new Explorer.FieldCollection();
                fields.AddRange(Fields.Select(f => new Field(f.Name, f.DisplayName, typeof(string))));
                return fields;
            }
        }

        ListItemCollection List.GetItems()
        {
            return new ListItemCollection(this, this, GetItems().Cast<Node>().ToList());
        }
    }

    /// <summary>A list field (column).</summary>
    public partial class SPField : Field
    {
        internal SPField(XmlNode fieldXml) : base(fieldXml.GetAttributeValue("Name"), fieldXml.GetAttributeValue("DisplayName") ?? fieldXml.GetAttributeValue("Name"), typeof(string))
        {
            FieldXML = fieldXml;
            Name = fieldXml.GetAttributeValue("Name");
            DisplayName = fieldXml.GetAttributeValue("DisplayName") ?? Name;
            Type = fieldXml.GetAttributeValue("Type");
        }

        internal SPField(string name) : base(name, name, typeof(string))
        {
            Name = name;
            DisplayName = name;
        }

        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public string Type { get; private set; }
    }
}
