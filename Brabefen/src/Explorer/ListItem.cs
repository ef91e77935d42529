using System.Collections.Generic;

namespace Brabefen.Explorer
{
    /// <summary>An item of a list or document library.</summary>
    public abstract class ListItem : ExplorerNode
    {
        /// <summary>Earlier versions of the item, or null when the source keeps none.</summary>
        public virtual IEnumerable<ListItemVersion> VersionHistory
        {
            get { return null; }
        }
    }

    /// <summary>One stored version of a list item.</summary>
    public abstract class ListItemVersion : ExplorerNode
    {
        public abstract string VersionString { get; }
    }
}
