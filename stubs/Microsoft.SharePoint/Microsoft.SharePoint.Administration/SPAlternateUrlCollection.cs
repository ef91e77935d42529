// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The alternate URLs of one web application, under its name.</summary>
    public partial class SPAlternateUrlCollection : List<SPAlternateUrl>
    {
        public SPAlternateUrlCollection(string name) { Name = name; }

        public string Name { get; private set; }
    }
}
