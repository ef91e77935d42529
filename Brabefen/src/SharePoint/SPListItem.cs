using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Brabefen.Explorer;
using Brabefen.SharePoint.Adapters;

namespace Brabefen.SharePoint
{
    /// <summary>A list item or document; XML is the item's ListItem element with one attribute per field.</summary>
    public class SPListItem : ListItem, SPNode
    {
        public SPListItem(SPList list, SPFolder folder, XmlNode itemXml)
        {
            ParentList = list;
            ParentFolder = folder ?? list;
            Parent = ParentFolder;
            XML = itemXml.OuterXml;
            ID = int.Parse(itemXml.GetAttributeValue("ID") ?? "0");
            Name = itemXml.GetAttributeValue("FileLeafRef") ?? itemXml.GetAttributeValue("Title");
            Url = ParentFolder.WebRelativeUrl + "/" + Name;
        }

        public SPList ParentList { get; private set; }
        public SPFolder ParentFolder { get; private set; }
        public int ID { get; private set; }
        public string XML { get; private set; }

        public SharePointAdapter Adapter
        {
            get { return ParentList.Adapter; }
        }

        public override string DisplayUrl
        {
            get { return ParentList.ParentWeb.Url.TrimEnd('/') + "/" + Url; }
        }

        /// <summary>Writes new field values (a ListItem element) over this item.</summary>
        public void UpdateListItem(string listItemXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Adapter.Writer.UpdateListItem(ParentList.ID, ParentFolder.FolderPath, ID, listItemXml));
            XML = doc.DocumentElement.OuterXml;
        }
    }

    /// <summary>The items of a folder, and the calls that add new ones there.</summary>
    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList m_list;
        private readonly SPFolder m_folder;
        private readonly List<SPListItem> m_items = new List<SPListItem>();

        public SPListItemCollection(SPList parentList, SPFolder parentFolder, SPListItem[] items)
        {
            m_list = parentList;
            m_folder = parentFolder ?? parentList;
            m_items.AddRange(items);
        }

        internal SPListItemCollection(SPList parentList, SPFolder parentFolder, string itemsXml)
            : this(parentList, parentFolder, new SPListItem[0])
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(itemsXml);
            foreach (XmlNode itemXml in doc.SelectNodes("//ListItem"))
                m_items.Add(new SPListItem(parentList, m_folder, itemXml));
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        /// <summary>The item with this file name or title, or null.</summary>
        public Node this[string name]
        {
            get { return m_items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        private ISharePointWriter Writer
        {
            get
            {
                ISharePointWriter writer = m_list.Adapter.Writer;
                if (writer == null)
                    throw new InvalidOperationException("The " + m_list.Adapter.AdapterShortName + " adapter is read-only.");
                return writer;
            }
        }

        public SPListItem AddListItem(string listItemXml)
        {
            return Added(Writer.AddListItem(m_list.ID, m_folder.FolderPath, listItemXml));
        }

        public SPListItem AddDocument(string listItemXml, AddDocumentOptions options, byte[] content, AddDocumentMode mode)
        {
            return Added(Writer.AddDocument(m_list.ID, m_folder.FolderPath, listItemXml, content, options));
        }

        /// <summary>Adds an item that points at a file left on its file share (StoragePoint catalog), without its content.</summary>
        public SPListItem CatalogDocumentToStoragePoint(string sourceUrl, string listItemXml, AddDocumentOptions options)
        {
            if (!m_list.ParentWeb.StoragePointPresent)
                throw new InvalidOperationException("StoragePoint is not installed on " + m_list.ParentWeb.Url);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(listItemXml);
            ((XmlElement)doc.DocumentElement).SetAttribute("StoragePointExternalUrl", sourceUrl);
            return Added(Writer.AddDocument(m_list.ID, m_folder.FolderPath, doc.OuterXml, null, options));
        }

        private SPListItem Added(string itemXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(itemXml);
            SPListItem item = new SPListItem(m_list, m_folder, doc.DocumentElement);
            m_items.RemoveAll(i => i.ID == item.ID);
            m_items.Add(item);
            return item;
        }

        public IEnumerator<SPListItem> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
