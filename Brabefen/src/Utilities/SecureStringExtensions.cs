using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;

namespace Brabefen.Utilities
{
    public static class SecureStringExtensions
    {
        public static string ToInsecureString(this SecureString value)
        {
            if (value == null)
                return null;
            IntPtr ptr = Marshal.SecureStringToBSTR(value);
            try
            {
                return Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
        }

        public static SecureString ToSecureString(this string value)
        {
            SecureString secure = new SecureString();
            foreach (char c in value ?? "")
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        public static bool IsNullOrEmpty(this SecureString value)
        {
            return value == null || value.Length == 0;
        }
    }

    public static class XmlExtensions
    {
        public static int GetAttributeValueAsInt(this XmlNode node, string name)
        {
            return int.Parse(GetAttributeValueAsString(node, name));
        }

        /// <summary>The attribute parsed as a member of T, or defaultValue when it is missing or not a member.</summary>
        public static T GetAttributeValueAsEnumValue<T>(this XmlNode node, string name, T defaultValue) where T : struct
        {
            T value;
            return Enum.TryParse(GetAttributeValueAsString(node, name), true, out value) ? value : defaultValue;
        }

        /// <summary>The attribute's value, or "" when the node lacks it.</summary>
        public static string GetAttributeValueAsString(this XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name];
            return attribute == null ? string.Empty : attribute.Value;
        }
    }
}
