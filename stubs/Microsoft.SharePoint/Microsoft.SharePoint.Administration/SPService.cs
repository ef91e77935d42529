// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A farm service, found by type and name through <see cref="SPServiceCollection.GetValue{T}"/>.</summary>
    public class SPService : SPPersistedObject
    {
        public SPService() { Name = string.Empty; }

        /// <summary>The instances of the service on the farm's servers.</summary>
        public List<SPServiceInstance> Instances { get; } = new List<SPServiceInstance>();
    }
}
