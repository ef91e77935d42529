using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Design;

using Brabefen;
using Brabefen.SharePoint;
using Brabefen.Metabase;
using Brabefen.Metabase.DataTypes;
using Brabefen.Metabase.Interfaces;
using Brabefen.UI.Metabase.DataTypes.Widgets;
using Brabefen.Utilities;
using Brabefen.Explorer;
using System.Threading;

namespace Brabefen.UI.Metabase.DataTypes
{
    #region SharePointChoiceFieldValue

    /// <summary>
    /// Defines a Smart data type for SharePoint Choice data.  
    /// </summary>
    [TypeConverter(typeof(SharePointDataValueTypeConverter))]
    [Editor(typeof(SharePointChoiceValueUITypeEditor), typeof(UITypeEditor))]
    [SmartDataTypeDataGridViewCellType(typeof(DataGridViewChoiceCell))]
    [DisplayName("SharePoint Choice")]
    [SmartDataTypeConfigurationDialog(typeof(SharePointChoiceValueConnectionDialog))]
    public class SharePointChoiceValue : ISmartDataType, IMetabaseDataType, IComparable<ISmartDataType>, IEquatable<ISmartDataType>, ICloneable, IXmlableV3, IComparable<SharePointChoiceValue>, IComparable, IEquatable<SharePointChoiceValue>, IAsyncLoadingObject
    {
        #region Constants (5)

        public const string CONFIG_SPCHOICE_CONNECTION = "SPChoiceFieldConnection";
        public const string CONFIG_REQUIRED = "Required";
        public const string CONFIG_MULTIVALUE = "MultiValue";
        public const string CONFIG_DEFAULT = "Default";
        public const string CONFIG_FILLIN = "FillInChoice";

        #endregion Constants


        #region Fields (7) 

        private readonly PropertyDescriptor m_parentProperty;
        private Guid m_fieldId = Guid.Empty;
        private List<string> m_offlineIds = new List<string>();
        private List<string> m_values = new List<string>();
        private string m_sCachedDisplayString;
        private string m_fillInValue = String.Empty;
        
        public event EventHandler FinishedLoading;

        #endregion Fields (7)


        #region Properties (7)

        /// <summary>
        /// Gets or sets the selected choice values.
        /// </summary>
        public string[] Value
        {
            get
            {
                //Sync existing values to be actual IDs and add new values if any
                SyncValues();

                if (FillInAllowed && !string.IsNullOrEmpty(FillInValue))
                {
                    if (MultiValue)
                        return new List<string>(m_values) { FillInValue }.ToArray();
                    return new string[] { FillInValue };
                }

                if (!MultiValue && m_values.Count > 1)
                    return new string[] { m_values[0] };

                if (Required && m_values.Count == 0)
                    m_values.Add(DefaultValue);

                return m_values.ToArray();
            }
            set
            {
                if (!MultiValue && value.Length > 1)
                    throw new FormatException("This SharePointChoiceValue does not support multiple terms.");

                m_sCachedDisplayString = null;
                // Stored values that are still choices are synced first, so that the new ones replace them;
                // values that can't be resolved (column offline, choice removed) are kept.
                this.SyncValues();
                m_values.Clear();
                m_values.AddRange(value);
            }
        }

        public string DefaultValue
        {
            get
            {
                return GetStringPropertyValueFromPropertyDescriptor(m_parentProperty, CONFIG_DEFAULT);
            }
        }

        public bool Required
        {
            get
            {
                return GetBoolPropertyValueFromPropertyDescriptor(m_parentProperty, CONFIG_REQUIRED);
            }
        }

        public bool MultiValue
        {
            get
            {
                return GetBoolPropertyValueFromPropertyDescriptor(m_parentProperty, CONFIG_MULTIVALUE);
            }
        }

        /// <summary>
        /// Gets if fill-in is allowed
        /// </summary>
        public bool FillInAllowed
        {
            get
            {
                return GetBoolPropertyValueFromPropertyDescriptor(m_parentProperty, CONFIG_FILLIN);
            }
        }

        /// <summary>
        /// Gets or sets the fill-in value, if any
        /// </summary>
        public string FillInValue
        {
            get { return m_fillInValue; }
            set 
            { 
                m_fillInValue = value;
                m_sCachedDisplayString = null;
            }
        }

        public SPField SpField
        {
            get { return SPFieldConnectionManager.Instance.GetField(m_fieldId); }
        }

        public Guid FieldId
        {
            get
            {
                return m_fieldId;
            }
        }

        #endregion Properties


        private class XmlNames
        {
            #region Constants (9) 

            public const string CHOICE_FIELD_VALUE = "SharePointChoiceFieldValue";
            public const string CHOICE_VALUES = "ChoiceValues";
            public const string CHOICE_VALUE = "ChoiceValue";

            public const string CACHED_DISPLAY_STRING = "CachedDisplayString";
            public const string MULTI_VALUE = "MultiValue";
            public const string DEFAULT_VALUE = "Default";
            public const string REQUIRED = "Required";
            public const string FILLIN_ALLOWED = "FillInAllowed";
            public const string FILLIN_VALUE = "FillInValue";

            #endregion Constants 
        }


        #region Constructors (1)

        public SharePointChoiceValue(PropertyDescriptor recPropertyDescriptor)
        {
            if (recPropertyDescriptor == null)
                throw new ArgumentNullException("recPropertyDescriptor");
            
            m_parentProperty = recPropertyDescriptor;

            Guid id = GetChoiceGuidFromPropertyDescriptor(recPropertyDescriptor);
            m_fieldId = id;

            SPFieldConnection connection = SPFieldConnectionManager.Instance.GetConnection(id);
            if (connection != null)
                connection.ResourceLoaded += On_SPChoiceFieldConnection_FieldLoaded;
        }

        #endregion Constructors


        #region Methods (16)

        /// <summary>
        /// Overriden method that is needed so that it can be visualized in the dataGridView(Cell).
        /// </summary>
        /// <returns>Returns the ChoiceValue as a string</returns>
        public override string ToString()
        {
            return GetChoiceValueString();
        }

        /// <summary>
        /// writes the field to a given XmlWriter
        /// </summary>
        /// <param name="xWriter">The XmlWriter to write to.</param>
        public void ToXml(XmlWriter xWriter)
        {
            xWriter.WriteStartElement(XmlNames.CHOICE_FIELD_VALUE);

            if (!String.IsNullOrEmpty(m_sCachedDisplayString) || SPFieldConnectionManager.Instance.GetSPFieldStatus(m_fieldId) != SharePointResourceConnectionStatus.Valid)
                xWriter.WriteAttributeString(XmlNames.CACHED_DISPLAY_STRING, m_sCachedDisplayString);

            xWriter.WriteAttributeString(XmlNames.DEFAULT_VALUE, DefaultValue);
            xWriter.WriteAttributeString(XmlNames.REQUIRED, Required.ToString());
            xWriter.WriteAttributeString(XmlNames.MULTI_VALUE, MultiValue.ToString());
            xWriter.WriteAttributeString(XmlNames.FILLIN_ALLOWED, FillInAllowed.ToString());
            if (FillInAllowed) xWriter.WriteAttributeString(XmlNames.FILLIN_VALUE, FillInValue);
            xWriter.WriteStartElement(XmlNames.CHOICE_VALUES);
            for (int i = 0; i < Value.Length; i++)
            {
                // We don't serialize fill-in values as ChoiceValues.
                if (Value[i] != FillInValue)
                    xWriter.WriteElementString(XmlNames.CHOICE_VALUE, Value[i]);
            }

            xWriter.WriteEndElement();
            xWriter.WriteEndElement();
        }

        /// <summary>
        /// constructs updates the field from a given XmlNode
        /// </summary>
        /// <param name="node">The node containing all meta data information.</param>
        public void FromXml(XmlNode node)
        {
            if (node == null)
                return;

            XmlNode fieldNode = node.SelectSingleNode(String.Format("./{0}", XmlNames.CHOICE_FIELD_VALUE));
            if (fieldNode == null)
                return;

            XmlAttribute cachedDisplayStringAttribute = fieldNode.Attributes[XmlNames.CACHED_DISPLAY_STRING];
            m_sCachedDisplayString = cachedDisplayStringAttribute != null ? cachedDisplayStringAttribute.Value : null;

            if (FillInAllowed)
            {
                XmlAttribute fillInAttribute = fieldNode.Attributes[XmlNames.FILLIN_VALUE];
                m_fillInValue = fillInAttribute != null ? fillInAttribute.Value : null;
            }
            XmlNodeList nodeList = fieldNode.SelectNodes(String.Format("./{0}/{1}", XmlNames.CHOICE_VALUES, XmlNames.CHOICE_VALUE));
            m_offlineIds.Clear();
            m_values.Clear();
            foreach (XmlNode valueNode in nodeList)
            {
                if (valueNode.InnerText != FillInValue)
                {
                    m_offlineIds.Add(valueNode.InnerText);
                }
            }
        }

        /// <summary>
        /// Instantiates an SPFieldConnection from a given PropertyDescriptor, registers it with the SPFieldConnectionManager and returns its field id.
        /// </summary>
        /// <param name="propertyDescriptor">The PropertyDescriptor which holds the guid info of the field we are looking for.</param>
        /// <returns></returns>
        public static Guid GetChoiceGuidFromPropertyDescriptor(PropertyDescriptor propertyDescriptor)
        {
            string fieldConnectionXml = GetConfigurationValue(propertyDescriptor, CONFIG_SPCHOICE_CONNECTION);
            if (fieldConnectionXml == null)
                return Guid.Empty;

            XmlNode fieldConnectionNode = XmlUtility.StringToXmlNode(fieldConnectionXml);
            if (fieldConnectionNode == null)
                return Guid.Empty;

            SPFieldConnection spFieldConnection = new SPFieldConnection(fieldConnectionNode);
            SPFieldConnectionManager.Instance.AddConnection(spFieldConnection);
            return spFieldConnection.SpFieldId;
        }

        /// <summary>
        /// Gets the ChoiceField from a given PropertyDescriptor.
        /// </summary>
        /// <param name="propertyDescriptor">The PropertyDescriptor which holds the SharePointChoiceField metadata info.</param>
        /// <returns></returns>
        public static Brabefen.SharePoint.SPField GetChoiceFieldFromPropertyDescriptor(PropertyDescriptor propertyDescriptor)
        {
            Guid guid = GetChoiceGuidFromPropertyDescriptor(propertyDescriptor);
            if (guid == Guid.Empty)
                return null;

            return SPFieldConnectionManager.Instance.GetField(guid, true);
        }

        /// <summary>
        /// Retrieves a bool config property for the given property descriptor.
        /// </summary>
        /// <param name="propertyDescriptor"></param>
        /// <param name="configKey"></param>
        /// <returns></returns>
        public static bool GetBoolPropertyValueFromPropertyDescriptor(PropertyDescriptor propertyDescriptor, string configKey)
        {
            string configurationValue = GetConfigurationValue(propertyDescriptor, configKey);
            bool val = false;
            Boolean.TryParse(configurationValue, out val);
            return val;
        }
        
        /// <summary>
        /// Retrieves a string config property for the given property descriptor.
        /// </summary>
        /// <param name="propertyDescriptor"></param>
        /// <param name="configKey"></param>
        /// <returns></returns>
        public static string GetStringPropertyValueFromPropertyDescriptor(PropertyDescriptor propertyDescriptor, string configKey)
        {
            return GetConfigurationValue(propertyDescriptor, configKey);
        }

        /// <summary>
        /// Retrieves all choices for this field.
        /// </summary>
        public IList<string> GetAllChoices()
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(this.SpField.FieldXML.OuterXml);
            XmlNodeList nodeList = xDoc.SelectNodes("//CHOICES/CHOICE");
            return nodeList.Cast<XmlNode>().Select(choice => choice.InnerText).ToList();
        }

        /// <summary>
        /// Converts the specified value to the correct target format
        /// </summary>
        /// <param name="selectedValues">The select values.</param>
        public string ConvertToTargetFormat(string selectedValues)
        {
            if (string.IsNullOrEmpty(selectedValues))
                return string.Empty;

            string newValue = string.Empty;
            List<string> valuesOut = new List<string>();
            char[] splitter = new char[] { ';' };
            
            //Split values from existing data
            if (!string.IsNullOrEmpty(selectedValues))
            {
                List<string> existingValues = selectedValues.Split(splitter, StringSplitOptions.RemoveEmptyEntries).ToList();

                foreach (var splitVal in existingValues)
                {
                    valuesOut.Add(splitVal.Trim());
                }
            }

            //Append any filled in values to the source values
            if (MultiValue && FillInAllowed && !string.IsNullOrEmpty(FillInValue))
            {
                List<string> fillInValues = FillInValue.Split(splitter, StringSplitOptions.RemoveEmptyEntries).ToList();

                foreach (var newFillInVal in fillInValues)
                    valuesOut.Remove(newFillInVal.Trim());

                valuesOut.Add(string.Join(",", fillInValues.ToArray()));
            }

            newValue = string.Join(";#", valuesOut.ToArray());
            return newValue;
        }

        
        public object Clone()
        {
            return new SharePointChoiceValue(m_parentProperty)
            {
                m_offlineIds = new List<string>(m_offlineIds),
                m_fieldId = m_fieldId,
                m_values = new List<string>(m_values),
                m_fillInValue = m_fillInValue,
                m_sCachedDisplayString = m_sCachedDisplayString
            };
        }

        public string ToXml()
        {
            StringBuilder oSB = new StringBuilder();
            using (XmlTextWriter oWriter = new XmlTextWriter(new StringWriter(oSB)))
            {
                oWriter.WriteStartElement(XmlNames.CHOICE_VALUE);
                ToXml(oWriter);
                oWriter.WriteEndElement();
            }
            return oSB.ToString();
        }

        public void FromXml(string sXml)
        {
            if (string.IsNullOrEmpty(sXml))
                return;

            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml(sXml);
            FromXml(oDoc.DocumentElement);
        }

        public bool IsEqual(IXmlableV3 xmlable)
        {
            if (xmlable == null)
                return false;

            string thisString = this.ToXml();
            string otherString = xmlable.ToXml();
            return thisString.Equals(otherString);
        }

        public bool Equals(SharePointChoiceValue other)
        {
            if (other == null)
                return false;

            if (this.m_fieldId != other.m_fieldId)
                return false;

            int thisCount = ((this.m_values == null) ? 0 : this.m_values.Count) + ((this.m_offlineIds == null) ? 0 : this.m_offlineIds.Count);
            int otherCount = ((other.m_values == null) ? 0 : other.m_values.Count) + ((other.m_offlineIds == null) ? 0 : other.m_offlineIds.Count);
            if (thisCount != otherCount)
                return false;

            List<string> thisValues = new List<string>();
            List<string> otherValues = new List<string>();
            if (this.m_values != null)
            {
                foreach (string val in this.m_values) thisValues.Add(val);
            }
            if (this.m_offlineIds != null)
            {
                foreach (string val in this.m_offlineIds) thisValues.Add(val);
            }
            if (other.m_values != null)
            {
                foreach (string val in other.m_values) otherValues.Add(val);
            }
            if (other.m_offlineIds != null)
            {
                foreach (string val in other.m_offlineIds) otherValues.Add(val);
            }

            foreach (string val in thisValues)
            {
                if (!otherValues.Contains(val)) return false;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is SharePointChoiceValue)) return false;
            return Equals((SharePointChoiceValue)obj);
        }

        public override int GetHashCode()
        {
            List<int> allHashes = new List<int>();

            if (this.m_values != null)
            {
                foreach (string val in this.m_values) allHashes.Add(val.GetHashCode());
            }
            if (m_offlineIds != null)
            {
                foreach (string val in this.m_offlineIds) allHashes.Add(val.GetHashCode());
            }

            int totalHash = 0;
            for (int i = 0; i < allHashes.Count; ++i)
            {
                totalHash += allHashes[i];
            }

            return totalHash;
        }

        #endregion Methods


        #region Helper methods

        internal void ClearCache()
        {
            SPTermSetConnectionManager.Instance.ClearTermSet(m_fieldId);
        }

        #region Private Methods

        /// <summary>
        /// Attempts to perform live offline id conversion.
        /// </summary>
        private void SyncValues()
        {
            if (m_offlineIds.Count == 0) return;

            SPField spField;
            try
            {
                spField = SPFieldConnectionManager.Instance.GetField(m_fieldId, true);
                if (spField == null) return;
            }
            catch (SharePointResourceUnavailableException) { return; }

            IList<string> choices = GetAllChoices();

            List<string> objsToRemove = new List<string>(); // Remove after we've iterated so that we don't screw anything up.
            for (int i = 0; i < m_offlineIds.Count; ++i)
            {
                if (choices.Contains(m_offlineIds[i]))
                {
                    objsToRemove.Add(m_offlineIds[i]);
                    m_values.Add(m_offlineIds[i]);
                }
            }

            for (int i = 0; i < objsToRemove.Count; ++i)
            {
                m_offlineIds.Remove(objsToRemove[i]);
            }
        }

        /// <summary>
        /// Retrieves a display string for all enabled values in the choice.
        /// </summary>
        /// <returns></returns>
        private string GetChoiceValueString()
        {
            // first: check the cache
            if (!String.IsNullOrEmpty(m_sCachedDisplayString))
                return m_sCachedDisplayString;

            SPFieldConnection connection = SPFieldConnectionManager.Instance.GetConnection(m_fieldId);
            if (connection == null)
                return String.Empty;

            // if this connection is refreshing, we may have set an incorrect m_sCachedDisplayString
            // so until we get more a robust caching solution, we will just search until its done refreshing
            const int iMaxSearchTime = 10000;
            const int iSearchPause = 200;
            for (int i = 0; i < (iMaxSearchTime / iSearchPause) && connection.ConnectionStatus == SharePointResourceConnectionStatus.Checking; ++i)
            {
                Thread.Sleep(iSearchPause);
            }

            if (SpField == null)
                return null;

            string value = String.Empty;
            for (int i = 0; i < this.Value.Length; i++)
            {
                string val = this.Value[i];
                IList<string> choices = GetAllChoices();

                // if the value still exists among our list of active choices
                // or if the fill-in is allowed and the value is the fill-in value
                if (choices.Contains(val) || FillInAllowed && val == FillInValue)
                {
                    if (value != String.Empty)
                    {
                        value += "; ";
                    }

                    value += val;
                }

                if (!MultiValue)
                    break;
            }
            if (value == String.Empty && Required)
                value = DefaultValue;

            m_sCachedDisplayString = value;
            return m_sCachedDisplayString;
        }

        private static string GetConfigurationValue(PropertyDescriptor pd, string sConfigurationKey)
        {
            if (pd is RecordPropertyDescriptor)
            {
                return ((RecordPropertyDescriptor)pd).Configuration[sConfigurationKey];
            }
            else if (pd is NodePropertyDescriptor)
            {
                return ((NodePropertyDescriptor)pd).GetConfigurationValue(sConfigurationKey);
            }
            else
            {
                return null;
            }
        }

        #endregion Private Methods

        #endregion Helper methods

        #region Event Handlers

        private void On_SPChoiceFieldConnection_FieldLoaded(object sender, EventArgs args)
        {
            // fire event to notify listeners that this object is done loading
            if (FinishedLoading != null)
                FinishedLoading(this, new EventArgs());
        }

        #endregion Event Handlers

        #region IComparable<ISmartDataType>, IEquatable<ISmartDataType> Members

        /// <summary>
        /// Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.
        /// </summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns>
        /// A value that indicates the relative order of the objects being compared. The return value has these meanings: Value Meaning Less than zero This instance precedes <paramref name="obj"/> in the sort order. Zero This instance occurs in the same position in the sort order as <paramref name="obj"/>. Greater than zero This instance follows <paramref name="obj"/> in the sort order. 
        /// </returns>
        public int CompareTo(object obj)
        {
            // casting failed.  This shouldnt happen, but... just in case
            SharePointChoiceValue other = obj as SharePointChoiceValue;
            if (other == null)
                return 1;

            return this.CompareTo(other);
        }

        /// <summary>
        /// Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.
        /// </summary>
        /// <param name="other">An object to compare with this instance.</param>
        /// <returns>A value that indicates the relative order of the objects being compared. The return value has these meanings: Value Meaning Less than zero This instance precedes <paramref name="other"/> in the sort order. Zero This instance occurs in the same position in the sort order as <paramref name="other"/>. Greater than zero This instance follows <paramref name="other"/> in the sort order.</returns>
        public int CompareTo(SharePointChoiceValue other)
        {
            // Other value is null or failed the cast
            // This object is greater than other
            if (other == null) return 1;

            string[] v1 = this.Value;
            string[] v2 = other.Value;
            string s1, s2;

            // Search until we reach the end of either or a difference
            int i = 0;
            for (; i < v1.Length && i < v2.Length; i++)
            {
                s1 = v1[i];
                s2 = v2[i];

                if (s1.CompareTo(s2) != 0)
                    return s1.CompareTo(s2);
            }

            // Reached end of this first
            if (v1.Length > i)
                return 1;

            // Reached end of other first
            if (v2.Length > i)
                return -1;

            // All initial values are equal
            return 0;
        }

        /// <summary>
        /// Serializes this instance into an xml string.
        /// </summary>
        /// <returns>Xml string representing the instance</returns>
        public string Serialize()
        {
            return this.ToXml();
        }

        /// <summary>
        /// Deserializes an xml string and sets the value of this instance.
        /// </summary>
        /// <param name="sSerializedValue">Xml string representing an instance of this class</param>
        public void Deserialize(string sSerializedValue)
        {
            FromXml(sSerializedValue);
        }

        /// <summary>
        /// Serializes this instance into a string that will be displayed to the user in applications like Excel
        /// </summary>
        /// <param name="isExcelFile">Is this data being edited by Microsoft Excel</param>
        /// <returns>A string</returns>
        public string SerializeToUserFriendlyString(bool isExcelFile)
        {
            //Fill in values
            string[] values = Value;
            string val = string.Empty;

            // name is not multivalue, return the only filled value
            if (!MultiValue && values.Length >= 1)
                val = values[0];

            // otherwise return all values in a semicolon delimited string
            else if (MultiValue)
            {
                for (int i = 0; i < values.Length; i++)
                    val += string.Format("{0};", values[i]);
            }

            return val;

        }

        /// <summary>
        /// Sets the value of this instance by parsing a string provided by the user.
        /// </summary>
        /// <param name="val">A string provided by the user</param>
        public void DeserializeFromUserFriendlyString(string val)
        {
            //Split the value into a list of names.
            string[] vals = val.Split(new char[] { ';' });
            List<string> valsList = new List<string>();
            for (int i = 0; i < vals.Length; i++)
            {
                if (!String.IsNullOrEmpty(vals[i]))
                    valsList.Add(vals[i]);
            }
            this.Value = valsList.ToArray();
        }

        #endregion IComparable<ISmartDataType> Members

        #region IComparable<ISmartDataType>, IEquatable<ISmartDataType> Members

        public int CompareTo(ISmartDataType other)
        {
            SharePointChoiceValue smartType = other as SharePointChoiceValue;
            if (smartType == null)
                return 1;

            return this.CompareTo(smartType);
        }

        public bool Equals(ISmartDataType other)
        {
            SharePointChoiceValue smartType = other as SharePointChoiceValue;
            if (smartType == null)
                return false;

            return Equals(smartType);
        }

        /// <summary>
        /// gets the possible values for the SharePointChoiceValue data type.
        /// </summary>
        /// <param name="val">The val.</param>
        /// <returns></returns>
        public List<string> RetrievePossibleValues(object val)
        {
            SPFieldConnection connection = SPFieldConnectionManager.Instance.GetConnection(m_fieldId, true);
            if (connection != null)
            {
                IList<string> sChoices = GetAllChoices();
                if (sChoices != null)
                {
                    return sChoices.ToList();
                }
            }
            return null;
        }
        #endregion IComparable<ISmartDataType> Members

    }
    #endregion SharePointChoiceFieldValue
}
