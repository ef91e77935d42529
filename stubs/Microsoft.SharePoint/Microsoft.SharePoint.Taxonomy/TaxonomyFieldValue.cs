// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Taxonomy
{
    /// <summary>A managed metadata value, "WssId;#Label|TermGuid" as a string (the WssId part optional).</summary>
    public class TaxonomyFieldValue
    {
        public TaxonomyFieldValue(string fieldValue)
        {
            WssId = -1;
            if (string.IsNullOrEmpty(fieldValue)) return;
            int sep = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            int wssId;
            if (sep >= 0 && int.TryParse(fieldValue.Substring(0, sep), out wssId))
            {
                WssId = wssId;
                fieldValue = fieldValue.Substring(sep + 2);
            }
            int bar = fieldValue.LastIndexOf('|');
            Label = bar < 0 ? fieldValue : fieldValue.Substring(0, bar);
            TermGuid = bar < 0 ? string.Empty : fieldValue.Substring(bar + 1);
        }

        public int WssId { get; set; }
        public string Label { get; set; }
        public string TermGuid { get; set; }

        public override string ToString() { return WssId + ";#" + Label + "|" + TermGuid; }
    }
}
