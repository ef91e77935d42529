/*
 * Turns a connection string into the settings an Amazon S3 connection needs and builds a matching
 * template for callers who write such strings. The static constructor assembles the template once.
 * The instance constructor hands the string to Helpers.ParseConnectionData and copies each setting
 * into a readonly field. An instance therefore never changes after construction, and
 * AmazonStorage.Connect reads these properties to configure its client.
 */
using System.Collections.Generic;
using System.Linq;
using Brabefen.StorageCommon;
using System.Text;

namespace Brabefen.AmazonAdapter
{
    /// <summary>
    /// A class that can read a connection string and split out the specific values
    /// that Amazon needs from it.
    /// </summary>
    internal class AmazonConnectionData : IConnectionData
    {
        #region Fields

        /// <summary>
        /// These key names serve both the template and the constructor's lookups, so renaming one
        /// changes the generated template and the input expected from callers.
        /// </summary>
        private const string HostKey = "Host";

        private const string PortKey = "Port";

        private const string AccessKeyKey = "AccessKey";

        private const string BucketKey = "Bucket";

        private const string SecretKeyKey = "SecretKey";

        private const string UseSslKey = "UseSsl";

        private const string ProxyKey = "Proxy";
        /// <summary>
        /// Assigned only in the static constructor and only read afterwards.
        /// </summary>
        private static string _ConnectionStringTemplate;
        private readonly string _Host;
        private readonly string _Port;
        private readonly string _AccessKey;
        private readonly string _Bucket;
        private readonly string _SecretKey;
        private readonly bool _UseSsl;
        private readonly string _Proxy;

        #endregion

        #region Static Constructor

        /// <summary>
        /// Creates a default connection string.
        /// </summary>
        static AmazonConnectionData()
        {
            // Result:
            // "Host={0};Port={1};AccessKey={2};Bucket={3};SecretKey={4};UseSsl={5};Proxy={6}".
            // Arguments passed to string.Format must follow this order, and the last pair has no
            // trailing semicolon.
            StringBuilder template = new StringBuilder();
            template.Append(HostKey);
            template.Append("={0};");
            template.Append(PortKey);
            template.Append("={1};");
            template.Append(AccessKeyKey);
            template.Append("={2};");
            template.Append(BucketKey);
            template.Append("={3};");
            template.Append(SecretKeyKey);
            template.Append("={4};");
            template.Append(UseSslKey);
            template.Append("={5};");
            template.Append(ProxyKey);
            template.Append("={6}");
            _ConnectionStringTemplate = template.ToString();
        }

        /// <summary>
        /// StorageFactory.ConnectionStringTemplate passes this value through unchanged.
        /// </summary>
        public static string ConnectionStringTemplate { get { return _ConnectionStringTemplate; } }

        #endregion

        #region Properties

        public string Host
        {
            get
            {
                return _Host;
            }
        }

        public string Port
        {
            get
            {
                return _Port;
            }
        }

        public string AccessKey
        {
            get
            {
                return _AccessKey;
            }
        }

        public string Bucket
        {
            get
            {
                return _Bucket;
            }
        }

        public string SecretKey
        {
            get
            {
                return _SecretKey;
            }
        }

        public bool UseSsl
        {
            get
            {
                return _UseSsl;
            }
        }

        public string Proxy
        {
            get
            {
                return _Proxy;
            }
        }

        #endregion

        /// <summary>
        /// Creates and returns a new AmazonConnectionData instance.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public AmazonConnectionData(string connectionString)
        {
            // Host, Port, AccessKey, Bucket and SecretKey go through GetNoEmptyValue, while UseSsl
            // is converted by GetBoolValue.
            IDictionary<string, string> parsedConnectionString = Helpers.ParseConnectionData(connectionString);
            _Host = Helpers.GetNoEmptyValue(parsedConnectionString, HostKey);
            // Kept as text. Connect runs it through int.Parse and appends ":port" to the host,
            // unless it is null.
            _Port = Helpers.GetNoEmptyValue(parsedConnectionString, PortKey);
            _AccessKey = Helpers.GetNoEmptyValue(parsedConnectionString, AccessKeyKey);
            _Bucket = Helpers.GetNoEmptyValue(parsedConnectionString, BucketKey);
            _SecretKey = Helpers.GetNoEmptyValue(parsedConnectionString, SecretKeyKey);
            // Connect sets the client's UseHttp to the opposite of this flag.
            _UseSsl = Helpers.GetBoolValue(parsedConnectionString, UseSslKey);
            // Read straight from the dictionary with no Helpers check. Connect skips proxy setup
            // when the value is null or empty, and otherwise parses it as a Uri for host and port.
            _Proxy = parsedConnectionString[ProxyKey];
        }

        # region IConnectionData Members

        /// <summary>
        /// Gets the connection string.
        /// </summary>
        public string ConnectionString
        {
            get { return string.Empty; }
        }

        #endregion
    }
}
