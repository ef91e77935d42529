// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Data.SqlClient;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A database of the farm, on the server of its database service instance.</summary>
    public class SPDatabase : SPPersistedObject
    {
        private SPServer m_server;
        private string m_dataSource;

        public SPDatabaseServiceInstance ServiceInstance { get; internal set; }

        /// <summary>The server that holds the database: the one set, else that of its service instance.</summary>
        public SPServer Server { get { return m_server ?? (ServiceInstance == null ? null : ServiceInstance.Server); } set { m_server = value; } }

        /// <summary>The data source: the one set, else that of its service instance, else its server's name.</summary>
        public string NormalizedDataSource
        {
            get { return m_dataSource ?? (ServiceInstance != null && ServiceInstance.NormalizedDataSource != null ? ServiceInstance.NormalizedDataSource : Server == null ? null : Server.Name); }
            set { m_dataSource = value; }
        }

        public string DatabaseConnectionString
        {
            get { return new SqlConnectionStringBuilder { DataSource = NormalizedDataSource ?? string.Empty, InitialCatalog = Name ?? string.Empty, IntegratedSecurity = true }.ConnectionString; }
        }

        public bool Exists { get; set; } = true;
        public ulong DiskSizeRequired { get; set; }
    }
}
