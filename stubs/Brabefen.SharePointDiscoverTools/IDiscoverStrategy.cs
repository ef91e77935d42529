// Plain stand-in for the farm-discovery library Brabefen.SharePointDiscoverTools (not in this tree, not served): the members the content backup provider (055) calls.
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
