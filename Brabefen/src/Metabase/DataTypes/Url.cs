using System;

namespace Brabefen.Metabase.DataTypes
{
    /// <summary>A column value that is a web address.</summary>
    public class Url : IComparable
    {
        public Url(string address)
        {
            Address = address ?? "";
        }

        public string Address { get; private set; }

        /// <summary>The address as an absolute URI, or as written when it is not one.</summary>
        public string AbsoluteUrl
        {
            get
            {
                Uri uri;
                return Uri.TryCreate(Address, UriKind.Absolute, out uri) ? uri.AbsoluteUri : Address;
            }
        }

        public int CompareTo(object obj)
        {
            return string.Compare(Address, obj == null ? null : obj.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            Url other = obj as Url;
            return other != null && string.Equals(other.Address, Address, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Address.ToLowerInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return Address;
        }
    }
}
