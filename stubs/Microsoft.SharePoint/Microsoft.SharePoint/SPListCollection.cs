// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public class SPListCollection : List<SPList>
    {
        /// <summary>The list with this title (case-insensitive).</summary>
        /// <exception cref="ArgumentException">No list has the title.</exception>
        public SPList this[string title]
        {
            get
            {
                var list = Find(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
                if (list == null) throw new ArgumentException(string.Format("List '{0}' does not exist at this site.", title));
                return Attach(list);
            }
        }

        // Added for the content backup provider.
        private SPWeb m_web;
        private SPFolder m_webRootFolder;

        /// <summary>The web whose lists these are; lists added to the collection get it as their parent web.</summary>
        public SPWeb Web
        {
            get { return m_web; }
            set { m_web = value; ForEach(l => Attach(l)); }
        }

        /// <summary>Whether the lists' root folders are loaded with them; this in-memory model always has them.</summary>
        public bool IncludeRootFolder { get; set; }

        /// <summary>The list with this id.</summary>
        /// <exception cref="SPException">No list has the id.</exception>
        public SPList this[Guid uniqueID]
        {
            get
            {
                var list = Find(l => l.ID == uniqueID);
                if (list == null) throw new SPException(string.Format("List does not exist. The list {0} may have been deleted by another user.", uniqueID.ToString("B")));
                return Attach(list);
            }
        }

        /// <summary>Adds the list; its parent web becomes this collection's web.</summary>
        public new void Add(SPList list)
        {
            base.Add(list);
            Attach(list);
        }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            return Add(title, description, null, null, (int)templateType, "100");
        }

        /// <summary>Creates a list of the template type at the web-relative URL (default: "Lists/&lt;title&gt;", or the
        /// title for a document library); returns its id.</summary>
        /// <exception cref="SPException">A list with the title or URL exists.</exception>
        public Guid Add(string title, string description, string url, string featureId, int templateType, string docTemplateType)
        {
            SPBaseType baseType = BaseTypeOf(templateType);
            string rootFolderUrl = string.IsNullOrEmpty(url) ? (baseType == SPBaseType.DocumentLibrary ? title : "Lists/" + title) : url.Trim('/');
            if (Exists(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)
                || string.Equals(l.RootFolder.Url, rootFolderUrl, StringComparison.OrdinalIgnoreCase)))
                throw new SPException(string.Format("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title."));
            SPList list = baseType == SPBaseType.DocumentLibrary ? new SPDocumentLibrary(title) : new SPList(title) { BaseType = baseType };
            list.Description = description;
            list.RootFolderUrl = rootFolderUrl;
            list.BaseTemplate = (SPListTemplateType)templateType;
            Guid feature;
            if (Guid.TryParse(featureId, out feature)) list.TemplateFeatureId = feature;
            if (baseType == SPBaseType.DocumentLibrary) list.EnableAttachments = false;
            Add(list);
            return list.ID;
        }

        /// <summary>Removes the list with this id, with its root folder.</summary>
        public void Delete(Guid uniqueID)
        {
            SPList list = this[uniqueID];
            Remove(list);
            SPFolder root = list.RootFolder;
            if (root.Parent != null) root.Parent.SubFolders.Remove(root);
        }

        internal static SPBaseType BaseTypeOf(int templateType)
        {
            switch (templateType)
            {
                case 101: case 109: case 110: case 111: case 112: case 113: case 114: case 115: case 116: case 119: case 121:
                case 122: case 123: case 130: case 175: case 433: case 850: case 851: case 1302: case 2100: case 10102:
                    return SPBaseType.DocumentLibrary;
                case 102: return SPBaseType.Survey;
                case 108: return SPBaseType.DiscussionBoard;
                case 1100: return SPBaseType.Issue;
                default: return SPBaseType.GenericList;
            }
        }

        private SPList Attach(SPList list)
        {
            if (m_web != null && list.ParentWeb == null) list.ParentWeb = m_web;
            return list;
        }

        /// <summary>The web's root folder (URL ""), holding its non-list folders and its lists' root folders.</summary>
        internal SPFolder GetWebRootFolder(SPWeb web)
        {
            if (m_web == null) Web = web;
            if (m_webRootFolder == null)
            {
                m_webRootFolder = new SPFolder(web);
                ForEach(l => { var unused = l.RootFolder; });
            }
            return m_webRootFolder;
        }

        /// <summary>Puts a list's root folder into the web's folder tree (under "Lists" for lists at "Lists/...").</summary>
        internal void AttachRootFolder(SPWeb web, SPFolder listRootFolder)
        {
            SPFolder parent = GetWebRootFolder(web);
            if (listRootFolder.Parent != null) return;
            string url = listRootFolder.Url;
            int slash = url.LastIndexOf('/');
            if (slash > 0)
                foreach (string name in url.Substring(0, slash).Split('/'))
                    parent = parent.SubFolders.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) ?? parent.SubFolders.Add(name);
            parent.SubFolders.Attach(listRootFolder);
        }

        /// <summary>The web's folder at this absolute, server- or web-relative URL; a folder that does not exist
        /// (Exists false) if there is none.</summary>
        internal SPFolder GetFolder(SPWeb web, string url)
        {
            string relative = SPFolder.WebRelative(web, url);
            return GetWebRootFolder(web).Find(relative) ?? SPFolder.Missing(web, relative);
        }

        /// <summary>The web's file at this absolute, server- or web-relative URL; a file that does not exist
        /// (Exists false) if there is none.</summary>
        internal SPFile GetFile(SPWeb web, string url)
        {
            string relative = SPFolder.WebRelative(web, url);
            int slash = relative.LastIndexOf('/');
            SPFolder folder = GetWebRootFolder(web).Find(slash < 0 ? string.Empty : relative.Substring(0, slash));
            string name = relative.Substring(slash + 1);
            SPFile file = folder == null ? null : folder.Files.Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            return file ?? new SPFile(name, null) { ParentFolder = folder ?? SPFolder.Missing(web, slash < 0 ? string.Empty : relative.Substring(0, slash)) };
        }

        /// <summary>The list whose root folder is at (or holds) this absolute, server- or web-relative URL.</summary>
        /// <exception cref="System.IO.FileNotFoundException">No list is there.</exception>
        internal SPList GetList(SPWeb web, string url)
        {
            if (m_web == null) Web = web;
            string relative = SPFolder.WebRelative(web, url);
            SPList list = Find(l => string.Equals(l.RootFolder.Url, relative, StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith(l.RootFolder.Url + "/", StringComparison.OrdinalIgnoreCase));
            if (list == null) throw new System.IO.FileNotFoundException(string.Format("There is no list at {0}.", url));
            return list;
        }

        private SPListTemplateCollection m_templates;

        /// <summary>The web's list templates: those of a team site.</summary>
        internal SPListTemplateCollection Templates
        {
            get { return m_templates ?? (m_templates = SPListTemplateCollection.TeamSite()); }
        }
    }
}
