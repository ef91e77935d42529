// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>A list item: field values by internal name. Setting a field the list lacks throws, as SharePoint does;
    /// Update stores a new item in its list.</summary>
    public class SPListItem
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal SPListItem(SPList list)
        {
            ParentList = list;
        }

        public SPList ParentList { get; private set; }
        public int ID { get; internal set; }
        public SPFile File { get; internal set; }

        public string Name
        {
            get { return File != null ? File.Name : Convert.ToString(this["Title"]); }
        }

        public object this[string fieldName]
        {
            get
            {
                object value;
                return m_values.TryGetValue(fieldName, out value) ? value : null;
            }
            set
            {
                if (!ParentList.Fields.Exists(f => string.Equals(f.InternalName, fieldName, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException(string.Format("Column '{0}' does not exist. It may have been deleted by another user.", fieldName));
                m_values[fieldName] = value;
            }
        }

        public IEnumerable<string> FieldNames
        {
            get { return m_values.Keys; }
        }

        public void Update()
        {
            if (ID == 0)
                ParentList.Items.Store(this);
        }
    }
}
