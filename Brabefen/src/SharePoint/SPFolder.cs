using System.Collections.Generic;
using System.Linq;
using Brabefen.Explorer;
using Brabefen.SharePoint.Adapters;

namespace Brabefen.SharePoint
{
    /// <summary>A folder of a list; FolderPath is relative to the list's root ("" for the root).</summary>
    public class SPFolder : Folder, SPNode
    {
        private readonly SPList m_list;
        private SPListItemCollection m_items;

        public SPFolder(SPList list, string folderPath)
        {
            m_list = list;
            FolderPath = folderPath ?? "";
            Name = FolderPath.Split('/').Last();
            Parent = list;
        }

        public string FolderPath { get; private set; }

        public virtual SPList ParentList
        {
            get { return m_list; }
        }

        public SharePointAdapter Adapter
        {
            get { return ParentList.ParentWeb.Adapter; }
        }

        /// <summary>The folder's address relative to its site.</summary>
        public string WebRelativeUrl
        {
            get { return FolderPath.Length == 0 ? ParentList.Url : ParentList.Url + "/" + FolderPath; }
        }

        public override string DisplayUrl
        {
            get { return ParentList.ParentWeb.Url.TrimEnd('/') + "/" + WebRelativeUrl; }
        }

        public SPListItemCollection Items
        {
            get
            {
                if (m_items == null)
                    m_items = new SPListItemCollection(ParentList, this, Adapter.Reader.GetListItems(ParentList.ID, null, null, FolderPath, false, ListItemQueryType.ItemsOnly, null, new GetListItemOptions()));
                return m_items;
            }
        }

        public override IEnumerable<ListItem> GetItems()
        {
            return Items.Cast<ListItem>();
        }

        /// <summary>The folder's items; refresh reads them from the source again.</summary>
        public IEnumerable<ListItem> GetItems(bool refresh)
        {
            if (refresh)
                m_items = null;
            return GetItems();
        }
    }
}
