// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public class SPListItemCollection : List<SPListItem>
    {
        private readonly SPList m_list;
        private int m_lastId;

        internal SPListItemCollection(SPList list)
        {
            m_list = list;
        }

        /// <summary>A new item; it joins the list on Update.</summary>
        public SPListItem Add()
        {
            return new SPListItem(m_list);
        }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = Find(i => i.ID == id);
            if (item == null)
                throw new System.ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        internal void Store(SPListItem item)
        {
            item.ID = ++m_lastId;
            Add(item);
        }
    }
}
