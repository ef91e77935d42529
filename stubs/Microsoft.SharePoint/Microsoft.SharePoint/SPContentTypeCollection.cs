// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public class SPContentTypeCollection : List<SPContentType>
    {
        public SPContentTypeCollection() { }
        public SPContentTypeCollection(SPWeb web) { m_web = web; }
        public SPContentTypeCollection(SPList list) { List = list; }

        private readonly SPWeb m_web;

        /// <summary>The list holding these content types; null for a web's.</summary>
        internal SPList List { get; private set; }

        /// <summary>The web holding these content types (or their list).</summary>
        internal SPWeb Web { get { return m_web ?? (List == null ? null : List.ParentWeb); } }

        /// <summary>The content type with this name, or null.</summary>
        public SPContentType this[string name] { get { return Find(c => c.Name == name); } }

        /// <summary>The content type with this id, or null.</summary>
        public SPContentType this[SPContentTypeId id] { get { return Find(c => c.Id == id); } }

        /// <summary>Adds the content type to this collection; a name may be used once.</summary>
        public new SPContentType Add(SPContentType contentType)
        {
            if (this[contentType.Name] != null)
                throw new SPException("A duplicate content type name \"" + contentType.Name + "\" was found.");
            contentType.Collection = this;
            base.Add(contentType);
            return contentType;
        }

        public void Delete(SPContentTypeId id)
        {
            SPContentType contentType = this[id];
            if (contentType != null) Remove(contentType);
        }
    }
}
