// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>The database services of a farm.</summary>
    public class SPDatabaseServiceCollection : System.Collections.Generic.List<SPDatabaseService>
    {
        public SPDatabaseServiceCollection(SPFarm farm) : base(farm.Services.OfType<SPDatabaseService>()) { }
    }
}
