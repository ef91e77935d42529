// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    public class SPFieldLinkCollection : System.Collections.Generic.List<SPFieldLink>
    {
        /// <summary>The link to the field with this id, or null.</summary>
        public SPFieldLink this[Guid id] { get { return Find(l => l.Id == id); } }

        /// <summary>The link to the field with this internal name, or null.</summary>
        public SPFieldLink this[string name] { get { return Find(l => l.Name == name); } }

        public void Delete(Guid id) { RemoveAll(l => l.Id == id); }
        public void Delete(string name) { RemoveAll(l => l.Name == name); }
    }
}
