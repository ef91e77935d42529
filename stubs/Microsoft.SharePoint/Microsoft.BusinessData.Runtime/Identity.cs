// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using System;
using System.ComponentModel;
using System.Linq;

namespace Microsoft.BusinessData.Runtime
{
    /// <summary>An item's identifier values. Serialize writes each as Type:value (escaped), joined by '/'.</summary>
    public class Identity
    {
        private readonly object[] m_values;

        public Identity(params object[] identifierValues)
        {
            m_values = identifierValues ?? new object[0];
            TemporaryId = m_values.Length == 0 ? Guid.NewGuid() : Guid.Empty;
        }

        /// <summary>Set for an identity without identifier values (an item not stored yet).</summary>
        public Guid TemporaryId { get; private set; }

        public object[] GetIdentifierValues() { return (object[])m_values.Clone(); }

        public string Serialize()
        {
            return string.Join("/", m_values.Select(v => v == null ? "null" :
                v.GetType().FullName + ":" + Uri.EscapeDataString(TypeDescriptor.GetConverter(v.GetType()).ConvertToInvariantString(v))));
        }

        /// <exception cref="FormatException">The text is not a serialized identity.</exception>
        public static Identity Deserialize(string serializedIdentity)
        {
            if (serializedIdentity == null) throw new ArgumentNullException("serializedIdentity");
            var values = serializedIdentity.Length == 0 ? new object[0] : serializedIdentity.Split('/').Select(part =>
            {
                if (part == "null") return null;
                var colon = part.IndexOf(':');
                var type = colon > 0 ? Type.GetType(part.Substring(0, colon)) : null;
                if (type == null) throw new FormatException("Not a serialized identity: " + serializedIdentity);
                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(Uri.UnescapeDataString(part.Substring(colon + 1)));
            }).ToArray();
            return new Identity(values);
        }
    }
}
