// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Linq;

namespace Microsoft.SharePoint.Taxonomy
{
    /// <summary>Managed metadata values, "WssId;#Label|TermGuid;#WssId;#Label|TermGuid..." as a string.</summary>
    public class TaxonomyFieldValueCollection : System.Collections.Generic.List<TaxonomyFieldValue>
    {
        public TaxonomyFieldValueCollection(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            string[] parts = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
            string wssId = null;
            foreach (string part in parts)
            {
                int id;
                if (wssId == null && int.TryParse(part, out id)) { wssId = part; continue; }
                Add(new TaxonomyFieldValue(wssId == null ? part : wssId + ";#" + part));
                wssId = null;
            }
        }

        public override string ToString() { return string.Join(";#", this.Select(v => v.ToString())); }
    }
}
