using System;

namespace Brabefen.SharePoint.Adapters
{
    /// <summary>Which kinds of list entries a list-item query returns.</summary>
    [Flags]
    public enum ListItemQueryType
    {
        ListItem = 1,
        Folder = 2,
        File = 4,
        ItemsOnly = ListItem | File,
        FoldersOnly = Folder
    }

    /// <summary>Extra data a list-item query adds to each item.</summary>
    public class GetListItemOptions
    {
        public bool IncludeExternalizationData { get; set; }
        public bool IncludePermissionsInheritance { get; set; }
    }
}
