// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint.Taxonomy
{
    /// <summary>A managed metadata column, bound to a term set (TermSetId) of a term store (SspId).</summary>
    public class TaxonomyField : SPFieldLookup
    {
        public TaxonomyField(string schemaXml) : base(schemaXml) { }

        public Guid SspId { get; set; }
        public Guid TermSetId { get; set; }
        public Guid AnchorId { get; set; }
        public bool Open { get; set; }
        public bool IsPathRendered { get; set; }

        /// <summary>Whether the column is bound to a term set.</summary>
        public bool IsTermSetValid { get { return SspId != Guid.Empty && TermSetId != Guid.Empty; } }
    }
}
