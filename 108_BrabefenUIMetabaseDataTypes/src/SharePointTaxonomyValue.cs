using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Text;
using System.Xml;
using Brabefen.Metabase;
using Brabefen.Metabase.Interfaces;
using Brabefen.SharePoint.Taxonomy;
using Brabefen.Utilities;
using Brabefen.Metabase.DataTypes;
using System.IO;
using Brabefen.DataStructures.Generic;
using Brabefen.UI.Metabase.DataTypes.Widgets;
using Brabefen.Explorer;
using System.Threading;

namespace Brabefen.UI.Metabase.DataTypes
{
    /// <summary>
    /// Data type class that stores a collection of SharePoint terms from SPTermSet.
    /// </summary>
    [DisplayName("SharePoint Taxonomy")]
    [Editor(typeof(SharePointTaxonomyValueUITypeEditor), typeof(UITypeEditor))]
    [TypeConverter(typeof(SharePointDataValueTypeConverter))]
    [SmartDataTypeConfigurationDialog(typeof(SharePointTaxonomyValueConnectionDialog))]
    [SmartDataTypeDataGridViewCellType(typeof(DataGridViewTaxonomyCell))]
    public class SharePointTaxonomyValue : ISmartDataType, IMetabaseDataType, IComparable<ISmartDataType>, IEquatable<ISmartDataType>, ICloneable, IXmlableV3, IComparable<SharePointTaxonomyValue>, IComparable, IEquatable<SharePointTaxonomyValue>, IAsyncLoadingObject
    {
        #region XML Names

        private class XmlNames
        {
            public const string TAXONOMY_VALUE = "SharePointTaxonomyValue";

            public const string TERM_SET_CONNECTION = "TermSetConnection";
            public const string TERM_IDS = "TermIDs";
            public const string TERM_ID = "TermID";
            public const string CACHED_DISPLAY_STRING = "CachedDisplayString";
            public const string MULTI_VALUE = "MultiValue";
        }

        #endregion

        #region Configuration strings

        internal const string CONFIG_TAXONOMY_CONNECTION = "TaxonomyConnection";
        internal const string CONFIG_MULTIVALUE = "MultiValue";

        #endregion

        #region IAsyncLoadingObject Members

        /// <summary>
        /// An event that is fired when this SharePointTaxonomyValue is done loading its data.
        /// </summary>
        public event EventHandler FinishedLoading;

        #endregion

        #region Private members

        private readonly PropertyDescriptor m_parentProperty;
        private List<string> m_offlineIds = new List<string>();
        private Guid m_termSetId = Guid.Empty;
        private List<SPTerm> m_values = new List<SPTerm>();
        private string m_sCachedDisplayString;

        #endregion

        #region Properties

        private string[] TermIDs
        {
            get
            {
                List<string> ids = new List<string>();
                for (int i = 0; i < m_values.Count; i++)
                {
                    ids.Add(m_values[i].Id.ToString());
                }
                for (int i = 0; i < m_offlineIds.Count; i++)
                {
                    ids.Add(m_offlineIds[i]);
                }
                return ids.ToArray();
            }
            set
            {
                m_sCachedDisplayString = null;
                m_offlineIds.Clear();
                m_offlineIds.AddRange(value);
                this.SyncValues();
                m_sCachedDisplayString = null;
            }
        }

        /// <summary>
        /// The term value IDs. Use this instead of Value when it is inconvenient to load the values from SharePoint.
        /// </summary>
        public Guid[] ValueIDs
        {
            get
            {
                List<Guid> ids = new List<Guid>();
                foreach (string idString in m_offlineIds)
                {
                    Guid termID = new Guid(idString);
                    if (!ids.Contains(termID))
                    {
                        ids.Add(termID);
                    }
                }
                foreach (SPTerm val in this.m_values)
                {
                    if (val != null && !ids.Contains(val.Id))
                    {
                        ids.Add(val.Id);
                    }
                }
                return ids.ToArray();
            }
            set
            {
                m_offlineIds.Clear();
                m_values.Clear();
                m_sCachedDisplayString = null;
                foreach (Guid guid in value)
                {
                    m_offlineIds.Add(guid.ToString());
                }
            }
        }

        /// <summary>
        /// The term value.
        /// </summary>
        public SPTerm[] Value
        {
            get
            {
                this.SyncValues();
                if (!this.MultiValue && m_values.Count > 1)
                {
                    return new SPTerm[] { m_values[0] };
                }
                return m_values.ToArray();
            }
            set
            {
                if (!this.MultiValue && value.Length > 1)
                {
                    throw new FormatException("This SharePointTaxonomyValue does not support multiple terms.");
                }
                m_sCachedDisplayString = null;
                // Stored ids that resolve to terms are synced first, so that the new terms replace them;
                // ids that can't be resolved (term set offline, term missing) are kept.
                this.SyncValues();
                m_values.Clear();
                m_values.AddRange(value);
            }
        }

        /// <summary>
        /// The <see cref="SPTermSet"/> that this value uses.
        /// </summary>
        public SPTermSet TermSet
        {
            get
            {
                return SPTermSetConnectionManager.Instance.GetTermSet(m_termSetId);
            }
        }

        /// <summary>
        /// Gets the ID Guid for the term set this value uses.
        /// </summary>
        public Guid TermSetID
        {
            get
            {
                return this.m_termSetId;
            }
        }


        /// <summary>
        /// Gets whether or not this value supports having more than one term.
        /// </summary>
        public bool MultiValue
        {
            get
            {
                bool bMultiValue;
                GetTermSetInformationFromPropertyDescriptor(m_parentProperty, out bMultiValue);
                return bMultiValue;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Creates a new SharePointTaxonomyValue.
        /// </summary>
        /// <param name="recPropertyDescriptor">The object which contains the declaring type. This is used in order to locate the configured term set information.</param>
        public SharePointTaxonomyValue(PropertyDescriptor recPropertyDescriptor)
        {
            if (recPropertyDescriptor == null)
            {
                throw new ArgumentNullException("recPropertyDescriptor");
            }
            m_parentProperty = recPropertyDescriptor;
            Guid termSetId;
            GetTermSetInformationFromPropertyDescriptor(recPropertyDescriptor, out termSetId);
            m_termSetId = termSetId;
            SPTermSetConnection connection = SPTermSetConnectionManager.Instance.GetConnection(termSetId);
            if (connection != null)
            {
                connection.ResourceLoaded += new EventHandler(On_SPTermSetConnection_TermSetLoaded);
            }
        }

        #endregion

        #region Private methods

        private void On_SPTermSetConnection_TermSetLoaded(object sender, EventArgs args)
        {
            if (FinishedLoading != null)
            {
                FinishedLoading(this, new EventArgs());
            }
        }

        private void SyncValues()
        {
            if (m_offlineIds.Count == 0)
            {
                return;
            }
            try
            {
                if (SPTermSetConnectionManager.Instance.GetTermSet(m_termSetId, true) == null)
                {
                    return;
                }
            }
            catch (SharePointResourceUnavailableException)
            {
                return;
            }
            SPTermCollection allTerms = this.TermSet.GetAllTerms();
            List<string> syncedOfflineIds = new List<string>();
            for (int i = 0; i < m_offlineIds.Count; i++)
            {
                SPTerm value = allTerms[new Guid(m_offlineIds[i])];
                if (value != null)
                {
                    syncedOfflineIds.Add(m_offlineIds[i]);
                    m_values.Add(value);
                }
            }
            for (int i = 0; i < syncedOfflineIds.Count; i++)
            {
                m_offlineIds.Remove(syncedOfflineIds[i]);
            }
        }

        private string GetTermString()
        {
            if (!String.IsNullOrEmpty(m_sCachedDisplayString))
            {
                return m_sCachedDisplayString;
            }
            SPTermSetConnection termSetConnection = SPTermSetConnectionManager.Instance.GetConnection(m_termSetId);
            if (termSetConnection == null)
            {
                return String.Empty;
            }
            int MAX_WAIT_TIME = 10000;
            int LOOP_TIME = 200;
            for (int i = 0; i < MAX_WAIT_TIME / LOOP_TIME && termSetConnection.ConnectionStatus == SharePointResourceConnectionStatus.Checking; i++)
            {
                Thread.Sleep(LOOP_TIME);
            }
            if (this.TermSet == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < this.TermIDs.Length; i++)
            {
                Guid guid = new Guid(this.TermIDs[i]);
                SPTerm term = this.TermSet.GetAllTerms()[guid];
                if (term != null)
                {
                    if (i > 0)
                    {
                        sb.Append("; ");
                    }
                    sb.Append(term.Name);
                }
                if (!this.MultiValue)
                {
                    break;
                }
            }

            m_sCachedDisplayString = sb.ToString();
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
            return null;
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Gets the term set specific information from the given PropertyDescriptor object.
        /// </summary>
        /// <param name="propertyDescriptor">The property descriptor to get the term set information from.</param>
        /// <param name="termSetId">The ID of the term set that is configured on the given PropertyDescriptor.</param>
        public static void GetTermSetInformationFromPropertyDescriptor(PropertyDescriptor propertyDescriptor, out Guid termSetId)
        {
            termSetId = Guid.Empty;
            string sTermSetConnectionXML = GetConfigurationValue(propertyDescriptor, CONFIG_TAXONOMY_CONNECTION);
            if (sTermSetConnectionXML == null)
            {
                return;
            }
            XmlNode xTermSetConnection = XmlUtility.StringToXmlNode(sTermSetConnectionXML);
            if (xTermSetConnection == null)
            {
                return;
            }
            SPTermSetConnection connection = new SPTermSetConnection(xTermSetConnection);
            SPTermSetConnectionManager.Instance.AddConnection(connection);
            termSetId = connection.TermSetID;
        }

        /// <summary>
        /// Gets the term set specific information from the given PropertyDescriptor object.
        /// </summary>
        /// <param name="propertyDescriptor">The property descriptor to get the term set information from.</param>
        /// <param name="termSet">The <see cref="SPTermSet"/> that is configured on the given PropertyDescriptor.</param>
        public static void GetTermSetInformationFromPropertyDescriptor(PropertyDescriptor propertyDescriptor, out SPTermSet termSet)
        {
            termSet = null;
            Guid termSetId;
            GetTermSetInformationFromPropertyDescriptor(propertyDescriptor, out termSetId);
            if (termSetId == System.Guid.Empty)
            {
                return;
            }
            termSet = SPTermSetConnectionManager.Instance.GetTermSet(termSetId, true);
        }

        /// <summary>
        /// Gets the term set specific information from the given PropertyDescriptor object.
        /// </summary>
        /// <param name="propertyDescriptor">The property descriptor that specifies the term set information.</param>
        /// <param name="bMultiValue">Whether or not the fields using this property descriptor should allow more than one term.</param>
        public static void GetTermSetInformationFromPropertyDescriptor(PropertyDescriptor propertyDescriptor, out bool bMultiValue)
        {
            string sMultiValue = GetConfigurationValue(propertyDescriptor, CONFIG_MULTIVALUE);
            Boolean.TryParse(sMultiValue, out bMultiValue);
        }

        /// <summary>
        /// Gets the term set specific information from the given PropertyDescriptor object.
        /// </summary>
        /// <param name="propertyDescriptor">The property descriptor to get the term set information from.</param>
        /// <param name="bMultiValue">Whether or not the fields using this property descriptor should allow more than one term.</param>
        /// <param name="termSetId">The ID of the term set that is configured on the given PropertyDescriptor.</param>
        public static void GetTermSetInformationFromPropertyDescriptor(PropertyDescriptor propertyDescriptor, out bool bMultiValue, out Guid termSetId)
        {
            GetTermSetInformationFromPropertyDescriptor(propertyDescriptor, out bMultiValue);
            GetTermSetInformationFromPropertyDescriptor(propertyDescriptor, out termSetId);
        }

        /// <summary>
        /// Gets the term set specific information from the given PropertyDescriptor object.
        /// </summary>
        /// <param name="propertyDescriptor">The property descriptor to get the term set information from.</param>
        /// <param name="bMultiValue">Whether or not the fields using this property descriptor should allow more than one term.</param>
        /// <param name="termSet">The <see cref="SPTermSet"/> that is configured on the given PropertyDescriptor.</param>
        public static void GetTermSetInformationFromPropertyDescriptor(PropertyDescriptor propertyDescriptor, out bool bMultiValue, out SPTermSet termSet)
        {
            GetTermSetInformationFromPropertyDescriptor(propertyDescriptor, out bMultiValue);
            GetTermSetInformationFromPropertyDescriptor(propertyDescriptor, out termSet);
        }
        #endregion

        #region Overriden methods

        /// <summary>
        /// Clears the term set of is cached data.
        /// </summary>
        internal void ClearCache()
        {
            try
            {
                if (TermSet != null)
                {
                    this.TermSet.FetchData(false);
                }
            }
            catch (SharePointResourceUnavailableException)
            {
                // This speculatively pre-loads the data - if it throws the exception, just move on.
            }
            SPTermSetConnectionManager.Instance.ClearTermSet(m_termSetId);
        }

        /// <summary>
        /// Formats this data as XML.
        /// </summary>
        /// <param name="xWriter">The XmlWriter to output XML to.</param>
        public void ToXml(XmlWriter xWriter)
        {
            xWriter.WriteStartElement(XmlNames.TAXONOMY_VALUE);          
            
            if (m_sCachedDisplayString != null || SPTermSetConnectionManager.Instance.GetTermSetStatus(m_termSetId) != SharePointResourceConnectionStatus.Valid)
            {
                xWriter.WriteAttributeString(XmlNames.CACHED_DISPLAY_STRING, m_sCachedDisplayString);
            }
            xWriter.WriteAttributeString(XmlNames.MULTI_VALUE, this.MultiValue.ToString());
            xWriter.WriteStartElement(XmlNames.TERM_IDS);
            for (int i = 0; i < TermIDs.Length; i++)
            {
                xWriter.WriteElementString(XmlNames.TERM_ID, TermIDs[i]);
            }
            xWriter.WriteEndElement();
            xWriter.WriteEndElement();
        }

        /// <summary>
        /// Loads data from XML.
        /// </summary>
        /// <param name="node">The XmlNode containing this objects data.</param>
        public void FromXml(XmlNode node)
        {
            if (node == null)
            {
                return;
            }
            XmlNode xSPDataValue = node.SelectSingleNode(String.Format("./{0}", XmlNames.TAXONOMY_VALUE));
            if (xSPDataValue == null)
            {
                return;
            }
            XmlAttribute xCachedDisplayString = xSPDataValue.Attributes[XmlNames.CACHED_DISPLAY_STRING];
            m_sCachedDisplayString = xCachedDisplayString != null ? xCachedDisplayString.Value : null;
            XmlNodeList ndIds = xSPDataValue.SelectNodes(String.Format("./{0}/{1}", XmlNames.TERM_IDS, XmlNames.TERM_ID));
            m_offlineIds.Clear();
            m_values.Clear();
            foreach (XmlNode ndTermID in ndIds)
            {
                m_offlineIds.Add(ndTermID.InnerText);
            }
        }
        #endregion

        #region ISmartDataType Members

        /// <summary>
        /// Gets the string representation of the selected terms.
        /// </summary>
        /// <returns>The string representation of the selected terms.</returns>
        public override string ToString()
        {
            return this.GetTermString();
        }
        #endregion

        #region ICloneable Members

        /// <summary>
        /// Creates a new SharePointTaxonomyValue with the same data as this SharePointTaxonomyValue.
        /// </summary>
        /// <returns>A new SharePointTaxonomyValue with the same data as this SharePointTaxonomyValue.</returns>
        public object Clone()
        {
            return new SharePointTaxonomyValue(m_parentProperty)
            {
                m_offlineIds = new List<string>(this.m_offlineIds),
                m_termSetId = m_termSetId,
                m_values = new List<SPTerm>(this.m_values),
                m_sCachedDisplayString = this.m_sCachedDisplayString
            };
        }

        #endregion

        #region IXmlableV2 Members

        /// <summary>
        /// Converts this object to an XML string.
        /// </summary>
        /// <returns>An XML string that represents this object.</returns>
        public string ToXml()
        {
            StringBuilder stringBuilder = new StringBuilder();
            using (XmlTextWriter writer = new XmlTextWriter(new StringWriter(stringBuilder)))
            {
                writer.WriteStartElement(XmlNames.TAXONOMY_VALUE);
                ToXml(writer);
                writer.WriteEndElement();
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Populates this object's data from the given xml string.
        /// </summary>
        /// <param name="sXml">The xml string to populate this object's data from.</param>
        public void FromXml(string sXml)
        {
            if (String.IsNullOrEmpty(sXml))
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sXml);
            this.FromXml(doc.DocumentElement);
        }

        #endregion

        #region IEquatable<SharePointTaxonomyValue> Members

        /// <summary>
        /// Returns whether or not this SharePointTaxonomyValue is equal to another.
        /// </summary>
        /// <param name="other">The other SharePointTaxonomyValue to compare against.</param>
        /// <returns>Whether or not this SharePointTaxonomyValue is equal to another.</returns>
        public bool Equals(SharePointTaxonomyValue other)
        {
            if (other == null)
            {
                return false;
            }
            if (m_termSetId != other.m_termSetId)
            {
                return false;
            }
            int count = m_values == null ? 0 : m_values.Count;
            int offlineCount = m_offlineIds == null ? 0 : m_offlineIds.Count;
            int otherCount = other.m_values == null ? 0 : other.m_values.Count;
            int otherOfflineCount = other.m_offlineIds == null ? 0 : other.m_offlineIds.Count;
            if (count + offlineCount != otherCount + otherOfflineCount)
            {
                return false;
            }
            List<Guid> ids = new List<Guid>();
            List<Guid> otherIds = new List<Guid>();
            if (m_values != null)
            {
                foreach (SPTerm val in m_values)
                {
                    ids.Add(val.Id);
                }
            }
            if (m_offlineIds != null)
            {
                foreach (string idString in m_offlineIds)
                {
                    ids.Add(new Guid(idString));
                }
            }

            if (other.m_values != null)
            {
                foreach (SPTerm val in other.m_values)
                {
                    otherIds.Add(val.Id);
                }
            }
            if (other.m_offlineIds != null)
            {
                foreach (string idString in other.m_offlineIds)
                {
                    otherIds.Add(new Guid(idString));
                }
            }
            foreach (Guid id in ids)
            {
                if (!otherIds.Contains(id))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns whether or not this SharePointTaxonomyValue is equal to the given object.
        /// </summary>
        /// <param name="obj">The object to compare against.</param>
        /// <returns>Whether or not this SharePointTaxonomyValue is equal to the given object.</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is SharePointTaxonomyValue))
            {
                return false;
            }
            return this.Equals((SharePointTaxonomyValue)obj);
        }

        /// <summary>
        /// Gets a hash code built from the term IDs of this SharePointTaxonomyValue.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            List<int> hashCodes = new List<int>();
            if (m_values != null)
            {
                foreach (SPTerm val in m_values)
                {
                    hashCodes.Add(val.Id.GetHashCode());
                }
            }
            if (m_offlineIds != null)
            {
                foreach (string idString in m_offlineIds)
                {
                    hashCodes.Add(new Guid(idString).GetHashCode());
                }
            }
            int hash = 0;
            for (int i = 0; i < hashCodes.Count; i++)
            {
                hash += hashCodes[i];
            }
            return hash;
        }

        #endregion

        #region IXmlable Members

        /// <summary>
        /// Determines if this SharePointTaxonomyValue is equal to another.
        /// </summary>
        /// <param name="xmlable">The IXmlable to compare against.</param>
        /// <returns>Whether or not this SharePointTaxonomyValue is equal to another.</returns>
        public bool IsEqual(IXmlableV3 xmlable)
        {
            if (xmlable == null)
            {
                return false;
            }
            string xThis = this.ToXml();
            string xThat = xmlable.ToXml();
            return xThis.Equals(xThat);
        }

        #endregion

        #region IComparable

        /// <summary>
        /// Compares this SharePointTaxonomyValue to another object.
        /// </summary>
        /// <param name="obj">An object to compare this SharePointTaxonomyValue to.</param>
        /// <returns>An int representing whether or not the given object is less than, greater than, or equal to this SharePointTaxonomyValue.</returns>
        public int CompareTo(object obj)
        {
            SharePointTaxonomyValue val = obj as SharePointTaxonomyValue;
            if (val == null)
            {
                return 1;
            }
            return this.CompareTo(val);
        }

        /// <summary>
        /// Compares this SharePointTaxonomyValue to another.
        /// </summary>
        /// <param name="other">A SharePointTaxonomyValue to compare this SharePointTaxonomyValue to.</param>
        /// <returns>An int representing whether or not the given SharePointTaxonomyValue is less than, greater than, or equal to this SharePointTaxonomyValue.</returns>
        public int CompareTo(SharePointTaxonomyValue other)
        {
            if (other == null)
            {
                return 1;
            }
            SPTerm[] thisTerms = this.Value;
            SPTerm[] otherTerms = other.Value;

            int i;
            for (i = 0; i < thisTerms.Length && i < otherTerms.Length; i++)
            {
                SPTerm thisTerm = thisTerms[i];
                SPTerm otherTerm = otherTerms[i];
                string thisTermName = thisTerm.Name;
                string otherTermName = otherTerm.Name;
                if (thisTermName.CompareTo(otherTermName) != 0)
                {
                    return thisTermName.CompareTo(otherTermName);
                }
            }
            if (thisTerms.Length > i)
            {
                return 1;
            }
            if (otherTerms.Length > i)
            {
                return -1;
            }
            return 0;
        }

        #endregion

        #region ISmartDataType Members

        /// <summary>
        /// Returns the current selected Taxonomy data in a serialized string.
        /// </summary>
        /// <returns></returns>
        public string Serialize()
        {
            return this.ToXml();
        }

        /// <summary>
        /// Sets the current selected Taxonomy data from the given serialized string.
        /// </summary>
        /// <param name="sSerializedValue"></param>
        public void Deserialize(string sSerializedValue)
        {
            this.FromXml(sSerializedValue);
        }

        /// <summary>
        /// Returns the current data in a user friendly format.
        /// It HAS to be a string to work successfully in our metabase system.
        /// </summary>
        /// <param name="isExcelFile">Whether the serialized value will end up in an Excel file.</param>
        /// <returns></returns>
        public string SerializeToUserFriendlyString(bool isExcelFile)
        {
            SPTerm[] spTerms = this.Value;
            string val = string.Empty;

            if (!this.MultiValue && spTerms.Length >= 1)
            {
                if (isExcelFile)
                {
                    val = GetTermHierarchy(spTerms[0]);
                }
                else
                {
                    val = string.Format("{0}|{1}", spTerms[0].Name, spTerms[0].Id);
                }
            }
            else if (this.MultiValue)
            {
                for (int i = 0; i < spTerms.Length; i++)
                {
                    if (isExcelFile)
                    {
                        val += string.Format("{0};", GetTermHierarchy(spTerms[i]));
                    }
                    else
                    {
                        val += string.Format("{0}|{1};", spTerms[i].Name, spTerms[i].Id);
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// Sets the current data from the user friendly string.
        /// It HAS to be a string to work successfully in our metabase system.
        /// </summary>
        /// <param name="val"></param>
        public void DeserializeFromUserFriendlyString(string val)
        {
            string[] spTerms = val.Split(';');
            List<Guid> result = new List<Guid>();

            for (int i = 0; i < spTerms.Length; i++)
            {
                if (!String.IsNullOrEmpty(spTerms[i]))
                {
                    string[] keyValue = spTerms[i].Split('|');
                    if (keyValue.Length >= 2)
                    {
                        string name = keyValue[0];
                        string guid = keyValue[1];
                        Guid id = new Guid(guid);
                        result.Add(id);
                    }                   
                }                
            }

            this.ValueIDs = result.ToArray();
        }

        /// <summary>
        /// Compares to other SharePointTaxonomyValue.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(ISmartDataType other)
        {
            SharePointTaxonomyValue val = other as SharePointTaxonomyValue;
            if (val == null)
            {
                return 1;
            }
            return this.CompareTo(val);
        }

        /// <summary>
        /// Checks if this instance is equals to other object.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(ISmartDataType other)
        {
            SharePointTaxonomyValue val = other as SharePointTaxonomyValue;
            if (val == null)
            {
                return false;
            }

            return this.Equals(val);
        }

        /// <summary>
        /// Constructs a list with all the accessible values in the current TermSet.
        /// </summary>
        /// <param name="val"></param>
        /// <returns>A list with the possible values.</returns>
        public List<string> RetrievePossibleValues(object val)
        {
            List<string> result = new List<string>();
            SharePointTaxonomyValue taxonomyVal = val as SharePointTaxonomyValue;

            // the Taxonomy SmartDataType just got instantiated, but the related term store has not been added to the application yet
            if (taxonomyVal != null)
            {
                if (taxonomyVal.TermSet == null)
                {
                    SPTermSetConnectionManager.Instance.GetTermSet(taxonomyVal.TermSetID, true);
                }

                SPTermCollection termCollection = taxonomyVal.TermSet.GetAllTerms();
                SPTerm[] spTermsArray = termCollection.ToArray();
                Array.Reverse(spTermsArray);

                for (int i = 0; i < spTermsArray.Length; i++)
                {
                    SPTerm spTerm = spTermsArray[i];
                    string spTermHierarchy = GetTermHierarchy(spTerm);
                    string spTermAndHierarchy = spTermHierarchy + "|" + spTerm.Id;
                    result.Add(spTermAndHierarchy);
                }
            }
            
            return result;
        }

        private string GetTermHierarchy(SPTerm currentTerm)
        {
            string termName = currentTerm.Name;

            SPTerm parentTerm = currentTerm.Parent;
            while (parentTerm != null)
            {
                termName = parentTerm.Name + ">" + termName;
                parentTerm = parentTerm.Parent;
            }

            return termName;
        }

        #endregion
    }
}
