/*
 * Stores a pointer to a SharePoint choice or lookup column that can be saved and reloaded: a
 * connection string, the URL of the web or list that holds the column, and the column's id. It is
 * built either from a live field and connection or from XML written by ToXML. That XML keeps the
 * URL and id as attributes and the connection string as element text. FetchData first reuses a
 * matching connection from Settings.ActiveConnections, or else builds one from the stored string.
 * It then finds the column under the node at the URL, sets ConnectionStatus and fires
 * FireResourceLoaded whether it succeeds or fails. IsRefreshed watches the connection's refresh
 * timestamp and fetches again when it changes.
 */
using System;
using System.IO;
using System.Xml;
using Brabefen.Data;
using Brabefen.Utilities;
using Brabefen.Explorer;
using Brabefen.SharePoint;

namespace Brabefen.UI.Metabase.DataTypes
{
    internal class SPFieldConnection : SharePointResourceConnection<SPField>, IXmlable
    {
        #region Fields (7)

        /// <summary>
        /// Connection string, also used as the key when CheckActiveConnections matches active
        /// connections by exact string equality.
        /// </summary>
        private string _sConnectionXml;
        private SPConnection _spConnection;
        private Guid _spFieldId = Guid.Empty;
        /// <summary>
        /// LastRefreshTimestamp as last seen by this object; IsRefreshed compares the live value
        /// against it.
        /// </summary>
        private DateTime _saveLastRefreshTimestamp;
        private string _nodeUrl;
        private SPField _spField;
        private SPWeb _spWeb;

        #endregion Fields


        #region Properties (5)

        public SPConnection SpConnection
        {
            get
            {
                return _spConnection;
            }
        }

        public string NodeUrl
        {
            get
            {
                return _nodeUrl;
            }
        }

        public Guid SpFieldId
        {
            get
            {
                return _spFieldId;
            }
        }

        public SPField SpField
        {
            get
            {
                return _spField;
            }
        }

        public SPWeb SpWeb
        {
            get
            {
                return _spWeb;
            }
        }

        #endregion Properties


        #region Constructors (2)

        /// <summary>
        /// Leaves _spConnection, _spField and _spWeb null until FetchData runs; a missing attribute
        /// leaves _nodeUrl null or _spFieldId at Guid.Empty.
        /// </summary>
        public SPFieldConnection(XmlNode nodeConnection)
        {
            if (nodeConnection == null)
            {
                throw new ArgumentNullException("nodeConnection");
            }
            FromXML(nodeConnection);
        }
        /// <summary>
        /// Constructor with required fields
        /// </summary>
        public SPFieldConnection(SPField spField, SPConnection connection, string nodeUrl)
        {
            if (spField == null)
            {
                throw new ArgumentNullException("spField");
            }
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            if (nodeUrl == null)
            {
                throw new ArgumentNullException("nodeUrl");
            }
            _spConnection = connection;
            // Snapshot taken so IsRefreshed reports only refreshes that happen after construction.
            _saveLastRefreshTimestamp = connection.LastRefreshTimestamp;
			_sConnectionXml = connection.ConnectionString;
            _nodeUrl = nodeUrl;
            _spField = spField;
            _spFieldId = spField.ID;
        }

        #endregion Constructors


        #region Methods (7)

        // Public Methods (5) 

        /// <summary>
        /// Checks whether the connection has been refreshed and reloads the field if so
        /// </summary>
        public bool IsRefreshed()
        {
            // Only a Valid connection is checked; any other status returns false without fetching.
            if (ConnectionStatus == SharePointResourceConnectionStatus.Valid)
            {
                // Rebinding first means the timestamp read belongs to whichever active connection
                // now has the same connection string, which may be a different object.
                CheckActiveConnections();

                if (_spConnection.LastRefreshTimestamp != _saveLastRefreshTimestamp)
                {
                    // Updated before FetchData runs, so even if the fetch fails, the next call
                    // returns false unless another refresh happens.
                    _saveLastRefreshTimestamp = _spConnection.LastRefreshTimestamp;
                    FetchData();
                    return true;
                }
            }

            return false;
        }

        public string ToXML()
        {
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
            ToXML(xmlTextWriter);

            return stringWriter.ToString();
        }

        public void ToXML(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(XmlNames.SP_CONNECTION);
            xmlWriter.WriteAttributeString(XmlNames.NODE_URL, NodeUrl);
            xmlWriter.WriteAttributeString(XmlNames.SP_FIELD_ID, _spFieldId.ToString());
            // Written as escaped text content; FromXML reads it back through InnerText.
            xmlWriter.WriteString(_sConnectionXml);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Retrieve and set configuration information via xml
        /// </summary>
        /// <param name="sXml">xml to deserialize</param>
        public void FromXML(string sXml)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(sXml);
            FromXML(xmlDoc.DocumentElement);
        }

        /// <summary>
        /// Retrieve and set configuration information via an Xml node
        /// </summary>
        /// <param name="xmlNode">Node of the xml document to set configuration from</param>
        public void FromXML(XmlNode xmlNode)
        {
            if (xmlNode == null)
            {
                return;
            }
            // InnerText joins all text under the node; for the element ToXML writes, that is just
            // the connection string.
            _sConnectionXml = xmlNode.InnerText;
            XmlAttribute nodeUrlAttribute = xmlNode.Attributes[XmlNames.NODE_URL];
            if (nodeUrlAttribute != null)
            {
                _nodeUrl = nodeUrlAttribute.Value;
            }
            XmlAttribute spFieldIdAttribute = xmlNode.Attributes[XmlNames.SP_FIELD_ID];
            if (spFieldIdAttribute != null)
            {
                // A malformed id makes the Guid constructor throw a FormatException, which escapes
                // FromXML and the XML constructor.
                _spFieldId = new Guid(spFieldIdAttribute.Value);
            }
        }

        // Protected Methods (1) 

        protected override void FetchData()
        {
            try
            {
                // This exception, like every other in the try block, is caught below and only
                // turns the status to Invalid.
                if (String.IsNullOrEmpty(_sConnectionXml))
                {
                    throw new Exception("Connection XML could not be loaded");
                }
                CheckActiveConnections();

                // The connection string is parsed only when no active connection matched and none
                // was kept from construction or an earlier call.
                if (_spConnection == null)
                {
                    XmlNode xmlNode = XmlUtility.StringToXmlNode(_sConnectionXml);
                    // The stored connection string is parsed as XML and treated as a web-level
                    // connection.
                    _spConnection = new SPWeb(xmlNode);
                }
                if (_spConnection.Status == Brabefen.Explorer.ConnectionStatus.Invalid)
                {
                    throw new Exception("Unable to connect to parent web.");
                }

                Node parent = _spConnection.GetNodeByUrl(_nodeUrl);
                SPList spList = parent as SPList;
                SPWeb spWeb = parent as SPWeb;

                // When the URL resolves to no node, the connection itself is used if it is a web,
                // so a column on the root web still resolves.
                if (parent == null && _spConnection is SPWeb)
                {
                    spWeb = _spConnection as SPWeb;
                }

                // _spWeb becomes the web itself or the list's parent web, and keeps its old value
                // if neither resolved.
                if (spWeb != null)
                {
                    _spWeb = spWeb;
                }
                else if (spList != null)
                {
                    _spWeb = spList.ParentWeb;
                }

                SPField field = null;
                if (spWeb != null)
                {
                    // On a web the column is looked up in AvailableColumns, on a list in its
                    // FieldCollection; a found field that is neither choice nor lookup is treated
                    // as missing.
                    field = spWeb.AvailableColumns.GetFieldById(_spFieldId);
                    if (field == null || !(field.IsChoiceField || field.IsLookupField))
                    {
                        throw new SharePointResourceUnavailableException("SPField not found");
                    }
                }
                else if (spList != null)
                {
                    field = spList.FieldCollection.GetFieldById(_spFieldId);
                    if (field == null || !(field.IsChoiceField || field.IsLookupField))
                    {
                        throw new SharePointResourceUnavailableException("SPField not found");
                    }
                }
                else
                {
                    throw new SharePointResourceUnavailableException("Field Parent Node not found");
                }

                _spField = field;

                // Set only after _spField is assigned, so a Valid status always comes with a
                // resolved field.
                ConnectionStatus = SharePointResourceConnectionStatus.Valid;
            }
            catch (Exception)
            {
                // On failure the previous _spField and _spWeb are left in place.
                ConnectionStatus = SharePointResourceConnectionStatus.Invalid;
            }

            // Fires on both success and failure, so listeners must read ConnectionStatus.
            FireResourceLoaded();
        }

        // Private Methods (1) 

        private void CheckActiveConnections()
        {
            // The first matching connection wins; if none matches, _spConnection keeps its current
            // value.
            foreach (Node node in Settings.ActiveConnections)
            {
                Connection connection = (Connection)node;
                SPConnection spConnection = connection as SPConnection;
                if (spConnection != null && connection.ConnectionString == _sConnectionXml)
                {
                    _spConnection = spConnection;
                    break;
                }
            }
        }

        #endregion Methods

        /// <summary>
        /// Element and attribute names shared by ToXML and FromXML; renaming them stops saved XML
        /// from loading.
        /// </summary>
        private class XmlNames
        {
            #region Fields (3) 

            public const string SP_CONNECTION = "SPConnection";
            public const string NODE_URL = "nodeUrl";
            public const string SP_FIELD_ID = "spFieldId";

            #endregion Fields 
        }
    }
}
