using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Brabefen.Explorer;
using Brabefen.Metabase;
using Brabefen.Metabase.DataTypes;
using Brabefen.Metabase.Interfaces;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;
using Brabefen.UI.Metabase.DataTypes.Widgets;
using Brabefen.Utilities;

namespace Brabefen.UI.Metabase.DataTypes
{
    /// <summary>
    /// Smart data type for SharePoint lookup data: the values chosen from the items of the list a lookup column points to.
    /// </summary>
    [TypeConverter(typeof(SharePointDataValueTypeConverter))]
    [SmartDataTypeDataGridViewCellType(typeof(DataGridViewLookupCell))]
    [DisplayName("SharePoint Lookup")]
    [SmartDataTypeConfigurationDialog(typeof(SharePointLookupValueConnectionDialog))]
    public class SharePointLookupValue : ISmartDataType, IMetabaseDataType, ICloneable, IAsyncLoadingObject
    {
        public const string CONFIG_SPLOOKUP_CONNECTION = "SPLookupFieldConnection";
        public const string CONFIG_MULTIVALUE = "MultiLookupValue";
        private const string LOOKUP_VALUE = "SharePointLookupValue";
        private const string VALUE = "LookupValue";

        private readonly PropertyDescriptor m_parentProperty;
        private readonly Guid m_fieldId;
        private List<string> m_values = new List<string>();

        public event EventHandler FinishedLoading;

        public SharePointLookupValue(PropertyDescriptor recPropertyDescriptor)
        {
            if (recPropertyDescriptor == null)
                throw new ArgumentNullException("recPropertyDescriptor");
            m_parentProperty = recPropertyDescriptor;
            string fieldConnectionXml = GetConfigurationValue(recPropertyDescriptor, CONFIG_SPLOOKUP_CONNECTION);
            if (fieldConnectionXml == null)
                return;
            SPFieldConnection connection = new SPFieldConnection(XmlUtility.StringToXmlNode(fieldConnectionXml));
            SPFieldConnectionManager.Instance.AddConnection(connection);
            m_fieldId = connection.SpFieldId;
            SPFieldConnectionManager.Instance.GetConnection(m_fieldId).ResourceLoaded += (sender, args) =>
            {
                if (FinishedLoading != null)
                    FinishedLoading(this, EventArgs.Empty);
            };
        }

        public Guid FieldId
        {
            get { return m_fieldId; }
        }

        public SPField SpField
        {
            get { return SPFieldConnectionManager.Instance.GetField(m_fieldId); }
        }

        public bool MultiValue
        {
            get
            {
                bool multiValue;
                bool.TryParse(GetConfigurationValue(m_parentProperty, CONFIG_MULTIVALUE), out multiValue);
                return multiValue;
            }
        }

        /// <summary>The chosen lookup values (only the first counts unless the column takes several).</summary>
        public string[] Value
        {
            get { return MultiValue || m_values.Count <= 1 ? m_values.ToArray() : new[] { m_values[0] }; }
            set { m_values = new List<string>(value ?? new string[0]); }
        }

        /// <summary>The values of the looked-up list's show field (Title unless the column names another), one per item.</summary>
        public IList<string> GetAllLookupItems()
        {
            SPField field = SPFieldConnectionManager.Instance.GetField(m_fieldId, true);
            SPWeb web = SPFieldConnectionManager.Instance.GetParentWeb(m_fieldId);
            if (field == null || web == null)
                throw new SharePointResourceUnavailableException("The lookup column could not be reached.");
            string sourceValue = string.IsNullOrEmpty(field.FieldXML.GetAttributeValueAsString("WebId")) ? web.ID : field.FieldXML.GetAttributeValueAsString("SourceID");
            Guid webId;
            SPList list = Guid.TryParse(sourceValue, out webId) ? FindLookupListRecursive(web, webId, field.FieldXML.GetAttributeValueAsString("List")) : null;
            if (list == null)
                throw new SharePointResourceUnavailableException("The list the lookup column reads from could not be found.");
            string showField = field.FieldXML.GetAttributeValueAsString("ShowField");
            if (showField.Length == 0)
                showField = "Title";
            XmlDocument items = new XmlDocument();
            items.LoadXml(list.Adapter.Reader.GetListItems(list.ID, null, showField, null, true, ListItemQueryType.ListItem, null, new GetListItemOptions()));
            return items.SelectNodes("//ListItem").Cast<XmlNode>().Select(i => i.GetAttributeValueAsString(showField)).Where(v => v.Length > 0).ToList();
        }

        /// <summary>The list (by ID or name) in the site of this ID: the given site or one below it; null if there is none.</summary>
        public static SPList FindLookupListRecursive(SPWeb web, Guid webId, string sList)
        {
            Guid id;
            if (Guid.TryParse(web.ID, out id) && id == webId)
            {
                Guid listId;
                bool byId = Guid.TryParse(sList, out listId);
                return web.Lists.FirstOrDefault(l => byId ? Guid.TryParse(l.ID, out id) && id == listId
                    : string.Equals(l.Name, sList, StringComparison.OrdinalIgnoreCase) || string.Equals(l.InternalName, sList, StringComparison.OrdinalIgnoreCase));
            }
            return web.SubWebs.Select(sub => FindLookupListRecursive(sub, webId, sList)).FirstOrDefault(l => l != null);
        }

        public object Clone()
        {
            SharePointLookupValue clone = (SharePointLookupValue)MemberwiseClone();
            clone.m_values = new List<string>(m_values);
            return clone;
        }

        public override string ToString()
        {
            return string.Join("; ", Value);
        }

        public string Serialize()
        {
            StringBuilder text = new StringBuilder();
            using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(text)))
            {
                writer.WriteStartElement(LOOKUP_VALUE);
                foreach (string value in m_values)
                    writer.WriteElementString(VALUE, value);
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        public void Deserialize(string sSerializedValue)
        {
            m_values.Clear();
            if (!string.IsNullOrEmpty(sSerializedValue))
                m_values.AddRange(XmlUtility.StringToXmlNode(sSerializedValue).SelectNodes(VALUE).Cast<XmlNode>().Select(v => v.InnerText));
        }

        public string SerializeToUserFriendlyString(bool isExcelFile)
        {
            return string.Concat(Value.Select(v => v + ";"));
        }

        public void DeserializeFromUserFriendlyString(string val)
        {
            Value = val.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public List<string> RetrievePossibleValues(object val)
        {
            return GetAllLookupItems().ToList();
        }

        private static string GetConfigurationValue(PropertyDescriptor pd, string sConfigurationKey)
        {
            if (pd is RecordPropertyDescriptor)
                return ((RecordPropertyDescriptor)pd).Configuration[sConfigurationKey];
            if (pd is NodePropertyDescriptor)
                return ((NodePropertyDescriptor)pd).GetConfigurationValue(sConfigurationKey);
            return null;
        }
    }
}
