/*
 * Custom DataGridView column and cell for SharePointBcsValue values. Painting asks
 * SPExternalContentTypeConnectionManager for the status of the value's external content type.
 * While that status is Unchecked, the cell starts a thread to read the content type and subscribes
 * to the value's FinishedLoading event, so the grid repaints once loading ends. Editing probes the
 * connection first, then gives a SharePointBcsValueEditControl a clone of the value, or disables
 * the control if the probe throws.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    public class DataGridViewBcsCell : DataGridViewTextBoxCell
    {
        #region Public Properties
        public override Type EditType { get { return typeof(SharePointBcsValueEditControl); } }
        /// <summary>
        /// Sizes the cell to the value's ToString text, and a null or non-BCS value falls back to
        /// the base size. Width is padded by one before ToSize truncates, so text measuring 80.4 by
        /// 15.7 gives 81 by 15.
        /// </summary>
        protected override Size GetPreferredSize(Graphics graphics, DataGridViewCellStyle cellStyle, int rowIndex, Size constraintSize)
        {
            SharePointBcsValue bcsValue = GetValue(rowIndex) as SharePointBcsValue;
            if (bcsValue == null)
            {
                return base.GetPreferredSize(graphics, cellStyle, rowIndex, constraintSize);
            }
            else
            {
                string printValue = bcsValue.ToString();
                SizeF preferredSize = graphics.MeasureString(printValue, cellStyle.Font);
                preferredSize.Width = preferredSize.Width + 1;
                return preferredSize.ToSize();
            }
        }
        public override Type ValueType
        {
            get { return typeof(SharePointBcsValue); }
        }
        public override object DefaultNewRowValue
        {
            get { return null; }
        }
        /// <summary>
        /// Runs after the base sets up the editing control. Edits act on the clone rather than on
        /// the object the cell holds, and a null Value stays null because DefaultNewRowValue is
        /// null.
        /// </summary>
        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
            SharePointBcsValue newValue = null;
            if (Value == null)
            {
                newValue = (SharePointBcsValue)DefaultNewRowValue;
            }
            else
            {
                newValue = (SharePointBcsValue)((SharePointBcsValue)Value).Clone();
            }
            SharePointBcsValueEditControl editControl = DataGridView.EditingControl as SharePointBcsValueEditControl;

            bool failed = false;
            try
            {
                // GetExternalItems is called only to test that the content type can be reached
                // with the value's FinderOperation, and its result is discarded. A null value or
                // content type skips the test.
                if(newValue != null && newValue.ExternalContentType != null)
                    newValue.ExternalContentType.GetExternalItems(newValue.FinderOperation);
            }
            catch (Exception ex)
            {
                GlobalServices.ErrorHandler.HandleException("Connection Failure", "Failed to connect to ExternalContentType: " + ex.Message, ex);
                failed = true;
            }
            // After a failed probe the error has already gone to GlobalServices.ErrorHandler, and
            // the control is shown disabled and empty.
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
            get { return typeof(SharePointBcsValue); }
        }

        public override string ToString()
        {
            return base.ToString();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The base paints the standard cell parts first, then the status or value text is drawn
        /// over the whole cell bounds. A null or non-BCS value leaves only the base painting.
        /// </summary>
        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);

            SharePointBcsValue bcsValue = GetValue(rowIndex) as SharePointBcsValue;
            if (bcsValue == null)
                return;

            string printString;

            Color foreColor;
            // Selected cells keep the selection fore colour in every status. Only unselected cells
            // switch to gray while loading or red for an invalid connection.
            if ((cellState & DataGridViewElementStates.Selected) != 0)
            {
                foreColor = cellStyle.SelectionForeColor;
            }
            else
            {
                foreColor = cellStyle.ForeColor;
            }

            //Get status of bcs connection - if not connected, load externalContentType in background and update printing
            SharePointResourceConnectionStatus status = SPExternalContentTypeConnectionManager.Instance.GetExternalContentTypeStatus(new SPExternalContentTypeConnectionManager.Identifier(bcsValue.ExternalContentTypeNamespace, bcsValue.ExternalContentTypeName));
            switch (status)
            {
                // Unchecked is the only status that starts a fetch thread, one per paint for as
                // long as the status stays Unchecked.
                case SharePointResourceConnectionStatus.Unchecked:
                    //Initialize bcs connection
                    if ((cellState & DataGridViewElementStates.Selected) == 0)
                        foreColor = Color.Gray;
                    printString = "Loading...";
                    TriggerExternalContentTypeFetch(bcsValue);
                    // Removing before adding keeps at most one subscription of this handler on the
                    // value, however often the cell repaints.
                    bcsValue.FinishedLoading -= On_SPBcsValue_FinishedLoading;
                    bcsValue.FinishedLoading += On_SPBcsValue_FinishedLoading;
                    break;
                // No thread is started here, and the cell only subscribes so it is repainted when
                // FinishedLoading is raised.
                case SharePointResourceConnectionStatus.Checking:
                    if ((cellState & DataGridViewElementStates.Selected) == 0)
                        foreColor = Color.Gray;
                    printString = "Loading...";
                    bcsValue.FinishedLoading -= On_SPBcsValue_FinishedLoading;
                    bcsValue.FinishedLoading += On_SPBcsValue_FinishedLoading;
                    break;
                case SharePointResourceConnectionStatus.Invalid:
                    if ((cellState & DataGridViewElementStates.Selected) == 0)
                        foreColor = Color.Red;
                    printString = "Connection invalid";
                    break;
                default:
                    printString = bcsValue.ToString();
                    break;
            }

            // NoWrap with EllipsisCharacter trimming keeps the text on one line and ends it with
            // an ellipsis when it is wider than the cell.
            using (StringFormat format = new StringFormat(StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap))
            using (SolidBrush brush = new SolidBrush(foreColor))
            {
                format.Alignment = StringAlignment.Near;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;

                //Print it to the control
                graphics.DrawString(printString, cellStyle.Font, brush,
                    new RectangleF(cellBounds.Left, cellBounds.Top, cellBounds.Width, cellBounds.Height), format);
            }
        }
        /// <summary>
        /// Each call starts its own thread, keeps no reference to it, and passes the value as the
        /// start argument.
        /// </summary>
        private void TriggerExternalContentTypeFetch(SharePointBcsValue bcsValue)
        {
            ParameterizedThreadStart fetchThread = new ParameterizedThreadStart(ExternalContentTypeFetch);
            Thread userThread = new Thread(fetchThread);
            userThread.Start(bcsValue);

        }
        /// <summary>
        /// Runs on the fetch thread, and reading the ExternalContentType property is its only work.
        /// </summary>
        private void ExternalContentTypeFetch(object oBcsValue)
        {
            SharePointBcsValue bcsValue = oBcsValue as SharePointBcsValue;
            if (bcsValue == null)
                return;

            Brabefen.SharePoint.BCS.SPExternalContentType exContentType = bcsValue.ExternalContentType;
        }
        /// <summary>
        /// Uses InvokeRequired to re-enter itself on the grid's thread through Invoke, then
        /// invalidates the whole grid so Paint reads the current status. It returns when the cell
        /// is not in a grid, and any exception is swallowed.
        /// </summary>
        private void On_SPBcsValue_FinishedLoading(object sender, EventArgs args)
        {
            try
            {
                if (DataGridView == null)
                    return;
                if (DataGridView.InvokeRequired)
                {
                    DataGridView.Invoke(new EventHandler(On_SPBcsValue_FinishedLoading));
                    return;
                }
                DataGridView.Invalidate();
            }
            catch (Exception) { }
        }
        #endregion
    }
    public class DataGridViewBcsColumn : DataGridViewColumn
    {
        public DataGridViewBcsColumn()
            : base(new DataGridViewBcsCell())
        {

        }
        /// <summary>
        /// The setter accepts null or a DataGridViewBcsCell and throws InvalidCastException for any
        /// other cell type.
        /// </summary>
        public override DataGridViewCell CellTemplate
        {
            get
            {
                return base.CellTemplate;
            }
            set
            {
                if (value != null && !(value is DataGridViewBcsCell))
                {
                    throw new System.InvalidCastException("Must be DataGridViewBcsCell");
                }
                base.CellTemplate = value;
            }
        }
    }
}
