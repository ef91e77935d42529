using System;
using System.Collections;
using System.Windows.Forms;

namespace Brabefen.UI.WinForms
{
    /// <summary>Sorts list view rows by the text of one column, ascending or descending (None leaves the order).</summary>
    public class ListViewColumnSorter : IComparer
    {
        public int SortColumn { get; set; }

        public SortOrder Order { get; set; }

        public int Compare(object x, object y)
        {
            if (Order == SortOrder.None)
                return 0;
            ListViewItem a = (ListViewItem)x, b = (ListViewItem)y;
            string textA = SortColumn < a.SubItems.Count ? a.SubItems[SortColumn].Text : "";
            string textB = SortColumn < b.SubItems.Count ? b.SubItems[SortColumn].Text : "";
            int result = string.Compare(textA, textB, StringComparison.CurrentCultureIgnoreCase);
            return Order == SortOrder.Descending ? -result : result;
        }
    }
}
