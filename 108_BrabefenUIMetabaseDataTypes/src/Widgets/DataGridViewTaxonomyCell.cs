/*
 * DataGridView column and cell for SharePointTaxonomyValue values. Paint looks up the term set's
 * status in SPTermSetConnectionManager by TermSetID and shows a loading, invalid or value text. An
 * Unchecked status starts a thread that reads the value's TermSet, and the cell listens for
 * FinishedLoading so the grid is redrawn when loading ends. Before editing, the cell checks that
 * the term set's terms can be read, then hands a clone of the value to a
 * SharePointTaxonomyValueEditControl, or disables that control if the check throws.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    public class DataGridViewTaxonomyCell : DataGridViewTextBoxCell
    {
        #region Public Properties

        public override Type EditType { get { return typeof(SharePointTaxonomyValueEditControl); } }

        /// <summary>
        /// Non-taxonomy or null values use the base size. Otherwise the ToString text is measured
        /// and one is added to the width, so a measured 120.6 by 14.2 becomes 121 by 14 after
        /// ToSize truncates.
        /// </summary>
        protected override Size GetPreferredSize(Graphics graphics, DataGridViewCellStyle cellStyle, int rowIndex, Size constraintSize)
        {
            SharePointTaxonomyValue taxValue = GetValue(rowIndex) as SharePointTaxonomyValue;
            if (taxValue == null)
            {
                return base.GetPreferredSize(graphics, cellStyle, rowIndex, constraintSize);
            }
            else
            {
                string printValue = taxValue.ToString();
                SizeF preferredSize = graphics.MeasureString(printValue, cellStyle.Font);
                preferredSize.Width = preferredSize.Width + 1;
                return preferredSize.ToSize();
            }
        }
        public override Type ValueType
        {
            get { return typeof(SharePointTaxonomyValue); }
        }
        public override object DefaultNewRowValue
        {
            get { return null; }
        }
        /// <summary>
        /// The editing control receives a clone, so changes made in it do not act on the object in
        /// Value. With no Value the clone step is skipped and the control gets null from
        /// DefaultNewRowValue.
        /// </summary>
        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
            SharePointTaxonomyValue newValue = null;
            if (Value == null)
            {
                newValue = (SharePointTaxonomyValue)DefaultNewRowValue;
            }
            else
            {
                newValue = (SharePointTaxonomyValue)((SharePointTaxonomyValue)Value).Clone();
            }
            SharePointTaxonomyValueEditControl editControl = DataGridView.EditingControl as SharePointTaxonomyValueEditControl;

            bool failed = false;
            try
            {
                // GetAllTerms serves only as a reachability check, and its result is not kept. A
                // null value or null TermSet means no check is made.
                if (newValue != null && newValue.TermSet != null)
                    newValue.TermSet.GetAllTerms();
            }
            catch (Exception ex)
            {
                GlobalServices.ErrorHandler.HandleException("Connection Failure", "Failed to connect to Term Set: " + ex.Message, ex);
                failed = true;
            }
            // A thrown check has been reported through GlobalServices.ErrorHandler, and the editor
            // is then disabled with no value.
            if (failed)
            {
                editControl.Enabled = false;
                editControl.Value = null;
            }
            else
            {
                editControl.Enabled = true;
                editControl.Value = newValue;
            }
        }
        public override Type FormattedValueType
        {
            get { return typeof(SharePointTaxonomyValue); }
        }

        public override string ToString()
        {
            return base.ToString();
        }

        #endregion
        #region Private Methods
        /// <summary>
        /// The custom text is drawn after base.Paint across the full cell bounds. When the value is
        /// null or not a taxonomy value, nothing is drawn beyond the base output.
        /// </summary>
        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);

            SharePointTaxonomyValue taxValue = GetValue(rowIndex) as SharePointTaxonomyValue;
            if (taxValue == null)
                return;

            string printString;

            Color foreColor;
            // The selection fore colour wins for selected cells in every status, and the gray and
            // red status colours apply only to unselected cells.
            if ((cellState & DataGridViewElementStates.Selected) != 0)
            {
                foreColor = cellStyle.SelectionForeColor;
            }
            else
            {
                foreColor = cellStyle.ForeColor;
            }
            //Get status of taxonomy connection - if not connected, load terms in background and update printing
            SharePointResourceConnectionStatus status = SPTermSetConnectionManager.Instance.GetTermSetStatus(taxValue.TermSetID);
            switch (status)
            {
                // Only this status triggers TermSetFetch, so every repaint during Unchecked starts
                // another thread.
                case SharePointResourceConnectionStatus.Unchecked:
                    //Initialize taxonomy connection
                    if ((cellState & DataGridViewElementStates.Selected) == 0)
                        foreColor = Color.Gray;
                    printString = "Loading...";
                    TriggerTermSetFetch(taxValue);
                    // The unsubscribe-then-subscribe pair stops repeated paints from stacking
                    // duplicate handlers on the value.
                    taxValue.FinishedLoading -= On_SPTaxonomyValue_FinishedLoading;
                    taxValue.FinishedLoading += On_SPTaxonomyValue_FinishedLoading;
                    break;
                // Unlike Unchecked, no fetch is started, and the cell just subscribes to be
                // repainted on FinishedLoading.
                case SharePointResourceConnectionStatus.Checking:
                    if ((cellState & DataGridViewElementStates.Selected) == 0)
                        foreColor = Color.Gray;
                    printString = "Loading...";
                    taxValue.FinishedLoading -= On_SPTaxonomyValue_FinishedLoading;
                    taxValue.FinishedLoading += On_SPTaxonomyValue_FinishedLoading;
                    break;
                case SharePointResourceConnectionStatus.Invalid:
                    if ((cellState & DataGridViewElementStates.Selected) == 0)
                        foreColor = Color.Red;
                    printString = "Connection invalid";
                    break;
                // Any status other than the three above shows the value's ToString text in the
                // colour chosen earlier.
                default:
                    printString = taxValue.ToString();
                    break;
            }

            // Text stays on a single line, is cut with an ellipsis when too wide, and is centred
            // vertically.
            using (StringFormat format = new StringFormat(StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap))
            using (SolidBrush brush = new SolidBrush(foreColor))
            {
                format.Alignment = StringAlignment.Near;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;


                //Format graphic object and print it to the control
                graphics.DrawString(printString, cellStyle.Font, brush,
                    new RectangleF(cellBounds.Left, cellBounds.Top, cellBounds.Width, cellBounds.Height), format);
            }
        }
        /// <summary>
        /// A fresh, unreferenced thread is created per call, with the taxonomy value as its start
        /// argument.
        /// </summary>
        private void TriggerTermSetFetch(SharePointTaxonomyValue taxonomyValue)
        {
            ParameterizedThreadStart fetchThread = new ParameterizedThreadStart(TermSetFetch);
            Thread userThread = new Thread(fetchThread);
            userThread.Start(taxonomyValue);
        }
        /// <summary>
        /// Executes on the fetch thread, and its only work is reading the TermSet property.
        /// </summary>
        private void TermSetFetch(object oTaxonomyValue)
        {
            SharePointTaxonomyValue taxVal = oTaxonomyValue as SharePointTaxonomyValue;
            if (taxVal == null)
                return;

            Brabefen.SharePoint.Taxonomy.SPTermSet termSet = taxVal.TermSet;
        }
        /// <summary>
        /// When called off the grid's thread, it invokes itself on that thread and returns. On the
        /// grid's thread it invalidates the grid so cells repaint with the new status. A cell
        /// detached from its grid returns early, and exceptions are ignored.
        /// </summary>
        private void On_SPTaxonomyValue_FinishedLoading(object sender, EventArgs args)
        {
            try
            {
                if (DataGridView == null)
                    return;
                if (DataGridView.InvokeRequired)
                {
                    DataGridView.Invoke(new EventHandler(On_SPTaxonomyValue_FinishedLoading));
                    return;
                }
                DataGridView.Invalidate();
            }
            catch (Exception) { }
        }
        #endregion
    }
    public class DataGridViewTaxonomyColumn : DataGridViewColumn
    {
        public DataGridViewTaxonomyColumn()
            : base(new DataGridViewTaxonomyCell())
        {

        }
        /// <summary>
        /// Only null or a DataGridViewTaxonomyCell may be set as the template, and any other cell
        /// type raises InvalidCastException.
        /// </summary>
        public override DataGridViewCell CellTemplate
        {
            get
            {
                return base.CellTemplate;
            }
            set
            {
                if (value != null && !(value is DataGridViewTaxonomyCell))
                {
                    throw new System.InvalidCastException("Must be DataGridViewTaxonomyCell");
                }
                base.CellTemplate = value;
            }
        }
    }
}
