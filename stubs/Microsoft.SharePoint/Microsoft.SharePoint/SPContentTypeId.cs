// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>A content type id: "0x" and hex digits; a child id extends its parent's by two digits or by "00" and a GUID.</summary>
    public struct SPContentTypeId : IEquatable<SPContentTypeId>
    {
        private readonly string m_id;

        public SPContentTypeId(string id)
        {
            if (id == null || !id.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid content type id: " + id);
            m_id = "0x" + id.Substring(2).ToUpperInvariant();
        }

        public static readonly SPContentTypeId Empty = new SPContentTypeId();

        /// <summary>The id of the parent content type; "0x" is its own parent.</summary>
        public SPContentTypeId Parent
        {
            get
            {
                string id = ToString();
                if (id.Length <= 2) return this;
                int cut = id.Length >= 36 && id.Substring(id.Length - 34, 2) == "00" ? 34 : 2;
                return new SPContentTypeId(id.Substring(0, id.Length - cut));
            }
        }

        public bool IsChildOf(SPContentTypeId id) { return ToString().StartsWith(id.ToString(), StringComparison.Ordinal); }
        public bool IsParentOf(SPContentTypeId id) { return id.IsChildOf(this); }

        public override string ToString() { return m_id ?? "0x"; }
        public bool Equals(SPContentTypeId other) { return ToString() == other.ToString(); }
        public override bool Equals(object obj) { return obj is SPContentTypeId && Equals((SPContentTypeId)obj); }
        public override int GetHashCode() { return ToString().GetHashCode(); }
        public static bool operator ==(SPContentTypeId a, SPContentTypeId b) { return a.Equals(b); }
        public static bool operator !=(SPContentTypeId a, SPContentTypeId b) { return !a.Equals(b); }
    }
}
