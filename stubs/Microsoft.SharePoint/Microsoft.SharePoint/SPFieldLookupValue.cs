// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>One lookup value, "id;#value" as a string.</summary>
    public class SPFieldLookupValue
    {
        public SPFieldLookupValue() { }

        public SPFieldLookupValue(int lookupId, string lookupValue)
        {
            LookupId = lookupId;
            LookupValue = lookupValue;
        }

        public SPFieldLookupValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            int sep = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            int id;
            if (!int.TryParse(sep < 0 ? fieldValue : fieldValue.Substring(0, sep), out id))
                throw new ArgumentException("Invalid lookup value: " + fieldValue);
            LookupId = id;
            LookupValue = sep < 0 ? null : fieldValue.Substring(sep + 2);
        }

        public int LookupId { get; set; }
        public string LookupValue { get; set; }

        public override string ToString() { return LookupId + ";#" + LookupValue; }
    }
}
