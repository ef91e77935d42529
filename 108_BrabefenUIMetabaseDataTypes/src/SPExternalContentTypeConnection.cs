using System;
using Brabefen.SharePoint.BCS;
using Brabefen.SharePoint;
using System.Xml;
using Brabefen.Data;
using Brabefen.Utilities;
using Brabefen.Explorer;

namespace Brabefen.UI.Metabase.DataTypes
{
    internal class SPExternalContentTypeConnection : SharePointResourceConnection<SPExternalContentType>, IXmlable
    {
        #region XmlNames

        private class _XmlNames
        {
            public const string CONNECTION = "ExternalContentTypeConnection";

            public const string NAMESPACE = "Namespace";
            public const string NAME = "Name";
        }

        #endregion

        #region Private members

        private SPWeb m_web;
        private string m_sConnectionXml;
        private string m_sNamespace;
        private string m_sName;
        private SPExternalContentType m_externalContentType;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the <see cref="SPExternalContentType"/> from the connection.
        /// </summary>
        public SPExternalContentType ExternalContentType
        {
            get
            {
                return m_externalContentType;
            }
        }

        /// <summary>
        /// Gets the namespace of the <see cref="SPExternalContentType"/> from the connection xml.
        /// </summary>
        public string ECTNamespace
        {
            get
            {
                return this.m_sNamespace;
            }
        }

        /// <summary>
        /// Gets the name of the <see cref="SPExternalContentType"/> from the connection xml.
        /// </summary>
        public string ECTName
        {
            get
            {
                return this.m_sName;
            }
        }
        #endregion

        #region SPExternalContentTypeConnection

        /// <summary>
        /// Creates a new SPExternalContentTypeConnection.
        /// </summary>
        /// <param name="nodeConnection"></param>
        public SPExternalContentTypeConnection(XmlNode nodeConnection)
        {
            if (nodeConnection == null)
            {
                throw new ArgumentNullException("nodeConnection");
            }

            //Populates local variables
            this.FromXML(nodeConnection);
        }

        /// <summary>
        /// Creates a new SPExternalContentTypeConnection for an existing <see cref="SPExternalContentType"/>.
        /// </summary>
        /// <param name="externalContentType">The <see cref="SPExternalContentType"/> for this connection.</param>
        public SPExternalContentTypeConnection(SPExternalContentType externalContentType)
        {
            if (externalContentType == null)
            {
                throw new ArgumentNullException("externalContentType");
            }
            m_web = externalContentType.ParentWeb;
            m_sConnectionXml = m_web.ConnectionString;
            m_sName = externalContentType.Name;
            m_sNamespace = externalContentType.Namespace;
            m_externalContentType = externalContentType;
        }

        #endregion

        #region SharePointResourceConnection

        /// <summary>
        /// Retrieves the <see cref="SPExternalContentType"/> from the parent web or from the nested XML <see cref="SPExternalContentTypeConnection"/>.
        /// </summary>
        protected override void FetchData()
        {
            try
            {
                if(m_externalContentType == null)
                {
                    if (String.IsNullOrEmpty(m_sConnectionXml))
                    {
                        throw new Exception("Connection XML could not be loaded.");
                    }

                    //Try and find the parent web from the sites that are loaded in the administrator.
                    //this saves us time from making two seperate connections to the same site
                    if (m_web == null)
                    {
                        foreach (Node node in Brabefen.Explorer.Settings.ActiveConnections)
                        {
                            Connection comparisonConnection = (Connection)node;
                        if (comparisonConnection is SPWeb && comparisonConnection.ConnectionString == m_sConnectionXml)
                        {
                            m_web = (SPWeb)comparisonConnection; break;
                        }
                        }
                    }
                    //If we are unable to find the parent web connection in the active connections list
                    //Create a new connection to the web.
                    if (m_web == null)
                    {
                        XmlNode nodeConnection = XmlUtility.StringToXmlNode(this.m_sConnectionXml);
                        m_web = new SPWeb(nodeConnection);
                    }
                    if (m_web == null || m_web.Status == Brabefen.Explorer.ConnectionStatus.Unavailable)
                    {
                        throw new SharePointResourceUnavailableException("Unable to connect to parent web.");
                    }
                    m_externalContentType = m_web.ExternalContentTypes[this.m_sNamespace, this.m_sName];
                    if (m_externalContentType == null)
                    {
                        throw new SharePointResourceUnavailableException("External Content Type could not be found");
                    }
                }

                this.ConnectionStatus = SharePointResourceConnectionStatus.Valid;
            }
            catch (Exception)
            {
                //If we are unable to find the parent db or ECT then we have to set this connection as invalid
                this.ConnectionStatus = SharePointResourceConnectionStatus.Invalid;
            }

            this.FireResourceLoaded();
        }
        #endregion

        #region IXmlable Members

        /// <summary>
        /// Output the connection data as an xml string.
        /// </summary>
        /// <returns></returns>
        public string ToXML()
        {
            System.IO.StringWriter s = new System.IO.StringWriter();
            XmlTextWriter xConfig = new XmlTextWriter(s);

            this.ToXML(xConfig);

            return s.ToString();
        }

        /// <summary>
        /// Output the connection data to an xnlwriter.
        /// </summary>
        /// <param name="xWriter"></param>
        public void ToXML(XmlWriter xWriter)
        {
            xWriter.WriteStartElement(_XmlNames.CONNECTION);
            xWriter.WriteAttributeString(_XmlNames.NAMESPACE, this.m_sNamespace);
            xWriter.WriteAttributeString(_XmlNames.NAME, this.m_sName);
            xWriter.WriteString(this.m_sConnectionXml);
            xWriter.WriteEndElement();
        }

        /// <summary>
        /// Sets the local variables from the connection inner text and attributes.
        /// </summary>
        /// <param name="nodeConnection"></param>
        public void FromXML(XmlNode nodeConnection)
        {
            if (nodeConnection == null)
            {
                return;
            }

            m_sConnectionXml = nodeConnection.InnerText;

            XmlAttribute xNamespace = nodeConnection.Attributes[_XmlNames.NAMESPACE];
            if (xNamespace != null)
            {
                m_sNamespace = xNamespace.Value;
            }

            XmlAttribute xName = nodeConnection.Attributes[_XmlNames.NAME];
            if (xName != null)
            {
                m_sName = xName.Value;
            }
        }
        #endregion

    }
}
