// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>Items of a list (SPList.Items, Folders, GetItems): a snapshot; new items join the list on Update.</summary>
    public class SPListItemCollection : List<SPListItem>
    {
        private readonly SPList m_list;

        internal SPListItemCollection(SPList list)
        {
            m_list = list;
        }

        internal SPListItemCollection(SPList list, IEnumerable<SPListItem> items) : base(items)
        {
            m_list = list;
        }

        public SPList List { get { return m_list; } }

        /// <summary>Where the next page starts; null on the last page.</summary>
        public SPListItemCollectionPosition ListItemCollectionPosition { get; internal set; }

        /// <summary>A new item; it joins the list on Update.</summary>
        public SPListItem Add()
        {
            return new SPListItem(m_list);
        }

        /// <summary>A new item, or folder, in the folder with this (server- or web-relative) URL; it joins the list on Update.</summary>
        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
        {
            SPFolder folder = string.IsNullOrEmpty(folderUrl) ? null : m_list.FindFolder(folderUrl);
            return new SPListItem(m_list, folder, underlyingObjectType, leafName);
        }

        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType)
        {
            return Add(folderUrl, underlyingObjectType, null);
        }

        public SPListItem GetItemById(int id)
        {
            return m_list.GetItemById(id);
        }

        /// <summary>The item with this unique id.</summary>
        public SPListItem this[Guid uniqueId]
        {
            get { return m_list.GetItemByUniqueId(uniqueId); }
        }
    }
}
