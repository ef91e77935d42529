using System.Configuration;

namespace Brabefen.Cloud.Core.Server.Utilities
{
    /// <summary>
    /// SqlCloudSettings holds the key in the ConfigurationManager object for which SQL connection string should be retrieved
    /// </summary>
    public class SqlCloudSettings
    {
        /// <summary>
        /// Gets or sets the Cloud SQL configuration key that will be getting retrieved
        /// </summary>
        /// <value>
        /// The Cloud SQL configurationkey
        /// </value>
        public string CloudSqlConfigKey { get; set; }
    }
}
