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
                return list;
            }
        }
    }
}
