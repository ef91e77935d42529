// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    /// <summary>The farm's database service; its instances are the SQL Server instances with the farm's databases.</summary>
    public class SPDatabaseService : SPService
    {
    }
}
