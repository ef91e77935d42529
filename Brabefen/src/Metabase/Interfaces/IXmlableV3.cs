using System;
using System.Xml;

namespace Brabefen.Metabase.Interfaces
{
    /// <summary>A value that writes itself as XML and reads itself back.</summary>
    public interface IXmlableV3
    {
        string ToXml();
        void ToXml(XmlWriter xWriter);
        void FromXml(string sXml);
        void FromXml(XmlNode node);
        bool IsEqual(IXmlableV3 xmlable);
    }

    /// <summary>A value type that metabase records can hold.</summary>
    public interface IMetabaseDataType
    {
    }

    /// <summary>An object that loads its data in the background and says when it is done.</summary>
    public interface IAsyncLoadingObject
    {
        event EventHandler FinishedLoading;
    }
}
