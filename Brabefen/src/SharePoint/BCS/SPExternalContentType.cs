using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brabefen.SharePoint.Adapters;

namespace Brabefen.SharePoint.BCS
{
    /// <summary>The external content types a site reaches, read through its adapter (none when the adapter has no BCS access).</summary>
    public class SPExternalContentTypeCollection : IEnumerable<SPExternalContentType>
    {
        private readonly List<SPExternalContentType> m_types = new List<SPExternalContentType>();

        internal SPExternalContentTypeCollection(SPWeb web)
        {
            IBcsReader reader = web.Adapter.Reader as IBcsReader;
            if (reader == null)
                return;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(reader.GetExternalContentTypes());
            foreach (XmlNode type in doc.SelectNodes("//ExternalContentType"))
                m_types.Add(new SPExternalContentType(web, type));
        }

        /// <summary>The type with this namespace and name, or null.</summary>
        public SPExternalContentType this[string sNamespace, string sName]
        {
            get
            {
                return m_types.FirstOrDefault(t => string.Equals(t.Namespace, sNamespace, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(t.Name, sName, StringComparison.OrdinalIgnoreCase));
            }
        }

        public IEnumerator<SPExternalContentType> GetEnumerator()
        {
            return m_types.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPExternalContentType
    {
        private readonly Dictionary<string, SPExternalItemCollection> m_items = new Dictionary<string, SPExternalItemCollection>();

        internal SPExternalContentType(SPWeb web, XmlNode xml)
        {
            ParentWeb = web;
            Namespace = xml.GetAttributeValue("Namespace");
            Name = xml.GetAttributeValue("Name");
            DisplayName = xml.GetAttributeValue("DisplayName") ?? Name;
            FieldNames = xml.SelectNodes("Field").Cast<XmlNode>().Select(f => f.GetAttributeValue("Name")).ToArray();
        }

        public SPWeb ParentWeb { get; private set; }
        public string Namespace { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public string[] FieldNames { get; private set; }

        /// <summary>The items the finder (null or empty: the default finder) returns, read once per finder.</summary>
        public SPExternalItemCollection GetExternalItems(string sFinderOperation)
        {
            string key = sFinderOperation ?? "";
            SPExternalItemCollection items;
            if (!m_items.TryGetValue(key, out items))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(((IBcsReader)ParentWeb.Adapter.Reader).GetExternalItems(Namespace, Name, string.IsNullOrEmpty(sFinderOperation) ? null : sFinderOperation));
                m_items[key] = items = new SPExternalItemCollection(doc.SelectNodes("//ExternalItem"));
            }
            return items;
        }

        public override bool Equals(object obj)
        {
            SPExternalContentType other = obj as SPExternalContentType;
            return other != null && string.Equals(other.Namespace, Namespace, StringComparison.OrdinalIgnoreCase)
                && string.Equals(other.Name, Name, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return (Namespace + "|" + Name).ToLowerInvariant().GetHashCode();
        }
    }

    /// <summary>External items by BDC identity; an unknown identity gives null.</summary>
    public class SPExternalItemCollection : IEnumerable<SPExternalItem>
    {
        private readonly List<SPExternalItem> m_items;

        internal SPExternalItemCollection(XmlNodeList itemsXml)
        {
            m_items = itemsXml.Cast<XmlNode>().Select(i => new SPExternalItem(i)).ToList();
        }

        public SPExternalItem this[string sBdcIdentity]
        {
            get { return m_items.FirstOrDefault(i => i.BdcIdentity == sBdcIdentity); }
        }

        public IEnumerator<SPExternalItem> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>One row of an external content type: its identity and field values.</summary>
    public class SPExternalItem
    {
        private readonly Dictionary<string, string> m_values;

        internal SPExternalItem(XmlNode xml)
        {
            BdcIdentity = xml.GetAttributeValue("BdcIdentity");
            Identity = xml.GetAttributeValue("Identity") ?? BdcIdentity;
            m_values = xml.SelectNodes("Field").Cast<XmlNode>().ToDictionary(f => f.GetAttributeValue("Name"), f => f.GetAttributeValue("Value"));
        }

        public string BdcIdentity { get; private set; }
        public string Identity { get; private set; }

        /// <summary>The field's value, or null.</summary>
        public string this[string sFieldName]
        {
            get
            {
                string value;
                return sFieldName != null && m_values.TryGetValue(sFieldName, out value) ? value : null;
            }
        }
    }
}
