using System.Xml;

namespace Brabefen.Data
{
    /// <summary>An object that writes itself as XML and reads itself back.</summary>
    public interface IXmlable
    {
        string ToXML();
        void ToXML(XmlWriter xmlWriter);
        void FromXML(XmlNode xmlNode);
    }
}
