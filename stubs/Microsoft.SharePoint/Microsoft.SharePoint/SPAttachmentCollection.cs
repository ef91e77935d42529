// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>The file names attached to a list item. The files live in the list's folder "Attachments/&lt;ID&gt;";
    /// those added before the item's first Update are kept until then.</summary>
    public class SPAttachmentCollection : System.Collections.Generic.List<string>
    {
        // Added for the content backup provider.
        private readonly SPListItem m_item;
        private readonly Dictionary<string, byte[]> m_pending = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        internal SPAttachmentCollection(SPListItem item)
        {
            m_item = item;
        }

        /// <summary>Absolute URL of the item's attachment folder: "&lt;web&gt;/&lt;list&gt;/Attachments/&lt;ID&gt;/".</summary>
        public string UrlPrefix
        {
            get
            {
                SPWeb web = m_item.ParentList.ParentWeb;
                return (web == null ? string.Empty : web.Url.TrimEnd('/')) + "/" + m_item.ParentList.RootFolder.Url + "/Attachments/" + m_item.ID + "/";
            }
        }

        /// <exception cref="SPException">An attachment has the name.</exception>
        public void Add(string leafName, byte[] data)
        {
            if (Exists(n => string.Equals(n, leafName, StringComparison.OrdinalIgnoreCase)))
                throw new SPException(string.Format("A file with the name {0} already exists.", leafName));
            if (m_item.ID == 0) m_pending[leafName] = (byte[])data.Clone();
            else Folder(true).Files.Add(leafName, data, false);
            Add(leafName);
        }

        public void Delete(string leafName)
        {
            m_pending.Remove(leafName);
            SPFolder folder = Folder(false);
            SPFile file = folder == null ? null : folder.Files.Find(f => string.Equals(f.Name, leafName, StringComparison.OrdinalIgnoreCase));
            if (file != null) folder.Files.Remove(file);
            RemoveAll(n => string.Equals(n, leafName, StringComparison.OrdinalIgnoreCase));
        }

        public void Recycle(string leafName) { Delete(leafName); }

        /// <summary>Writes the attachments added before the item had its ID.</summary>
        internal void Flush()
        {
            foreach (KeyValuePair<string, byte[]> pending in m_pending)
                Folder(true).Files.Add(pending.Key, pending.Value, false);
            m_pending.Clear();
        }

        /// <summary>Removes the item's attachment folder (when the item is deleted).</summary>
        internal void DeleteFolder()
        {
            SPFolder folder = Folder(false);
            if (folder != null) folder.Parent.SubFolders.Remove(folder);
            Clear();
        }

        private SPFolder Folder(bool create)
        {
            SPFolder attachments = m_item.ParentList.RootFolder.SubFolders.Find(f => f.Name == "Attachments");
            if (attachments == null) return null;
            string id = m_item.ID.ToString();
            return attachments.SubFolders.Find(f => f.Name == id) ?? (create ? attachments.SubFolders.Add(id) : null);
        }
    }
}
