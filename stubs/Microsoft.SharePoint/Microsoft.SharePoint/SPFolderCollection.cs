// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>The subfolders of a folder. A folder added in a list gets its folder list item, as in SharePoint.</summary>
    public class SPFolderCollection : List<SPFolder>
    {
        private readonly SPFolder m_parent;

        internal SPFolderCollection(SPFolder parent)
        {
            m_parent = parent;
        }

        public SPFolder Folder { get { return m_parent; } }

        /// <summary>The subfolder with this name or web-relative URL.</summary>
        /// <exception cref="ArgumentException">There is no such subfolder.</exception>
        public SPFolder this[string urlOfFolder]
        {
            get
            {
                string url = (urlOfFolder ?? string.Empty).Trim('/');
                SPFolder folder = Find(f => string.Equals(f.Name, url, StringComparison.OrdinalIgnoreCase) || string.Equals(f.Url, url, StringComparison.OrdinalIgnoreCase));
                if (folder == null) throw new ArgumentException(string.Format("The folder {0} does not exist.", urlOfFolder));
                return folder;
            }
        }

        /// <summary>Adds the subfolder with this name (or the folder at this URL below this folder); an existing one is returned.</summary>
        public SPFolder Add(string strUrl)
        {
            string relative = SPFolder.WebRelative(m_parent.ParentWeb, strUrl);
            string name = relative.Substring(relative.LastIndexOf('/') + 1);
            if (relative.Contains("/") && !string.Equals(m_parent.Url + "/" + name, relative, StringComparison.OrdinalIgnoreCase))
            {
                SPFolder parent = m_parent.Find(relative.Substring(0, relative.LastIndexOf('/')));
                if (parent == null) throw new SPException(string.Format("The folder {0} does not exist.", relative.Substring(0, relative.LastIndexOf('/'))));
                return parent.SubFolders.Add(name);
            }
            SPFolder existing = Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            SPList list = m_parent.List;
            if (list == null || !m_parent.HoldsItems)
            {
                var folder = new SPFolder(list, m_parent, name);
                base.Add(folder);
                return folder;
            }
            var item = new SPListItem(list, m_parent, SPFileSystemObjectType.Folder, name);
            item.Update();
            return item.Folder;
        }

        public void Delete(string strUrl)
        {
            this[strUrl].Delete();
        }

        /// <summary>A new list subfolder for its folder item.</summary>
        internal SPFolder Create(string name, SPListItem item)
        {
            var folder = new SPFolder(m_parent.List, m_parent, name) { Item = item };
            base.Add(folder);
            return folder;
        }

        /// <summary>Puts an existing folder under this one.</summary>
        internal void Attach(SPFolder folder)
        {
            folder.Parent = m_parent;
            base.Add(folder);
        }
    }
}
