using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Brabefen.Utilities
{
    public static class XmlUtility
    {
        public static readonly XmlWriterSettings WriterSettings = new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment };

        public static XmlNode StringToXmlNode(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        /// <summary>The first node whose attribute has the value, or null.</summary>
        public static XmlNode MatchFirstAttributeValue(string attributeName, string value, XmlNodeList nodes)
        {
            return nodes.Cast<XmlNode>().FirstOrDefault(n => n.Attributes != null && n.Attributes[attributeName] != null && n.Attributes[attributeName].Value == value);
        }

        /// <summary>Copies the source's attributes (and, with bCopyChildren, its children) onto the target.</summary>
        public static void CloneXMLNodeInto(XmlNode source, XmlNode target, bool bCopyChildren)
        {
            foreach (XmlAttribute attribute in source.Attributes)
                ((XmlElement)target).SetAttribute(attribute.Name, attribute.Value);
            if (bCopyChildren)
                foreach (XmlNode child in source.ChildNodes)
                    target.AppendChild(target.OwnerDocument.ImportNode(child, true));
        }

        /// <summary>Makes a column name a valid XML name: a leading character XML names can't start with is escaped as _xHHHH_.</summary>
        public static string EncodeNameStartChars(string name)
        {
            if (string.IsNullOrEmpty(name) || XmlConvert.IsStartNCNameChar(name[0]))
                return XmlConvert.EncodeLocalName(name);
            return string.Format("_x{0:X4}_", (int)name[0]) + XmlConvert.EncodeLocalName(name.Substring(1));
        }
    }

    public static class StringExtensions
    {
        public static T GetValueAsEnumValue<T>(this string value) where T : struct
        {
            T result;
            return Enum.TryParse(value, true, out result) ? result : default(T);
        }

        public static T Deserialize<T>(this string xml)
        {
            using (var reader = new System.IO.StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        public static bool In(this string value, params string[] values)
        {
            return values.Contains(value);
        }

        /// <summary>Drops characters XML 1.0 can't hold.</summary>
        public static string ReplaceInvalidEscapeCharInXmlAttributeValue(this string value)
        {
            StringBuilder text = new StringBuilder(value.Length);
            foreach (char c in value)
                if (XmlConvert.IsXmlChar(c))
                    text.Append(c);
            return text.ToString();
        }

        public static bool IsValidXmlAttributeValue(this string value)
        {
            return value.All(XmlConvert.IsXmlChar);
        }
    }
}
