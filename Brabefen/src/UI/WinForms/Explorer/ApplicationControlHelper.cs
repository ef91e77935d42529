using System.Linq;
using Brabefen.Explorer;

namespace Brabefen.UI.WinForms.Explorer
{
    public enum ItemsViewType
    {
        None,
        ItemsView,
        MetabaseItemsView
    }

    public static class ApplicationControlHelper
    {
        /// <summary>Which items view shows a node's items: the Metabase one for records, the plain one for other folders.</summary>
        public static ItemsViewType GetItemsViewGivenNode(Node node)
        {
            if (node is Brabefen.Metabase.Workspace || node is Brabefen.Metabase.Record)
                return ItemsViewType.MetabaseItemsView;
            if (node is Folder)
                return ItemsViewType.ItemsView;
            return ItemsViewType.None;
        }
    }
}
