// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>A saved state of a list item's field values.</summary>
    public class SPListItemVersion
    {
        private readonly Dictionary<string, object> m_values;

        internal SPListItemVersion(string label, IDictionary<string, object> values)
        {
            VersionLabel = label;
            Created = DateTime.UtcNow;
            m_values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }

        public string VersionLabel { get; private set; }
        public DateTime Created { get; private set; }
        public bool IsCurrentVersion { get; internal set; }

        public object this[string fieldName]
        {
            get { object value; return m_values.TryGetValue(fieldName, out value) ? value : null; }
        }
    }

    /// <summary>An item's versions, newest first.</summary>
    public class SPListItemVersionCollection : List<SPListItemVersion>
    {
        /// <summary>Keeps the item's values as a new current version when its list keeps versions, else as the only one.</summary>
        internal void Record(SPListItem item)
        {
            if (!item.ParentList.EnableVersioning) Clear();
            if (Count > 0) this[0].IsCurrentVersion = false;
            Insert(0, new SPListItemVersion((Count + 1) + ".0", item.Values) { IsCurrentVersion = true });
        }
    }
}
