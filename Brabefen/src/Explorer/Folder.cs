using System.Collections.Generic;

namespace Brabefen.Explorer
{
    /// <summary>A node holding list items.</summary>
    public abstract class Folder : ExplorerNode
    {
        public abstract IEnumerable<ListItem> GetItems();
    }

    /// <summary>Marks a folder that is a whole list.</summary>
    public interface List
    {
        bool EnableVersioning { get; }
        FieldCollection Fields { get; }
        ListItemCollection GetItems();
    }
}
