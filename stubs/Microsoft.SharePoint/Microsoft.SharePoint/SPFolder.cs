// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>A folder of a web's folder tree: the web's root folder (URL ""), a list's root folder or one of its
    /// subfolders, or another folder of the web. Its URL (web-relative) follows its parent and name.</summary>
    public class SPFolder
    {
        private readonly SPList m_list;
        private readonly SPWeb m_web;
        private readonly string m_detachedUrl;
        private string m_name;

        /// <summary>A list's root folder at this web-relative URL, put into the web's tree once the list has a web.</summary>
        internal SPFolder(SPList list, string url) : this(list, null, url.Substring(url.LastIndexOf('/') + 1))
        {
            m_detachedUrl = url;
        }

        /// <summary>A web's root folder.</summary>
        internal SPFolder(SPWeb web) : this(null, null, string.Empty)
        {
            m_web = web;
            m_detachedUrl = string.Empty;
        }

        /// <summary>A subfolder of the parent (of the list, if any).</summary>
        internal SPFolder(SPList list, SPFolder parent, string name)
        {
            m_list = list;
            Parent = parent;
            m_name = name;
            Files = new SPFileCollection(this);
            SubFolders = new SPFolderCollection(this);
            Exists = true;
        }

        /// <summary>A folder at this URL that does not exist (what GetFolder returns for a missing URL).</summary>
        internal static SPFolder Missing(SPWeb web, string url)
        {
            return new SPFolder(web) { MissingUrl = url, Exists = false };
        }

        private string MissingUrl { get; set; }

        public SPFileCollection Files { get; private set; }

        // Added for the content backup provider.
        internal SPFolder Parent { get; set; }
        internal SPList List { get { return m_list; } }
        public bool Exists { get; private set; }
        public Guid UniqueId { get; } = Guid.NewGuid();
        public SPFolderCollection SubFolders { get; private set; }
        public string WelcomePage { get; set; }
        public Hashtable Properties { get; } = new Hashtable();
        public object GetProperty(string key) { return Properties[key]; }
        public void SetProperty(string key, object value) { Properties[key] = value; }

        /// <summary>The folder's list item (list subfolders only).</summary>
        public SPListItem Item { get; internal set; }

        public string Name { get { return m_name; } }

        /// <summary>Whether files and folders added here get list items: in a list's root folder and its folder items,
        /// not in folders such as "Attachments".</summary>
        internal bool HoldsItems { get { return m_list != null && (Item != null || m_list.RootFolder == this); } }

        public string Url
        {
            get
            {
                if (MissingUrl != null) return MissingUrl;
                if (Parent == null) return m_detachedUrl ?? m_name;
                string parentUrl = Parent.Url;
                return string.IsNullOrEmpty(parentUrl) ? m_name : parentUrl + "/" + m_name;
            }
        }

        public string ServerRelativeUrl
        {
            get
            {
                string webUrl = ParentWeb == null ? string.Empty : ParentWeb.ServerRelativeUrl.TrimEnd('/');
                return webUrl + "/" + Url;
            }
        }

        public SPWeb ParentWeb
        {
            get
            {
                for (SPFolder f = this; f != null; f = f.Parent)
                {
                    if (f.m_web != null) return f.m_web;
                    if (f.m_list != null && f.m_list.ParentWeb != null) return f.m_list.ParentWeb;
                }
                return null;
            }
        }

        /// <summary>The folder that holds this one; for the web's root folder, the folder at its parent URL (itself).</summary>
        public SPFolder ParentFolder
        {
            get
            {
                if (Parent == null && m_list != null) { var attach = m_list.RootFolder; }
                return Parent ?? (m_web != null ? this : null);
            }
        }

        public Guid ParentListId { get { return m_list == null ? Guid.Empty : m_list.ID; } }

        /// <summary>The document library that holds the folder; Guid.Empty outside document libraries.</summary>
        public Guid ContainingDocumentLibrary
        {
            get { return m_list != null && m_list.BaseType == SPBaseType.DocumentLibrary ? m_list.ID : Guid.Empty; }
        }

        /// <summary>Content type order of the folder (set) or of its list.</summary>
        public IList<SPContentType> UniqueContentTypeOrder { get; set; }

        public IList<SPContentType> ContentTypeOrder
        {
            get { return UniqueContentTypeOrder ?? (m_list == null ? null : new List<SPContentType>(m_list.ContentTypes)); }
        }

        /// <summary>Commits the folder's changes; this in-memory folder holds them at once.</summary>
        public void Update() { }

        /// <summary>Moves (or renames) the folder to this web- or server-relative URL; its contents follow.</summary>
        public void MoveTo(string strNewUrl)
        {
            SPWeb web = ParentWeb;
            string relative = WebRelative(web, strNewUrl);
            int slash = relative.LastIndexOf('/');
            string parentUrl = slash < 0 ? string.Empty : relative.Substring(0, slash);
            SPFolder root = web != null ? web.Lists.GetWebRootFolder(web) : m_list != null ? m_list.RootFolder : null;
            SPFolder target = root == null ? null : root.Find(parentUrl);
            if (target == null) throw new SPException(string.Format("The folder {0} does not exist.", parentUrl));
            if (Parent != null) Parent.SubFolders.Remove(this);
            m_name = relative.Substring(slash + 1);
            target.SubFolders.Attach(this);
        }

        /// <summary>Removes the folder (and its list item) from its parent.</summary>
        public void Delete()
        {
            if (Item != null) Item.Delete();
            else if (Parent != null) Parent.SubFolders.Remove(this);
        }

        /// <summary>This folder or the one below it at this web-relative URL; null if there is none.</summary>
        internal SPFolder Find(string webRelativeUrl)
        {
            string url = Url;
            string target = (webRelativeUrl ?? string.Empty).Trim('/');
            if (string.Equals(url, target, StringComparison.OrdinalIgnoreCase)) return this;
            if (url.Length > 0 && !target.StartsWith(url + "/", StringComparison.OrdinalIgnoreCase)) return null;
            string rest = url.Length == 0 ? target : target.Substring(url.Length + 1);
            string name = rest.Split('/')[0];
            SPFolder child = SubFolders.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            return child == null ? null : child.Find(target);
        }

        /// <summary>The web-relative form of an absolute, server-relative or web-relative URL (no slashes around).</summary>
        internal static string WebRelative(SPWeb web, string url)
        {
            if (string.IsNullOrEmpty(url)) return string.Empty;
            Uri absolute;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
                url = Uri.UnescapeDataString(absolute.AbsolutePath);
            if (url.StartsWith("/") && web != null)
            {
                string webUrl = web.ServerRelativeUrl.TrimEnd('/');
                if (url.StartsWith(webUrl + "/", StringComparison.OrdinalIgnoreCase)) url = url.Substring(webUrl.Length);
            }
            return url.Trim('/');
        }
    }
}
