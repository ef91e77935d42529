using System;
using System.Collections.Generic;
using System.Drawing.Design;
using System.IO;
using System.Xml;
using System.ComponentModel;

using Brabefen.Metabase;
using Brabefen.Metabase.DataTypes;
using Brabefen.Metabase.Interfaces;
using Brabefen.UI.Metabase.DataTypes.Widgets;
using Brabefen.Utilities;
using Brabefen.SharePoint.BCS;

namespace Brabefen.UI.Metabase.DataTypes
{
  [Editor(typeof(SharePointBcsValueUITypeEditor), typeof(UITypeEditor))]
  [SmartDataTypeDataGridViewCellType(typeof(DataGridViewBcsCell))]
  [TypeConverter(typeof(SharePointDataValueTypeConverter))]
  [DisplayName("SharePoint BCS")]
  [SmartDataTypeConfigurationDialog(typeof(SharePointBcsValueConnectionDialog))]
  public class SharePointBcsValue : ISmartDataType, IMetabaseDataType, IComparable<ISmartDataType>, IEquatable<ISmartDataType>, ICloneable, IXmlableV3, IComparable<SharePointBcsValue>, IComparable, IEquatable<SharePointBcsValue>, IAsyncLoadingObject
  {
    internal const string CONFIG_ECT_CONNECTION = "ExternalContentTypeConnection";
    internal const string CONFIG_DISPLAY_PROPERTY = "DisplayProperty";
    internal const string CONFIG_FINDER_OPERATION = "FinderMethod";

    private readonly PropertyDescriptor m_parentProperty;
    private string m_sValueBdcIdentity;
    private SPExternalItem m_value;
    private SPExternalContentType m_externalContentType;
    private string m_sDisplayProperty;
    private string m_sFinderOperation;
    private string m_sEctNamespace;
    private string m_sEctName;
	  private SPExternalContentTypeConnection m_ectConnection;

    /// <summary>
    /// Initializes a new instance of the <see cref="SharePointBcsValue"/> class.
    /// </summary>
    /// <param name="parentProperty">The PropertyDescriptor which created this SharePointBcsValue</param>
    public SharePointBcsValue(PropertyDescriptor parentProperty)
    {
      m_parentProperty = parentProperty;
      GetExternalContentTypeConnectionFromPropertyDescriptor(parentProperty, out m_ectConnection);
      GetDisplayPropertyFromPropertyDescriptor(parentProperty, out m_sDisplayProperty);
      GetFinderOperationFromPropertyDescriptor(parentProperty, out m_sFinderOperation);
      if (m_ectConnection != null)
      {
        m_sEctNamespace = m_ectConnection.ECTNamespace;
        m_sEctName = m_ectConnection.ECTName;
		    m_ectConnection.ResourceLoaded += On_ExternalContentTypeConnection_ResourceLoaded;
      }
    }

	  void On_ExternalContentTypeConnection_ResourceLoaded(object sender, EventArgs e)
	  {
		  if (FinishedLoading != null)
		    FinishedLoading(this, new EventArgs());
	  }

    /// <summary>
    /// Gets the value.
    /// </summary>
    /// <value>The value.</value>
    public SPExternalItem Value
    {
      get
      {
        if (m_sValueBdcIdentity == null) return null;
        if (m_value == null)
        {
          var ect = ExternalContentType;
          var col = ect == null ? null : ect.GetExternalItems(m_sFinderOperation);
          if (col != null)
            m_value = col[m_sValueBdcIdentity];
        }
        return m_value;
      }
      set
      {
        m_value = value;
        m_sValueBdcIdentity = value == null ? null : value.BdcIdentity;
      }
    }

    /// <summary>
    /// Gets the External content type (i.e. the Entity we're referencing as our value)
    /// </summary>
    /// <value>The External content type.</value>
    public SPExternalContentType ExternalContentType
    {
      get
      {
        if (m_externalContentType == null)
        {
          var ect = new SPExternalContentTypeConnectionManager.Identifier(ExternalContentTypeNamespace, ExternalContentTypeName);
          m_externalContentType = SPExternalContentTypeConnectionManager.Instance.GetExternalContentType(ect, true);
        }
        return m_externalContentType;
      }
    }

    /// <summary>
    /// Loads the name of the content type, if it has not already been loaded
    /// </summary>
    private void LoadContentTypeInformation()
    {
      GetExternalContentTypeInformationFromPropertyDescriptor(m_parentProperty, out m_sEctNamespace, out m_sEctName);
    }

    /// <summary>
    /// Gets the name of the content type namespace
    /// </summary>
    /// <value>The name of the external content type namespace.</value>
    public string ExternalContentTypeNamespace
    {
      get
      {
        if (m_sEctNamespace == null)
          LoadContentTypeInformation();
        return m_sEctNamespace;
      }
    }
    /// <summary>
    /// Gets the name of the content type name.
    /// </summary>
    /// <value>The name of the external content type.</value>
    public string ExternalContentTypeName
    {
      get
      {
        if (m_sEctName == null)
          LoadContentTypeInformation();
        return m_sEctName;
      }
    }

    /// <summary>
    /// Gets the name of the finder operation.
    /// </summary>
    /// <value>The name of the finder operation.</value>
    public string FinderOperation
    {
      get { return m_sFinderOperation; }
    }

    /// <summary>
    /// Gets the display property.
    /// </summary>
    /// <value>The display property.</value>
    public string DisplayProperty
    {
      get
      {
        if (m_sDisplayProperty == null)
          GetDisplayPropertyFromPropertyDescriptor(m_parentProperty, out m_sDisplayProperty);
        return m_sDisplayProperty;
      }
    }

    /// <summary>
    /// Extracts the ect connection from the given property discriptor
    /// by a serialization indirection: ct's have to have this serialization tied in
    /// only because people are editting SharePointBcsValue objects, which have to be assigned
    /// some ect, which is configured by the pd.
    /// </summary>
    /// <param name="propertyDescriptor">The property descriptor.</param>
    /// <param name="connection">The connection.</param>
    private static void GetExternalContentTypeConnectionFromPropertyDescriptor(PropertyDescriptor propertyDescriptor, out SPExternalContentTypeConnection connection)
    {
      connection = null;
      var sectionXml = GetConfigurationValue(propertyDescriptor, CONFIG_ECT_CONNECTION);
      if (sectionXml == null) return;
      var pdXmlNode = XmlUtility.StringToXmlNode(sectionXml);
      if (pdXmlNode == null) return;

		connection = new SPExternalContentTypeConnection(pdXmlNode);
		var connectionFromCache = SPExternalContentTypeConnectionManager.Instance.GetConnection(new SPExternalContentTypeConnectionManager.Identifier(connection.ECTNamespace, connection.ECTName));
		if(connectionFromCache == null)
			SPExternalContentTypeConnectionManager.Instance.AddConnection(connection);
		else
			connection = connectionFromCache;
	}

    private static void GetExternalContentTypeInformationFromPropertyDescriptor(PropertyDescriptor propertyDescriptor, out string sExternalContentTypeNamespace, out string sExternalContentTypeName)
    {
      SPExternalContentTypeConnection cm;
      GetExternalContentTypeConnectionFromPropertyDescriptor(propertyDescriptor, out cm);

      sExternalContentTypeNamespace = cm == null ? null : cm.ECTNamespace;
      sExternalContentTypeName = cm == null ? null : cm.ECTName;
    }

    private static void GetDisplayPropertyFromPropertyDescriptor(PropertyDescriptor propertyDescriptor, out string sDisplayProperty)
    {
      sDisplayProperty = GetConfigurationValue(propertyDescriptor, CONFIG_DISPLAY_PROPERTY);
    }

    private static void GetFinderOperationFromPropertyDescriptor(PropertyDescriptor propertyDescriptor, out string sFinderOperation)
    {
      sFinderOperation = GetConfigurationValue(propertyDescriptor, CONFIG_FINDER_OPERATION);
    }

    private static string GetConfigurationValue(PropertyDescriptor pd, string sConfigurationKey)
    {
      if (pd is RecordPropertyDescriptor)
        return ((RecordPropertyDescriptor)pd).Configuration[sConfigurationKey];
      if (pd is Brabefen.Explorer.NodePropertyDescriptor)
        return ((Brabefen.Explorer.NodePropertyDescriptor)pd).GetConfigurationValue(sConfigurationKey);
      return null;
    }

    /// <summary>
    /// Occurs when the object is done loading, and everything that was awaited on should be available.
    /// </summary>
    public event EventHandler FinishedLoading;

    /// <summary>
    /// Indicates whether the current object is equal to another object of the same type.
    /// </summary>
    /// <returns>
    /// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
    /// </returns>
    /// <param name="other">An object to compare with this object.</param>
    public bool Equals(SharePointBcsValue other)
    {
      if (other == null) return false;
      if ((m_sValueBdcIdentity == null) != (other.m_sValueBdcIdentity == null))
        return false;
      return m_sValueBdcIdentity == null || m_sValueBdcIdentity.Equals(other.m_sValueBdcIdentity);
    }

    /// <summary>
    /// Serializes value to XML
    /// </summary>
    /// <returns>the XML string that represents the Value</returns>
    public string ToXml()
    {
      var sw = new StringWriter();
      var xtw = new XmlTextWriter(sw);
      ToXml(xtw);
      return sw.ToString();
    }

    /// <summary>
    /// Serialize value to XML
    /// </summary>
    /// <param name="xWriter"></param>
    public void ToXml(XmlWriter xWriter)
    {
      xWriter.WriteStartElement(_XmlNames.BCS_VALUE);
      xWriter.WriteAttributeString(_XmlNames.EXTERNAL_ITEM_ID, m_sValueBdcIdentity == null ? string.Empty : m_sValueBdcIdentity);
      xWriter.WriteEndElement();
    }

    /// <summary>
    /// Retrieve value from XML
    /// </summary>
    /// <param name="sXml">the XML string used to retrieve the value</param>
    public void FromXml(string sXml)
    {
      if (string.IsNullOrEmpty(sXml)) return;
      XmlNode node = XmlUtility.StringToXmlNode(sXml);
      FromXml(node);
    }

    /// <summary>
    /// Retrieve value from XML
    /// </summary>
    /// <param name="node">the XML Node used to retrieve the value</param>
    public void FromXml(XmlNode node)
    {
      if (node == null) return;
      var externalItemIdAttribute = node.Attributes[_XmlNames.EXTERNAL_ITEM_ID];
      m_value = null;
      if (externalItemIdAttribute != null)
        m_sValueBdcIdentity = string.IsNullOrEmpty(externalItemIdAttribute.Value) ? null : externalItemIdAttribute.Value;
    }

    /// <summary>
    /// Indicates whether the current xmlable value is equal to other xmlable value.
    /// </summary>
    /// <param name="xmlable">The additional xmlable value to compare with this value.</param>
    /// <returns>true if the current object is equal to the <paramref name="xmlable"/> parameter; otherwise, false.</returns>
    public bool IsEqual(IXmlableV3 xmlable)
    {
      return ToXml().Equals(xmlable.ToXml());
    }

    /// <summary>
    /// Creates a copy of this object
    /// </summary>
    /// <returns>A deep copy of the value</returns>
    public object Clone()
    {
      return new SharePointBcsValue(m_parentProperty)
      {
        m_externalContentType = m_externalContentType,
        m_sValueBdcIdentity = m_sValueBdcIdentity,
        m_value = m_value,
        m_sDisplayProperty = m_sDisplayProperty
      };
    }

    /// <summary>
    /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
    /// </summary>
    /// <returns>
    /// true if the specified object  is equal to the current object; otherwise, false.
    /// </returns>
    /// <param name="obj">The object to compare with the current object. </param>
    public override bool Equals(object obj)
    {
      if (!(obj is SharePointBcsValue))
        return false;
      return Equals((SharePointBcsValue)obj);
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
		var connection = SPExternalContentTypeConnectionManager.Instance.GetConnection(new SPExternalContentTypeConnectionManager.Identifier(m_sEctNamespace, m_sEctName));
		if (connection == null || connection.ConnectionStatus != SharePointResourceConnectionStatus.Valid)
			return string.Empty;
		var contentType = ExternalContentType;
      var val = Value;
      if (contentType == null || val == null)
        return string.Empty;
      var displayProperty = m_sDisplayProperty;
      return val[displayProperty];
    }

    /// <summary>
    /// Serializes this instance.
    /// </summary>
    /// <returns></returns>
    public string Serialize()
    {
      return ToXml();
    }

    /// <summary>
    /// Deserializes the specified value.
    /// </summary>
    /// <param name="sSerializedValue">The serialized value.</param>
    public void Deserialize(string sSerializedValue)
    {
      FromXml(sSerializedValue);
    }

    /// <summary>Converts the datatype into a user-friendly string representation for storage in tabular representations where the file format does not natively support complex datatypes.</summary>
    /// <param name="isExcelFile">Whether or not the file is an excel file which has a maximum allowed cell size.</param>
    /// <returns>
    /// The Value interpretted as String.
    /// </returns>
    public string SerializeToUserFriendlyString(bool isExcelFile)
    {
      if (Value != null)
        return string.Format("{0}|{1}", ToString(), Value.Identity);
      return string.Empty;
    }

    /// <summary>Lossless-ly converts the string serialized by SerializeToUserFriendlyString back into the SmartDataType.</summary>
    /// <param name="val">The string-value to be deserialized.</param>
    public void DeserializeFromUserFriendlyString(string val)
    {
      int idx = val.LastIndexOf('|');
      if (idx >= 0)
      {
        string sVal = val.Substring(idx + 1, val.Length - (idx + 1));
        if (ExternalContentType != null)
        {
          var col = ExternalContentType.GetExternalItems(FinderOperation);
          if (col != null)
            Value = col[sVal];
        }
      }
    }

    public List<string> RetrievePossibleValues(object val)
    {
      return null;
    }

    /// <summary>Compares the current object with another object of the same type.</summary>
    /// <param name="other">An object to compare with this object.</param>
    /// <returns>Value Description Less than zero This object is less than the other parameter.Zero This object is equal to other. Greater than zero This object is greater than other.</returns>
    public int CompareTo(ISmartDataType other)
    {
      var _other = other as SharePointBcsValue;
      return _other == null ? 1 : CompareTo(_other);
    }

    /// <summary>Indicates whether the current object is equal to another object of the same type.</summary>
    /// <param name="other">An object to compare with this object.</param>
    /// <returns>true if the current object is equal to the other parameter; otherwise, false.</returns>
    public bool Equals(ISmartDataType other)
    {
      var _other = other as SharePointBcsValue;
      return _other != null && Equals(_other);
    }

    /// <summary>Compares the current object with another object of the same type.</summary>
    /// <param name="other">An object to compare with this object.</param>
    /// <returns>Value Description Less than zero This object is less than the other parameter.Zero This object is equal to other. Greater than zero This object is greater than other.</returns>
    public int CompareTo(SharePointBcsValue other)
    {
      if (other == null)
        return 1;
      var ect1 = ExternalContentType;
      var col1 = ect1 == null ? null : ect1.GetExternalItems(FinderOperation);
      var item1 = string.IsNullOrEmpty(m_sValueBdcIdentity) || col1 == null ? null : col1[m_sValueBdcIdentity];
      var val1 = item1 == null ? string.Empty : item1[m_sDisplayProperty];
      var ect2 = other.ExternalContentType;
      var col2 = ect2 == null ? null : ect2.GetExternalItems(other.FinderOperation);
      var item2 = string.IsNullOrEmpty(other.m_sValueBdcIdentity) || col2 == null ? null : col2[other.m_sValueBdcIdentity];
      var val2 = item2 == null ? string.Empty : item2[other.m_sDisplayProperty];
      return val1.CompareTo(val2);
    }

    /// <summary>Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object. </summary>
    /// <returns>Value Description Less than zero This instance precedes <paramref name="obj"/> in the sort order. Zero This instance occurs in the same position in the sort order as <paramref name="obj"/>. Greater than zero This instance follows <paramref name="obj"/> in the sort order. </returns>
    /// <param name="obj">An object to compare with this instance. </param>
    public int CompareTo(object obj)
    {
      var _val = obj as SharePointBcsValue;
      return _val == null ? 1 : CompareTo(_val);
    }

    private class _XmlNames
    {
      public const string BCS_VALUE = "SharePointBcsValue";
      public const string EXTERNAL_ITEM_ID = "ExternalItemBdcIdentity";
    }
  }
}
