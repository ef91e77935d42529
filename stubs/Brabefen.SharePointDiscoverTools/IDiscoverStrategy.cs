using System.Collections.Generic;

namespace Brabefen.SharePointDiscoverTools
{
    /// <summary>Finds the databases of one third-party product installed in the farm.</summary>
    public interface IDiscoverStrategy
    {
        string Name { get; }
        IEnumerable<DiscoveredItem> DiscoverDatabases();
    }
}
