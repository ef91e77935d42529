// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public class SPFolder
    {
        internal SPFolder(SPList list)
        {
            Files = new SPFileCollection(list);
        }

        public SPFileCollection Files { get; private set; }
    }
}
