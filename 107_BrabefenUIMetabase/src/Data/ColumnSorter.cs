using System.Windows.Forms;
using Brabefen.UI.WinForms;

namespace Brabefen.UI.Metabase.Data
{
    /// <summary>Sorts list rows by the column last clicked: ascending, and descending when the same column is clicked again.</summary>
    public class ColumnSorter : ListViewColumnSorter
    {
        public ColumnSorter()
        {
            Order = SortOrder.Ascending;
        }

        public int CurrentColumn
        {
            get { return SortColumn; }
            set
            {
                Order = value == SortColumn && Order == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
                SortColumn = value;
            }
        }
    }
}
