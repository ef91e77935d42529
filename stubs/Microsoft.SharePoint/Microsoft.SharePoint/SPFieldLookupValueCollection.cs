// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>Lookup values, "id;#value;#id;#value..." as a string.</summary>
    public class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
        public SPFieldLookupValueCollection() { }

        public SPFieldLookupValueCollection(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            string[] parts = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < parts.Length; i += 2)
                Add(new SPFieldLookupValue(int.Parse(parts[i]), parts[i + 1]));
        }

        public override string ToString() { return string.Join(";#", this.Select(v => v.ToString())); }
    }
}
