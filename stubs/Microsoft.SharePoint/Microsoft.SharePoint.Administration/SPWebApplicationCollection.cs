// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The web applications of a web service, also found by name.</summary>
    public class SPWebApplicationCollection : List<SPWebApplication>
    {
        /// <summary>The web application with this name, or null.</summary>
        public SPWebApplication this[string name]
        {
            get { return this.FirstOrDefault(a => string.Equals(a.Name, name, System.StringComparison.OrdinalIgnoreCase)); }
        }
    }
}
