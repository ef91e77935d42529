using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Xml;
using Brabefen.Permissions;

namespace Brabefen.SharePoint.Adapters
{
    /// <summary>
    /// A way to reach SharePoint (object model, web services, content database). The adapter knows where it
    /// points (Url, credentials), serializes that to a SharePointAdapter XML element and hands out its reader
    /// and writer.
    /// </summary>
    public abstract class SharePointAdapter
    {
        protected Credentials m_credentials = new Credentials();

        public virtual Credentials Credentials
        {
            get { return m_credentials; }
            set { m_credentials = value; }
        }

        public bool CredentialsAreDefault
        {
            get { return Credentials == null || Credentials.IsDefault; }
        }

        private string m_url;

        /// <summary>Address of the SharePoint site or server this adapter reaches.</summary>
        public virtual string Url
        {
            get { return m_url; }
            set { m_url = value; }
        }

        /// <summary>The server's address as links to it are written.</summary>
        public virtual string ServerUrl
        {
            get { return Url; }
        }

        public virtual string ServerLinkName
        {
            get { return ServerUrl; }
        }

        /// <summary>The machine (or host header) this adapter talks to.</summary>
        public virtual string Server
        {
            get
            {
                Uri uri;
                return Uri.TryCreate(Url, UriKind.Absolute, out uri) ? uri.Host : Url;
            }
        }

        private SharePointVersion m_sharePointVersion;

        /// <summary>The version of the SharePoint this adapter reaches (read once from the server).</summary>
        public virtual SharePointVersion SharePointVersion
        {
            get { return m_sharePointVersion ?? (m_sharePointVersion = new SharePointVersion(GetServerVersion())); }
            set { m_sharePointVersion = value; }
        }

        protected void SetSharePointVersion(SharePointVersion version)
        {
            m_sharePointVersion = version;
        }

        /// <summary>The proxy the adapter's web requests go through (null: the system's).</summary>
        public IWebProxy AdapterProxy { get; set; }

        /// <summary>Client certificates the adapter's web requests present.</summary>
        public X509CertificateCollection IncludedCertificates { get; set; }

        /// <summary>Prepares each web request of the adapter for the server's authentication (forms, claims).</summary>
        public Action<HttpWebRequest> AuthenticationInitializer { get; set; }

        /// <summary>Set when the licence's data limit for content under management has been reached.</summary>
        public bool IsDataLimitExceededForContentUnderMgmt { get; set; }

        private static readonly Dictionary<string, string> s_webTemplateCodes = new Dictionary<string, string>
        {
            { "1", "STS" }, { "2", "MPS" }, { "3", "CENTRALADMIN" }, { "4", "WIKI" }, { "7", "BDR" }, { "9", "BLOG" }
        };

        /// <summary>SharePoint's web template numbers and the template names they stand for.</summary>
        public Dictionary<string, string> WebTemplateCodeDictionary
        {
            get { return s_webTemplateCodes; }
        }

        public virtual string ServerType
        {
            get { return "SharePoint"; }
        }

        public virtual string WebID
        {
            get { return null; }
            set { }
        }

        public virtual bool IsDB
        {
            get { return false; }
        }

        public virtual bool IsReadOnlyAdapter
        {
            get { return Writer == null; }
            set { }
        }

        public virtual bool IsPortal2003Connection
        {
            get { return false; }
        }

        public virtual bool SupportsWorkflows
        {
            get { return false; }
        }

        public virtual bool CanIdentifyDifferentWorkflows
        {
            get { return false; }
        }

        /// <summary>Whether documents of this source can sit outside the content database (RBS, StoragePoint).</summary>
        public virtual ExternalizationSupport ExternalizationSupport
        {
            get { return ExternalizationSupport.None; }
        }

        public virtual string ServerDisplayName
        {
            get { return Url; }
        }

        public virtual string ServerRelativeUrl
        {
            get
            {
                Uri uri;
                return Uri.TryCreate(Url, UriKind.Absolute, out uri) ? uri.AbsolutePath : Url;
            }
        }

        public abstract ISharePointReader Reader { get; }
        public abstract ISharePointWriter Writer { get; }

        public abstract void CheckConnection();

        public virtual string GetServerVersion()
        {
            return Reader.GetSharePointVersion();
        }

        /// <summary>Whether the server reports a health score (0 healthy .. 10 overloaded).</summary>
        public virtual bool SupportsHealthMonitor
        {
            get { return GetServerHealthScore() >= 0; }
        }

        /// <summary>The X-SharePointHealthScore the site's web server sends with its answer; -1 when it sends none.</summary>
        public virtual int GetServerHealthScore()
        {
            Uri uri;
            if (!Uri.TryCreate(Url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return -1;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "HEAD";
            request.Timeout = 10000;
            request.Credentials = m_credentials == null ? null : m_credentials.NetworkCredentials;
            WebResponse response = null;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response;
            }
            if (response == null)
                return -1;
            using (response)
            {
                int score;
                return int.TryParse(response.Headers["X-SharePointHealthScore"], out score) ? score : -1;
            }
        }

        public string AdapterShortName
        {
            get
            {
                var name = (AdapterShortNameAttribute)GetType().GetCustomAttributes(typeof(AdapterShortNameAttribute), true).FirstOrDefault();
                return name == null ? GetType().Name : name.ShortName;
            }
        }

        public abstract SharePointAdapter Clone();

        public virtual SharePointAdapter CloneForNewSiteCollection()
        {
            return Clone();
        }

        public virtual void FromXML(XmlNode xmlNode)
        {
            XmlAttribute url = xmlNode.Attributes["Url"];
            if (url != null)
                Url = url.Value;
            XmlAttribute user = xmlNode.Attributes["UserName"];
            if (user != null && user.Value.Length > 0)
                m_credentials = new Credentials { IsDefault = false, UserName = user.Value };
        }

        public virtual string ToXML()
        {
            StringWriter text = new StringWriter();
            using (XmlTextWriter writer = new XmlTextWriter(text))
                ToXML(writer);
            return text.ToString();
        }

        public virtual void ToXML(XmlTextWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("SharePointAdapter");
            xmlWriter.WriteAttributeString("AdapterType", AdapterShortName);
            xmlWriter.WriteAttributeString("Url", Url ?? "");
            if (!CredentialsAreDefault)
                xmlWriter.WriteAttributeString("UserName", m_credentials.UserName);
            xmlWriter.WriteEndElement();
        }

        public virtual bool AdapterEquals(XmlNode adapterXML)
        {
            XmlAttribute type = adapterXML.Attributes["AdapterType"];
            XmlAttribute url = adapterXML.Attributes["Url"];
            return type != null && type.Value == AdapterShortName && url != null && string.Equals(url.Value, Url, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The adapter class marked with this short name, from the loaded assemblies or the adapter assemblies beside this one.</summary>
        public static SharePointAdapter Create(string shortName)
        {
            Type type = FindAdapterType(shortName);
            if (type == null)
                throw new ArgumentException("No SharePoint adapter named '" + shortName + "' is installed.");
            return (SharePointAdapter)Activator.CreateInstance(type);
        }

        /// <summary>Builds an adapter from a connection's XML (AdapterType plus the adapter's own attributes).</summary>
        public static SharePointAdapter Create(XmlNode connectionXml)
        {
            XmlAttribute type = connectionXml.Attributes["AdapterType"];
            SharePointAdapter adapter = Create(type == null ? "OM" : type.Value);
            adapter.FromXML(connectionXml);
            return adapter;
        }

        /// <summary>An adapter to the named database on a SQL server.</summary>
        public static SharePointAdapter GetDBAdapter(string sServer, string sDatabase, Credentials credentials)
        {
            Type type = FindAdapterType("DB");
            if (type == null)
                throw new ArgumentException("The SharePoint database adapter is not installed.");
            return (SharePointAdapter)Activator.CreateInstance(type, sServer, sDatabase, credentials);
        }

        private static Type FindAdapterType(string shortName)
        {
            string dir = Path.GetDirectoryName(typeof(SharePointAdapter).Assembly.Location);
            foreach (string file in Directory.GetFiles(dir, "Brabefen.SharePoint.Adapters*.dll"))
            {
                try
                {
                    Assembly.Load(AssemblyName.GetAssemblyName(file));
                }
                catch (BadImageFormatException)
                {
                }
            }
            return Utilities.LoadedTypes.All()
                .FirstOrDefault(t => typeof(SharePointAdapter).IsAssignableFrom(t) && !t.IsAbstract &&
                    t.GetCustomAttributes(typeof(AdapterShortNameAttribute), false).Cast<AdapterShortNameAttribute>().Any(a => a.ShortName == shortName));
        }
    }
}
