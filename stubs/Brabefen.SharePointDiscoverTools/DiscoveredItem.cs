// Plain stand-in for the farm-discovery library Brabefen.SharePointDiscoverTools (not in this tree, not served): the members the content backup provider (055) calls.
namespace Brabefen.SharePointDiscoverTools
{
    /// <summary>A database or SQL server found by a discover strategy outside the SharePoint object model.</summary>
    public class DiscoveredItem
    {
        public DiscoveredItem(string name, string displayName, string communicationMetadata)
        {
            Name = name;
            DisplayName = displayName;
            CommunicationMetadata = communicationMetadata;
        }

        /// <summary>Database name, or SQL server (instance) name.</summary>
        public string Name { get; set; }
        public string DisplayName { get; set; }
        /// <summary>How to reach it: a connection string for a database, the server address for a SQL server.</summary>
        public string CommunicationMetadata { get; set; }
        /// <summary>Which strategy found it.</summary>
        public string Source { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
