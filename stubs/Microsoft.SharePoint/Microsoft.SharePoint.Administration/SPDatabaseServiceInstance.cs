// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    /// <summary>A SQL Server instance of the farm and the databases it holds.</summary>
    public class SPDatabaseServiceInstance : SPServiceInstance
    {
        public SPDatabaseServiceInstance() { Databases = new SPDatabaseCollection(this); }

        /// <summary>The instance's data source (server\instance).</summary>
        public string NormalizedDataSource { get; set; }
        public SPDatabaseCollection Databases { get; private set; }
    }
}
