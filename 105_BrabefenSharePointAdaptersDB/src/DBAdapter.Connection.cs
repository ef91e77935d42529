/*
 * Connects a read-only adapter to a SharePoint content database in SQL Server. It keeps the
 * server, database, URL and credential settings, writes them to and reads them from adapter XML,
 * and builds a cached connection string that every query helper uses. CheckConnection validates
 * the target before use: it opens a connection, probes the Docs, Webs and Lists tables and gates
 * on SharePoint version. List templates, web part page templates and content type resource
 * managers are cached in static dictionaries that all instances share, keyed by template location,
 * SharePoint version and custom path. Private helpers turn web or list permissions into
 * user-to-role maps and look up group descriptions in the site user info list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

using Brabefen.Connectivity;
using Brabefen.Core.Serialization.Interfaces;
using Brabefen.Permissions;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Adapters.DB.Cmdlets;
using Brabefen.SharePoint.Adapters.DB.SharePointServices.WorkflowServices;
using Brabefen.SharePoint.Adapters.Exceptions;
using Brabefen.SharePoint.Adapters.Expert;
using Brabefen.Utilities;
using Brabefen.Utilities.Html;

namespace Brabefen.SharePoint.Adapters.DB
{
    public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride,
        ISharePointAdapterCommand, IMigrationExpertReports
    {
        /// <summary>
        /// XML writer options with no declaration, indented UTF-8 output and character checking
        /// turned off, so invalid XML characters are not rejected on write.
        /// </summary>
        private XmlWriterSettings _writerSettings = new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            Indent = true,
            Encoding = Encoding.UTF8,
            CheckCharacters = false
        };

        /// <summary>
        /// Starts as a default Credentials object; the constructors that take credentials, FromXML
        /// and CloneFrom replace it.
        /// </summary>
        private Credentials m_credentials = new Credentials();
        private bool m_bAllowBrowsingNetworkServers = true;
        private int? m_iTimeZoneID = null;
        private object m_oLockUserMap = new object();
        private bool? m_bIsPortal = null;

        /// <summary>
        /// Each adapter built this way gets a fresh GUID identity, which ConnectionString appends
        /// to the SQL Application Name.
        /// </summary>
        public DBAdapter() : base()
        {
            m_sAdapterIdentity = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Takes a ready-made connection string and parses it only to fill the server and database
        /// fields. The string is stored as given, so ConnectionString returns it untouched and the
        /// identity stays null.
        /// </summary>
        public DBAdapter(string connectionString, Guid webID, Guid siteID)
        {
            SqlConnectionStringBuilder builder;

            builder = new SqlConnectionStringBuilder(connectionString);
            m_sAdapterIdentity = null;
            m_sConnectionString = connectionString;
            m_sServer = builder.DataSource;
            m_sDatabase = builder.InitialCatalog;
            m_sWebID = webID.ToString();
            m_sSiteID = siteID.ToString();
            // Forces templates to load from the Bin location whenever no custom template path is
            // set (see ListTemplates).
            m_bFindTemplatesLocally = true;
        }

        /// <summary>
        /// Chains to the default constructor for a new identity and targets the root of the site
        /// collection.
        /// </summary>
        public DBAdapter(string sServer, string sDatabase, Credentials credentials)
            : this()
        {
            m_sServer = sServer;
            m_sDatabase = sDatabase;
            m_credentials = credentials;
            m_sServerRelativeUrl = "/";
        }

        /// <summary>
        /// Same as the three-argument constructor, except the caller supplies the server-relative
        /// URL.
        /// </summary>
        public DBAdapter(string sServer, string sDatabase, string sServerRelativeUrl, Credentials credentials)
            : this()
        {
            m_sServer = sServer;
            m_sDatabase = sDatabase;
            m_credentials = credentials;
            m_sServerRelativeUrl = sServerRelativeUrl;
        }

        public IEnumerable VisitedServers
        {
            get { return (m_visitedServers); }
            set { m_visitedServers = value; }
        }

        public bool AllowBrowsingNetworkServers
        {
            get { return (m_bAllowBrowsingNetworkServers); }
            set { m_bAllowBrowsingNetworkServers = value; }
        }

        public override bool IsDB
        {
            get { return (true); }
        }

        /// <summary>
        /// Always reports read-only; the setter discards the value so callers cannot make the
        /// adapter writable.
        /// </summary>
        public override bool IsReadOnlyAdapter
        {
            get { return true; }
            set { }
        }

        /// <summary>
        /// Gets and sets the url of the site collection.
        /// </summary>
        public override string Url
        {
            get { return ServerRelativeUrl; }
            // Clearing the web ID makes the web be resolved again for the new URL instead of
            // reusing the previous web's ID.
            set
            {
                m_sServerRelativeUrl = value;
                m_sWebID = null;
            }
        }

        public override string ServerUrl
        {
            get { return (m_sLinkName); }
        }

        public string HostHeader
        {
            get { return (m_sHostHeader); }
            set { m_sHostHeader = value; }
        }

        public override string ServerLinkName
        {
            get { return (m_sLinkName); }
        }


        public string CustomTemplatePath
        {
            get { return m_sCustomTemplateLocation; }
        }

        /// <summary>
        /// Accepts only a well-formed absolute URI; a relative value such as a bare host name is
        /// rejected, and the current link name stays as it was.
        /// </summary>
        public bool SetLinkName(string sHostName)
        {
            if (Uri.IsWellFormedUriString(sHostName, UriKind.Absolute))
            {
                m_sLinkName = sHostName;
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Stores the path only if the directory exists now. Because the template caches include
        /// this path in their keys, a new path selects a separate cache entry.
        /// </summary>
        public bool SetCustomTemplatePath(string sCustomTemplatePath)
        {
            DirectoryInfo info = new DirectoryInfo(sCustomTemplatePath);
            if (info.Exists)
            {
                m_sCustomTemplateLocation = sCustomTemplatePath;
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Reads settings written by ToXML(XmlTextWriter). Server, Database and Url are required,
        /// and each missing one throws before later fields are read. LinkName goes through
        /// SetLinkName, so a non-absolute value is silently dropped, whereas TemplateLocation is
        /// stored without the existence check that SetCustomTemplatePath applies.
        /// </summary>
        public override void FromXML(XmlNode xmlNode)
        {
            if (xmlNode.Attributes["Server"] == null)
            {
                throw new Exception("The 'Server' attribute was missing");
            }
            m_sServer = xmlNode.Attributes["Server"].Value;
            if (xmlNode.Attributes["Database"] == null)
            {
                throw new Exception("The 'Database' attribute was missing");
            }
            m_sDatabase = xmlNode.Attributes["Database"].Value;
            if (xmlNode.Attributes["Url"] == null)
            {
                throw new Exception("The 'Url' attribute was missing");
            }
            m_sServerRelativeUrl = xmlNode.Attributes["Url"].Value;
            if (xmlNode.Attributes["LinkName"] != null)
            {
                SetLinkName(xmlNode.Attributes["LinkName"].Value);
            }
            if (xmlNode.Attributes["HostHeader"] != null)
            {
                m_sHostHeader = xmlNode.Attributes["HostHeader"].Value;
            }
            if (xmlNode.Attributes["TemplateLocation"] != null)
            {
                m_sCustomTemplateLocation = xmlNode.Attributes["TemplateLocation"].Value;
            }

            // Credentials are read from the same node, matching Credentials.ToXML writing into the
            // same element.
            m_credentials = new Credentials(xmlNode);
        }

        /// <summary>
        /// Wraps the attributes in a SharePointAdapter element and returns the markup as a string,
        /// with no XML declaration.
        /// </summary>
        public override string ToXML()
        {
            StringWriter writer = new StringWriter(new StringBuilder(1024));
            XmlTextWriter xmlWriter = new XmlTextWriter(writer);

            xmlWriter.WriteStartElement("SharePointAdapter");
            ToXML(xmlWriter);
            xmlWriter.WriteEndElement();

            return (writer.ToString());
        }

        /// <summary>
        /// Writes only attributes into the element the caller has already opened. LinkName and
        /// HostHeader are written when non-null and TemplateLocation when non-empty, so FromXML
        /// treats each of them as optional.
        /// </summary>
        public override void ToXML(XmlTextWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("AdapterType", AdapterShortName);
            xmlWriter.WriteAttributeString("Server", m_sServer);
            xmlWriter.WriteAttributeString("Database", m_sDatabase);
            xmlWriter.WriteAttributeString("Url", m_sServerRelativeUrl);
            if (m_sLinkName != null)
            {
                xmlWriter.WriteAttributeString("LinkName", m_sLinkName);
            }
            if (m_sHostHeader != null)
            {
                xmlWriter.WriteAttributeString("HostHeader", m_sHostHeader);
            }
            if (!string.IsNullOrEmpty(m_sCustomTemplateLocation))
            {
                xmlWriter.WriteAttributeString("TemplateLocation", m_sCustomTemplateLocation);
            }
            Credentials.ToXML(xmlWriter);
        }

        /// <summary>
        /// Two adapter descriptions match when the base comparison passes and the Server and
        /// Database attributes equal this adapter's values. The URL and credentials are not
        /// compared. Server returns the host header when one is set.
        /// </summary>
        public override bool AdapterEquals(XmlNode adapterXML)
        {
            XmlAttribute xmlAttribute;

            if (!base.AdapterEquals(adapterXML))
            {
                return (false);
            }
            xmlAttribute = adapterXML.Attributes["Server"];
            if ((xmlAttribute == null) || (xmlAttribute.Value != Server))
            {
                return (false);
            }
            xmlAttribute = adapterXML.Attributes["Database"];
            if ((xmlAttribute == null) || (xmlAttribute.Value != Database))
            {
                return (false);
            }
            return (true);
        }

        /// <summary>
        /// Process-wide cache shared by all DBAdapter instances. Entries are added but never
        /// removed here, and access goes through a lock on the dictionary itself.
        /// </summary>
        private static Dictionary<string, SPListTemplateCollection> s_listTemplates =
            new Dictionary<string, SPListTemplateCollection>();

        /// <summary>
        /// Returns the list template collection for this adapter's template source, loading it once
        /// per distinct key. Bin or My is chosen from m_bFindTemplatesLocally unless a custom path
        /// is set, in which case Other is used.
        /// </summary>
        internal SPListTemplateCollection ListTemplates
        {
            get
            {
                TemplateResourceLocation rl;
                string sCustomTemplateLocation;
                string sfullKey;
                SPListTemplateResourceManager templateManager;
                SPListTemplateCollection listTemplateCollection;


                if (string.IsNullOrEmpty(m_sCustomTemplateLocation))
                {
                    rl = m_bFindTemplatesLocally ? TemplateResourceLocation.Bin : TemplateResourceLocation.My;
                }
                else
                {
                    rl = TemplateResourceLocation.Other;
                }

                sCustomTemplateLocation = string.IsNullOrEmpty(m_sCustomTemplateLocation)
                    ? string.Empty
                    : m_sCustomTemplateLocation;
                // The key joins location, SharePoint version, portal-2003 flag and custom path.
                // For example, with Bin location and no custom path it is "Bin", then the version
                // text, then "False" or "True". Reading IsPortal2003Connection here may run a SQL
                // query on first use.
                sfullKey = rl.ToString() + this.SharePointVersion.ToString() + IsPortal2003Connection.ToString() +
                           sCustomTemplateLocation;

                // Loading happens inside the lock, so concurrent first callers for any key wait
                // for the load to finish, and the collection is built only once per key.
                lock (s_listTemplates)
                {
                    if (!s_listTemplates.ContainsKey(sfullKey))
                    {
                        templateManager = new SPListTemplateResourceManager(rl, SharePointVersion, IsPortal2003Connection,
                            m_sCustomTemplateLocation);
                        listTemplateCollection = templateManager.GetListTemplates();
                        s_listTemplates.Add(sfullKey, listTemplateCollection);
                    }

                    return s_listTemplates[sfullKey];
                }
            }
        }

        /// <summary>
        /// Computed lazily and then cached through the checked flag. Non-2003 versions are false
        /// without a query. For 2003, the database counts as a portal database when
        /// INFORMATION_SCHEMA.COLUMNS lists a PortalPermDelta table. If the query throws, the flag
        /// stays unset and the next read retries.
        /// </summary>
        public override bool IsPortal2003Connection
        {
            get
            {
                if (!m_bConnectedToSPS2003DBChecked)
                {
                    if (!this.SharePointVersion.IsSharePoint2003)
                    {
                        m_bConnectedToSPS2003DB = false;
                    }
                    else
                    {              
                        string strCommand;
                        SqlCommand sqlCommand;
                        object result;

                        using (SqlConnection sqlConnection = new SqlConnection(this.ConnectionString))
                        {
                            strCommand =
                                "select TABLE_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'PortalPermDelta'";
                            sqlCommand = this.GetSqlCommand(strCommand, sqlConnection);

                            sqlConnection.Open();

                            result = sqlCommand.ExecuteScalar();

                            // ExecuteScalar returns null when no row matches, so the result only
                            // ever sets true. Otherwise the field keeps its earlier value, which
                            // is false unless CloneFrom copied a true value in.
                            if (result != null)
                            {
                                m_bConnectedToSPS2003DB = true;
                            }
                        }
                    }
                    m_bConnectedToSPS2003DBChecked = true;
                }

                return m_bConnectedToSPS2003DB;
            }
        }

        /// <summary>
        /// An empty or null feature ID falls back to the current web template, so the lookup is
        /// scoped to the web being read.
        /// </summary>
        protected SPListTemplate FindTemplateByID(int iListTemplateID, string featureId)
        {
            if (string.IsNullOrEmpty(featureId))
                featureId = CurrentWebTemplate;

            return this.ListTemplates.FindByTemplateID(iListTemplateID, featureId);
        }

        private static Dictionary<string, WebPartTemplateResourceManager> s_webPartPageTemplates =
            new Dictionary<string, WebPartTemplateResourceManager>();

        /// <summary>
        /// Works like ListTemplates, but the key leaves out the portal flag and the cache stores
        /// the manager itself rather than a loaded collection.
        /// </summary>
        internal WebPartTemplateResourceManager WebPartPageTemplateManager
        {
            get
            {
                WebPartTemplateResourceLocation rl;
                string sCustomTemplateLocation;
                string sfullKey;
                WebPartTemplateResourceManager webPartPageTemplates;

                if (string.IsNullOrEmpty(m_sCustomTemplateLocation))
                {
                    rl = m_bFindTemplatesLocally ? WebPartTemplateResourceLocation.Bin : WebPartTemplateResourceLocation.My;
                }
                else
                {
                    rl = WebPartTemplateResourceLocation.Other;
                }
                sCustomTemplateLocation = string.IsNullOrEmpty(m_sCustomTemplateLocation)
                    ? string.Empty
                    : m_sCustomTemplateLocation;

                sfullKey = rl.ToString() + this.SharePointVersion.ToString() + sCustomTemplateLocation;

                lock (s_webPartPageTemplates)
                {
                    if (!s_webPartPageTemplates.ContainsKey(sfullKey))
                    {
                        webPartPageTemplates = new WebPartTemplateResourceManager(rl, SharePointVersion,
                            m_sCustomTemplateLocation);
                        s_webPartPageTemplates.Add(sfullKey, webPartPageTemplates);
                    }

                    return s_webPartPageTemplates[sfullKey];
                }
            }
        }

        private static Dictionary<string, ContentTypeResourceManager> s_contentTypeManager =
            new Dictionary<string, ContentTypeResourceManager>();

        /// <summary>
        /// Cached per location, version and custom path, like WebPartPageTemplateManager, with the
        /// same lock-per-dictionary pattern.
        /// </summary>
        internal ContentTypeResourceManager ContentTypeManager
        {
            get
            {
                TemplateResourceLocation rl;
                string sCustomTemplateLocation;
                string sfullKey;
                ContentTypeResourceManager contentTypeManager = null;
                if (string.IsNullOrEmpty(m_sCustomTemplateLocation))
                {
                    rl = m_bFindTemplatesLocally ? TemplateResourceLocation.Bin : TemplateResourceLocation.My;
                }
                else
                {
                    rl = TemplateResourceLocation.Other;
                }

                sCustomTemplateLocation = string.IsNullOrEmpty(m_sCustomTemplateLocation)
                    ? string.Empty
                    : m_sCustomTemplateLocation;
                sfullKey = rl.ToString() + this.SharePointVersion.ToString() + sCustomTemplateLocation;

                lock (s_contentTypeManager)
                {
                    if (!s_contentTypeManager.ContainsKey(sfullKey))
                    {
                        contentTypeManager = new ContentTypeResourceManager(rl, SharePointVersion,
                            m_sCustomTemplateLocation);
                        s_contentTypeManager.Add(sfullKey, contentTypeManager);
                    }

                    return s_contentTypeManager[sfullKey];
                }
            }
        }

        /// <summary>
        /// Joins Server and Database with a dot, for example SQL01.ContentDB. Server may be the
        /// host header rather than the SQL server name.
        /// </summary>
        public override string ServerDisplayName
        {
            get
            {
                return (this.Server + "." + this.Database);
            }
        }

        private bool m_bCachingWebPartGallery = true;

        /// <summary>
        /// A full copy that keeps identity, web, site and user map, so it addresses the same site
        /// collection as the source.
        /// </summary>
        public override SharePointAdapter Clone()
        {
            DBAdapter adapter;

            adapter = new DBAdapter();
            adapter.CloneFrom(this, true);
            return (adapter);
        }

        /// <summary>
        /// Copies the connection settings but keeps the fresh identity from the default constructor
        /// and leaves web ID, site ID and user map unset, for use against another site collection.
        /// </summary>
        public override SharePointAdapter CloneForNewSiteCollection()
        {
            DBAdapter adapter;

            adapter = new DBAdapter();
            adapter.CloneFrom(this, false);
            return (adapter);
        }

        /// <summary>
        /// Shared by both clone paths. The connection string is copied as is, so the copy keeps the
        /// source's Application Name until its credentials are set again.
        /// </summary>
        private void CloneFrom(DBAdapter adapter, bool bIncludeSiteCollectionSpecificProperties)
        {
            m_sServer = adapter.m_sServer;
            m_sDatabase = adapter.m_sDatabase;
            m_credentials = adapter.m_credentials;
            m_sServerRelativeUrl = adapter.m_sServerRelativeUrl;
            m_sConnectionString = adapter.m_sConnectionString;
            m_utcDateOffset = adapter.m_utcDateOffset;
            m_iDatabaseVersion = adapter.m_iDatabaseVersion;
            m_sqlServerVersion = adapter.m_sqlServerVersion;
            m_bIsPortal = adapter.m_bIsPortal;
            m_sLinkName = adapter.m_sLinkName;
            m_sHostHeader = adapter.m_sHostHeader;
            m_sCustomTemplateLocation = adapter.m_sCustomTemplateLocation;
            // Reading the property may query the source database first. That is why the checked
            // flag on the next line is copied after it, and the flag then reflects the completed
            // check.
            m_bConnectedToSPS2003DB = adapter.IsPortal2003Connection;
            m_bConnectedToSPS2003DBChecked = adapter.m_bConnectedToSPS2003DBChecked;
            AdapterProxy = adapter.AdapterProxy;
            IncludedCertificates = adapter.IncludedCertificates;
            AuthenticationInitializer = adapter.AuthenticationInitializer;
            SetSharePointVersion(adapter.SharePointVersion.Clone());
            IsDataLimitExceededForContentUnderMgmt = adapter.IsDataLimitExceededForContentUnderMgmt;
            if (bIncludeSiteCollectionSpecificProperties)
            {
                m_sAdapterIdentity = adapter.m_sAdapterIdentity;
                m_sWebID = adapter.m_sWebID;
                m_sSiteID = adapter.m_sSiteID;
                m_userMap = adapter.UserMap;
            }
        }

        /// <summary>
        /// Built on first read and cached until the Credentials setter clears it. Integrated
        /// security is used for default credentials; otherwise the user name and password are
        /// embedded. The timeout comes from configuration, and the Application Name is the class
        /// name plus the adapter identity.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                if (m_sConnectionString == null)
                {
                    // Any server name containing MICROSOFT##SSEE, compared case-insensitively, is
                    // replaced by the fixed local named-pipe path, and the replacement is stored
                    // back into m_sServer.
                    if (m_sServer.ToUpper().Contains("MICROSOFT##SSEE"))
                    {
                        if (m_sServer != @"\\.\pipe\MSSQL$MICROSOFT##SSEE\sql\query")
                        {
                            m_sServer = @"\\.\pipe\MSSQL$MICROSOFT##SSEE\sql\query";
                        }
                    }
                    // The pool grows with processor count but never drops below 100: 4 processors
                    // give 100 and 16 give 160.
                    int pool = Math.Max(100, Environment.ProcessorCount * 10);
                    if (Credentials.IsDefault)
                    {
                        m_sConnectionString = string.Format(
                            "Integrated Security=true;server={0};database={1};connection timeout={2};Application Name={3};Max Pool Size={4}",
                            m_sServer, Database, AdapterConfigurationVariables.SQLQueryTimeoutTime, typeof(DBAdapter).Name + m_sAdapterIdentity, pool);
                    }
                    else
                    {
                        m_sConnectionString = string.Format(
                            "user id={0};password={1};server={2};database={3};connection timeout={4};Application Name={5};Max Pool Size={6}",
                            Credentials.UserName, Credentials.Password.ToInsecureString(), m_sServer, Database, AdapterConfigurationVariables.SQLQueryTimeoutTime, typeof(DBAdapter).Name + m_sAdapterIdentity, pool);
                    }
                }
                return m_sConnectionString;
            }
        }

        /// <summary>
        /// Every command in this class gets the configured query timeout instead of the SqlCommand
        /// default.
        /// </summary>
        private SqlCommand GetSqlCommand(string sCommandString, SqlConnection connection)
        {
            return new SqlCommand(sCommandString, connection) { CommandTimeout = AdapterConfigurationVariables.SQLQueryTimeoutTime };
        }

        public override ISharePointReader Reader
        {
            get { return SharePointReader.GetSharePointReader(this); }
        }

        /// <summary>
        /// Always null; together with IsReadOnlyAdapter, this keeps the adapter from offering a
        /// writer.
        /// </summary>
        public override ISharePointWriter Writer
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Performs the full check, including the probe for SharePoint tables and the version
        /// gating.
        /// </summary>
        public override void CheckConnection()
        {
            CheckConnection(true);
        }

        /// <summary>
        /// Performs the same probes as CheckConnection(true) but skips the configuration-driven
        /// SharePoint version gating. Non-default credentials with an empty password are rejected
        /// before any connection is attempted.
        /// </summary>
        public void CheckConnectionSkip2013Check()
        {
            if ((!CredentialsAreDefault) && ((Credentials.Password.IsNullOrEmpty())))
            {
                throw new UnauthorizedAccessException("A password is required");
            }
            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    try
                    {
                        connection.Open();

                        DataTable results = new DataTable("Results");
                        SqlCommand command = null;
                        SqlDataAdapter adapter = null;
                        try
                        {
                            // Fails fast if the Docs table does not exist. SQL Server error 208 is
                            // the invalid object name error, and it is turned into
                            // NotSharePointDatabaseException; any other SQL error is rethrown.
                            command = GetSqlCommand("Select TOP 1 Id from Docs", connection);
                            adapter = new SqlDataAdapter(command);
                            adapter.Fill(results);
                        }
                        catch (SqlException e)
                        {
                            if (e.Number == 208)
                            {
                                throw new NotSharePointDatabaseException();
                            }
                            throw e;
                        }
                        finally
                        {
                            if (command != null)
                            {
                                command.Dispose();
                            }
                            if (adapter != null)
                            {
                                adapter.Dispose();
                            }
                        }

                        DataTable results2 = new DataTable("Results");

                        // col_length returns the column size, or NULL when the table or column is
                        // absent. A SELECT with no FROM clause yields exactly one row, so missing
                        // columns do not change the row count.
                        using (SqlCommand command2 = GetSqlCommand("Select col_length('Docs', 'Id') as Docs, col_length('Webs', 'Id') as Webs, col_length('Lists', 'tp_ID') as Lists", connection))
                        {
                            using (SqlDataAdapter adapter2 = new SqlDataAdapter(command2))
                            {
                                adapter2.Fill(results2);
                            }
                        }

                        if (results2.Rows.Count != 1)
                        {
                            throw new Exception("Could not connect to SQL server.");
                        }
     
                        // The server version is recorded only after both probes succeed, so a
                        // failed check leaves the earlier value in place.
                        m_sqlServerVersion = connection.ServerVersion;
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// When bCheckForSharePointDatabase is false, the method only opens the connection and
        /// records the SQL server version. The table probes and version gating are both skipped.
        /// </summary>
        public void CheckConnection(bool bCheckForSharePointDatabase)
        {
            if ((!CredentialsAreDefault) && ((Credentials.Password.IsNullOrEmpty())))
            {
                throw new UnauthorizedAccessException("A password is required");
            }
            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    try
                    {
                        connection.Open();

                        if (bCheckForSharePointDatabase)
                        {
                            DataTable results = new DataTable("Results");
                            SqlCommand command = null;
                            SqlDataAdapter adapter = null;
                            try
                            {
                                command = GetSqlCommand("Select TOP 1 Id from Docs", connection);
                                adapter = new SqlDataAdapter(command);
                                adapter.Fill(results);
                            }
                            catch (SqlException e)
                            {
                                if (e.Number == 208)
                                {
                                    throw new NotSharePointDatabaseException();
                                }
                                throw e;
                            }
                            finally
                            {
                                if (command != null)
                                {
                                    command.Dispose();
                                }
                                if (adapter != null)
                                {
                                    adapter.Dispose();
                                }
                            }

                            DataTable results2 = new DataTable("Results");

                            using (SqlCommand command2 = GetSqlCommand("Select col_length('Docs', 'Id') as Docs, col_length('Webs', 'Id') as Webs, col_length('Lists', 'tp_ID') as Lists", connection))
                            {
                                using (SqlDataAdapter adapter2 = new SqlDataAdapter(command2))
                                {
                                    adapter2.Fill(results2);
                                }
                            }

                            if (results2.Rows.Count != 1)
                            {
                                throw new Exception("Could not connect to SQL server.");
                            }
                        }
                        m_sqlServerVersion = connection.ServerVersion;
                    }
                    finally
                    {
                        connection.Close();
                    }
                }
                // Version gating runs only when the configuration does not allow these databases.
                // SharePoint 2016 is always refused, and 2013 or later is refused unless
                // IsSP2013DBConnectionAllowed approves the local machine.
                if (!AdapterConfigurationVariables.Allow2013DB && bCheckForSharePointDatabase)
                {
                    if (SharePointVersion.IsSharePoint2016)
                        throw new Exception("Connections to SharePoint 2016 databases are currently unsupported");
                    if (SharePointVersion.IsSharePoint2013OrLater)
                    {
                        if (!IsSP2013DBConnectionAllowed())
                            throw new Exception("Connections to SharePoint 2013 databases are not supported from SharePoint 2003, 2007, 2010 and 2016 environments");
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Checks the local Web Server Extensions registry keys in the order 16.0, 15.0, 14.0,
        /// 12.0, 6.0, and the first key found decides. A machine with both 16.0 and 15.0 therefore
        /// returns false. With no key present the connection is allowed.
        /// </summary>
        public bool IsSP2013DBConnectionAllowed()
        {
        
            if (SharePointUtils.IsRegistryKeyExists(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\16.0"))
                return false;
            if (SharePointUtils.IsRegistryKeyExists(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0"))
                return true;
            if (SharePointUtils.IsRegistryKeyExists(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0"))
                return false;
            if (SharePointUtils.IsRegistryKeyExists(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0"))
                return false;
            if (SharePointUtils.IsRegistryKeyExists(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\6.0"))
                return false;
            return true;
        }
                 
        /// <summary>
        /// Determines if workflows can be retrieved
        /// </summary>
        public override bool SupportsWorkflows
        {
            get { return true; }
        }

        /// <summary>
        /// Determines if different types of workflows can be identified
        /// </summary>
        public override bool CanIdentifyDifferentWorkflows
        {
            // Depends on the connected SharePoint version, so it should be read only once
            // SharePointVersion is known.
            get { return SharePointVersion.IsSharePoint2010OrEarlier; }
        }

        /// <summary>
        /// A configured host header replaces the SQL server name here. ConnectionString still uses
        /// m_sServer directly.
        /// </summary>
        public override string Server
        {
            get
            {
                if (m_sHostHeader != null)
                {
                    return m_sHostHeader;
                }
                else
                {
                    return m_sServer;
                }
            }
        }

        public string Database
        {
            get { return m_sDatabase; }
        }

        public override Credentials Credentials
        {
            // Clearing the cached connection string makes the next ConnectionString read rebuild
            // it with the new credentials.
            set
            {
                m_credentials = value;
                m_sConnectionString = null;
            }
            get { return (m_credentials); }
        }

        public override string ServerType
        {
            get
            {
                return "SQL Server";
            }
        }

        #region Private Methods

        #region Array Functions

        /// <summary>
        /// Fills dictionary with user or group ID to role or mask pairs. With a list ID it reads
        /// the list's tp_Acl. Otherwise it reads the web's ACL, or for portals the PortalPerm rows.
        /// Returns true when the map came from an ACL blob and false when it came from PortalPerm
        /// rows.
        /// </summary>
        private bool GetRoleDictionary(string sListId, SqlConnection conn, out Dictionary<int, int> dictionary)
        {
            bool usePortalStore = false;
            DataTable dtRoles = new DataTable("Roles");
            if (!string.IsNullOrEmpty(sListId))
            {
                string sSelectRoleIDCommandForList =
                    "Select tp_Acl as ACL from lists where tp_WebId=@WebID and tp_ID=@ListID";
                using (SqlCommand cmdRoleIDs = GetSqlCommand(sSelectRoleIDCommandForList, conn))
                {
                    cmdRoleIDs.Parameters.Add(new SqlParameter("WebID", WebID));
                    cmdRoleIDs.Parameters.Add(new SqlParameter("ListID", sListId));
                    using (SqlDataAdapter daRoles = new SqlDataAdapter(cmdRoleIDs))
                    {
                        daRoles.Fill(dtRoles);
                        // The list query always returns an ACL column, so the list path always
                        // parses an ACL blob.
                        usePortalStore = true;
                    }
                }
            }
            else
            {
                string sSelectRoleIDCommandforWeb;
                if (this.IsPortal)
                {
                    // When CatPath holds exactly one row for the web's first unique ancestor, the
                    // batch returns UserGroupId and PortalMask rows. Otherwise it returns the
                    // web's FullUrl and ACL. The SELECT assignments and the INSERT produce no
                    // result set, so Fill receives whichever final SELECT runs.
                    sSelectRoleIDCommandforWeb =
                        "Declare @RoleWebId uniqueidentifier\n    Select @RoleWebId=FirstUniqueAncestorWebId from Webs where SiteId=@SiteId and Id=@WebId\n" +
                        "Declare @IsPortalPerms bit\n" +
                        "Declare @PermCount int\n" +
                        "Declare @PermId int\n" +
                        "Declare @PermIDTable Table(CatId uniqueidentifier, PermId int)\n" +
                        "Insert into @PermIDTable\n" +
                        "Select CatId, PermId from CatPath where CatId=@RoleWebId\n" +
                        "Select @PermCount= count(*) from @PermIDTable\n" +
                        "if(@PermCount='1') Set @IsPortalPerms='1'\n" +
                        "else Set @IsPortalPerms = '0'\n" +
                        "if(@IsPortalPerms='1')\n" +
                        "Begin\n" +
                        "	Select @PermId=PermID from @PermIDTable\n" +
                        "	Select UserGroupId, PortalMask from PortalPerm where PermId=@PermId\n" +
                        "End\n" +
                        "else\n" +
                        "	Select FullUrl, ACL from webs where SiteId=@SiteID and Id=@WebID";
                }
                else
                {
                    sSelectRoleIDCommandforWeb = "Select FullUrl, ACL from webs where SiteId=@SiteID and Id=@WebID";
                }
                using (SqlCommand cmdRoleIDs = GetSqlCommand(sSelectRoleIDCommandforWeb, conn))
                {
                    cmdRoleIDs.Parameters.Add(new SqlParameter("SiteID", SiteID));
                    cmdRoleIDs.Parameters.Add(new SqlParameter("WebID", WebID));
                    using (SqlDataAdapter daRoles = new SqlDataAdapter(cmdRoleIDs))
                    {
                        daRoles.Fill(dtRoles);
                        // The presence of an ACL column tells the two result shapes of the portal
                        // query apart.
                        usePortalStore = dtRoles.Columns["ACL"] != null;
                    }
                }
            }

            if (usePortalStore)
            {
                // Only a single row with a non-null ACL is parsed. No row, several rows or a NULL
                // ACL all give an empty map.
                if (dtRoles.Rows.Count == 1 && !(dtRoles.Rows[0]["ACL"] is DBNull))
                {
                    byte[] sAcl = (byte[])dtRoles.Rows[0]["ACL"];
                    dictionary = ParseACLBytes(sAcl);
                }
                else
                {
                    dictionary = new Dictionary<int, int>();
                }
            }
            else
            {
                dictionary = new Dictionary<int, int>();
                foreach (DataRow dr in dtRoles.Rows)
                {
                    // Each PortalPerm row adds one entry; a repeated UserGroupId makes
                    // Dictionary.Add throw ArgumentException.
                    dictionary.Add((int)dr["UserGroupId"], (int)dr["PortalMask"]);
                }
            }
            return usePortalStore;
        }

        /// <summary>
        /// Expects at least 12 bytes, a 32-bit entry count at offset 8 and then 8-byte entries from
        /// offset 12. All values are read as little-endian on any platform.
        /// </summary>
        private Dictionary<int, int> ParseACLBytes(byte[] aclBytes)
        {
            // Each acl entry is in turn:
            // UserIdBytes (4) + RoleId (4)

            int i = 12;
            Dictionary<int, int> users = new Dictionary<int, int>();
            byte[] userbytes = new byte[4];
            byte[] rolebytes = new byte[4];
            int userid;
            int roleid;
            // Bytes are loaded in reverse and then reversed again on little-endian hosts, which
            // gives little-endian decoding: for example, bytes 02 00 00 00 at offset 8 give a
            // count of 2.
            byte[] aclCountBytes = { aclBytes[11], aclBytes[10], aclBytes[9], aclBytes[8] };
            if (BitConverter.IsLittleEndian)
                Array.Reverse(aclCountBytes);
            int maxCount = BitConverter.ToInt32(aclCountBytes, 0);
            // Parsing stops at whichever comes first: too few bytes left for a full entry, or the
            // stored count of users added. Zero IDs are skipped without counting, so they do not
            // use up the count.
            while (i + 8 <= aclBytes.Length && maxCount > users.Count)
            {
                for (int j = 3; j >= 0; j--)
                {
                    userbytes[j] = aclBytes[i];
                    i++;
                }
                for (int j = 3; j >= 0; j--)
                {
                    rolebytes[j] = aclBytes[i];
                    i++;
                }

                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(userbytes);
                    Array.Reverse(rolebytes);
                }

                // For example, entry bytes 05 00 00 00 03 00 00 00 give user 5 with role 3. A
                // duplicate non-zero user ID makes Dictionary.Add throw ArgumentException.
                userid = BitConverter.ToInt32(userbytes, 0);
                roleid = BitConverter.ToInt32(rolebytes, 0);
                if (userid != 0)
                {
                    users.Add(userid, roleid);
                }
            }
            return users;
        }

        #endregion

        /// <summary>
        /// On SharePoint 2013 or later, names beginning with $Resources (any case) are resolved by
        /// the external resource localizer using this adapter's Locale as the LCID. All other names
        /// are returned unchanged.
        /// </summary>
        private string GetResourceName(string name)
        {
            if ((this.SharePointVersion.IsSharePoint2013OrLater) && (name.StartsWith("$Resources", StringComparison.OrdinalIgnoreCase)))
            {
                var resourceLocalizerOutput = new ResourceLocalizerArgsBuilder { LCID = (uint)Locale, Resource = name };
                return UtilityLauncher.LaunchResourceLocalizer(resourceLocalizerOutput);
            }

            return name;
        }

        /// <summary>
        /// Gets the 'tp_Fields' column of the SiteUserInfo list which gives the column in AllUserData that contains the actual user group description
        /// </summary>
        /// <returns> the group descriptions, if the description column exists, else null</returns>
        private DataTable GetGroupsDescription()
        {
            // Any failure, including those from the column-name lookup, is logged and gives null.
            // Callers then fall back to each group's own Description column.
            try
            {
                // The connection is not opened here; SqlDataAdapter.Fill opens a closed connection
                // and closes it again after filling.
                using (SqlConnection internalConnection = new SqlConnection(ConnectionString))
                {
                    string sqlDescColumnName = GetGroupDescriptionDBColumnName();
                    // A null or empty column name means no Notes column was found, and the method
                    // returns null without querying.
                    if (!string.IsNullOrEmpty(sqlDescColumnName))
                    {
                        // optimize for SP 2013 (eliminate join)
                        string query =
                              "SELECT G.ID, AUD.{0} "
                              + "FROM AllUserData AUD "
                              + "JOIN GROUPS G ON G.ID = AUD.tp_ID AND G.SiteId = AUD.tp_SiteId "
                              + "WHERE AUD.tp_SiteId = @SiteID AND AUD.tp_ListId = " + (this.SharePointVersion.IsSharePoint2013OrLater ? "(SELECT tp_ID FROM AllLists WHERE tp_SiteId = @SiteId AND tp_ServerTemplate = @ServerTemplate)" : "(SELECT tp_ID FROM AllLists AL JOIN Webs W ON AL.tp_WebId = W.Id WHERE W.SiteId = @SiteId AND AL.tp_ServerTemplate = @ServerTemplate)") + " ORDER BY AUD.tp_ID";
                        // The column name found in the list schema is put into the SQL text; the
                        // site ID and template are passed as parameters. From 2013 the list is
                        // found through AllLists.tp_SiteId, and earlier versions join Webs to
                        // reach the site.
                        using (SqlCommand groupDescriptionCmd = GetSqlCommand(string.Format(query, sqlDescColumnName), internalConnection))
                        {
                            groupDescriptionCmd.Parameters.Add(new SqlParameter("SiteID", SiteID));
                            // 112 = SiteUserInfo List
                            groupDescriptionCmd.Parameters.Add(new SqlParameter("ServerTemplate", 112));

                            using (SqlDataAdapter groupDescriptionAdapter = new SqlDataAdapter(groupDescriptionCmd))
                            {
                                DataTable dtGroupDescription = new DataTable("GroupsDescription");
                                groupDescriptionAdapter.Fill(dtGroupDescription);
                                return dtGroupDescription;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogExceptionDetails(ex, MethodBase.GetCurrentMethod().Name, "Brabefen.SharePoint.Adapters.DB.DBAdapter", null);
            }

            return null;
        }

        /// <summary>
        /// Opens its own connection and reads tp_Fields of the site's list with template 112. It
        /// returns that list's Notes column name, or null when there is no row.
        /// </summary>
        private string GetGroupDescriptionDBColumnName()
        {
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();
                string sql = this.SharePointVersion.IsSharePoint2013OrLater ? "SELECT tp_Fields FROM AllLists WHERE tp_SiteId = @SiteId AND tp_ServerTemplate = @ServerTemplate" : "SELECT tp_Fields FROM AllLists AL JOIN Webs W ON AL.tp_WebId = W.Id WHERE W.SiteId = @SiteId AND AL.tp_ServerTemplate = @ServerTemplate";
                object result;
                using (SqlCommand cmd = this.GetSqlCommand(sql, connection))
                {
                    cmd.Parameters.Add(new SqlParameter("SiteId", this.SiteID));
                    cmd.Parameters.Add(new SqlParameter("ServerTemplate", 112));
                    result = cmd.ExecuteScalar();
                }

                if (result != null)
                {
                    // tp_Fields may be stored compressed as bytes or as plain text; both forms end
                    // up as an XML fragment string.
                    string tp_Fields = result is byte[] ? DecompressToXmlString((byte[])result) : (string)result;

                    XmlDocument xml = new XmlDocument();
                    // The stored fields are several sibling elements, so they are wrapped in a
                    // single root before parsing.
                    xml.LoadXml("<Fields>" + tp_Fields + "</Fields>");
                    XmlNodeList fieldNodes = xml.SelectNodes(".//Field");
                    string dbColumnName = this.GetNotesFieldDBColumnName(fieldNodes);
                    // Field elements are searched first. An empty result, whether no Notes field
                    // or a Notes field without ColName, triggers a second search of FieldRef
                    // elements.
                    return string.IsNullOrEmpty(dbColumnName) ? this.GetNotesFieldDBColumnName(xml.SelectNodes(".//FieldRef")) : dbColumnName;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the ColName of the 'Notes' field from an XMLNode list
        /// </summary>
        /// <param name="nodeList"></param>
        /// <returns></returns>
        private string GetNotesFieldDBColumnName(XmlNodeList nodeList)
        {
            // Only the first node whose Name is exactly Notes (case-sensitive) counts. It returns
            // ColName, or an empty string when that attribute is missing; null means no Notes node
            // exists.
            foreach (XmlNode node in nodeList)
            {
                if (
                    (node.Attributes != null)
                    && (node.Attributes["Name"] != null)
                    && (node.GetAttributeValueAsString("Name").Equals("Notes", StringComparison.Ordinal))
                    )
                {
                    return node.Attributes["ColName"] != null ? node.GetAttributeValueAsString("ColName") : string.Empty;
                }
            }
            return null;
        }

        /// <summary>
        /// Queries a DataTable and returns the 'tp_Notes' column of the specified user group
        /// If a DataTable with A datasource is provied the method returns the A datasource notes column of the specified user group
        /// </summary>
        /// <param name="dtGroupDescription"></param>
        /// <param name="dr"></param>
        /// <returns></returns>
        private string GetGroupDescFromDataTable(DataTable dtGroupDescription, DataRow dr)
        {
            // Uses the description column from GetGroupsDescription when it holds a row for this
            // group. Otherwise, or when the table is null or empty, it uses the group row's own
            // Description.
            if (dtGroupDescription != null && dtGroupDescription.Rows.Count > 0)
            {
                // Builds a DataTable filter expression such as ID=5 from the group row; the
                // result's second column holds the description value.
                DataRow[] desc = dtGroupDescription.Select(string.Format("ID={0}", dr["ID"]));
                if (desc.Length > 0)
                {
                    return GetResourceName(Convert.ToString(desc[0][1]));
                }
            }
            // Convert.ToString turns DBNull into an empty string, so a missing description comes
            // back empty rather than throwing.
            return GetResourceName(Convert.ToString(dr["Description"]));
        }

        #endregion

        /// <summary>
        /// Reports no externalization support for database connections.
        /// </summary>
        public override ExternalizationSupport ExternalizationSupport { get { return ExternalizationSupport.None; } }

        /// <summary>
        /// The profile, My Site and audience members below all return null from this adapter.
        /// </summary>
        public string GetUserFromProfile()
        {
            return null;
        }

        public string GetMySiteData(string sSiteURL)
        {
            return null;
        }

        public string GetUserProfiles(string sSiteURL, string sLoginName, out string sErrors)
        {
            // The error output is set to empty because the out parameter must be assigned even
            // though no profiles are returned.
            sErrors = "";

            return null;
        }

        public string GetAudiences()
        {
            return null;
        }
    }

}
