/*
 * A grid cell that holds a SharePointChoiceValue, edits it in a SharePointChoiceValueEditControl
 * and draws its own text. The text depends on the status that SPFieldConnectionManager reports for
 * the value's field: loading, connection invalid, or the value itself. While that status is
 * pending, Paint subscribes to the value's FinishedLoading event, and the handler repaints the
 * grid so the next Paint can show the loaded text. Editing starts from a clone of the stored
 * value, whose choices are fetched before the clone is given to the control.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Brabefen;
using Brabefen.Explorer;
using Brabefen.SharePoint.Adapters;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    public class DataGridViewChoiceCell : DataGridViewTextBoxCell
    {
        #region Overridden Cell Properties

        public override Type EditType
        {
            get
            {
                return typeof(SharePointChoiceValueEditControl);
            }
        }

        protected override Size GetPreferredSize(Graphics graphics,
                                                 DataGridViewCellStyle cellStyle, int rowIndex,
                                                 Size constraintSize)
        {
            // Only choice values get a custom size: the width and height of the value's text plus
            // one pixel of width. Any other value, including null, uses the base text-box sizing.
            if (!(GetValue(rowIndex) is SharePointChoiceValue cv))
                return base.GetPreferredSize(graphics, cellStyle, rowIndex,
                                                constraintSize);
            var strVal = cv.ToString();
            var sz = graphics.MeasureString(strVal, cellStyle.Font);
            sz.Width += 1;
            return sz.ToSize();
        }

        public override Type ValueType
        {
            get
            {
                return typeof(SharePointChoiceValue);
            }
        }

        public override object DefaultNewRowValue
        {
            get
            {
                // When the cell's Value is null, InitializeEditingControl takes this null, skips
                // loading choices and enables the control with a null value.
                return null;
            }
        }

        public override void InitializeEditingControl(int rowIndex, object
            initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);

            SharePointChoiceValue value;
            if (Value == null)
                value = (SharePointChoiceValue)DefaultNewRowValue;
            else
                value = (SharePointChoiceValue)((SharePointChoiceValue)this.Value).Clone();

            var ctl = DataGridView.EditingControl as SharePointChoiceValueEditControl;
            var bThrow = false;

            try
            {
                // Choices are only fetched when there is a value with a field to read them from.
                if (value != null && value.SpField != null)
                    value.GetAllChoices();
            }
            catch (Exception ex)
            {
                GlobalServices.ErrorHandler.HandleException("Connection Failure",
                                             "Failed to connect to Choice Field: " + ex.Message, ex);
                // Once the failure has been reported through the global error handler, the flag
                // makes the code below disable the control instead of rethrowing.
                bThrow = true;
            }

            //If a connection failure occurred (denoted as bThrow) set the value to null
            // and disable the control....
            if (bThrow)
            {
                ctl.Enabled = false;
                ctl.Value = null;
            }
            else
            {
                ctl.Enabled = true;
                ctl.Value = value;
            }
        }

        public override Type FormattedValueType
        {
            get
            {
                return typeof(SharePointChoiceValue);
            }
        }

        public override string ToString()
        {
            return base.ToString();
        }

        protected override void Paint(Graphics graphics,
            Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
            DataGridViewElementStates cellState, object value,
            object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle,
            DataGridViewAdvancedBorderStyle advancedBorderStyle,
            DataGridViewPaintParts paintParts)
        {
            // The base painting runs first; the text chosen below is then drawn over the cell
            // bounds.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState,
                       value, formattedValue, errorText, cellStyle,
                       advancedBorderStyle, paintParts);

            if (!(GetValue(rowIndex) is SharePointChoiceValue cv))
                return;

            string strVal;
            Color foreClr;
            // A selected cell keeps the selection fore colour; the status cases below only
            // recolour unselected cells.
            if ((cellState & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected)
            {
                foreClr = cellStyle.SelectionForeColor;
            }
            else
            {
                foreClr = cellStyle.ForeColor;
            }
            var resConnStatus = SPFieldConnectionManager.Instance.GetSPFieldStatus(cv.FieldId);

            switch(resConnStatus)
            {
                // Unchecked and Checking are handled the same way: gray "Loading..." text until
                // the field's status is known.
                case SharePointResourceConnectionStatus.Unchecked:
                    if ((cellState & DataGridViewElementStates.Selected) != DataGridViewElementStates.Selected)
                        foreClr = Color.Gray;

                    strVal = "Loading...";

                    // Removing the handler before adding it keeps repeated paints from attaching
                    // it more than once from this cell.
                    cv.FinishedLoading -= On_SPChoiceFieldValue_FinishedLoading;
                    cv.FinishedLoading += On_SPChoiceFieldValue_FinishedLoading;

                    break;
                case SharePointResourceConnectionStatus.Checking:
                    if ((cellState & DataGridViewElementStates.Selected) != DataGridViewElementStates.Selected)
                        foreClr = Color.Gray;

                    strVal = "Loading...";

                    cv.FinishedLoading -= On_SPChoiceFieldValue_FinishedLoading;
                    cv.FinishedLoading += On_SPChoiceFieldValue_FinishedLoading;

                    break;
                // An invalid connection shows red text, or the selection colour if the cell is
                // selected.
                case SharePointResourceConnectionStatus.Invalid:
                    if((cellState & DataGridViewElementStates.Selected) != DataGridViewElementStates.Selected)
                        foreClr = Color.Red;

                    strVal = "Connection invalid";
                    break;
                // Any other status shows the value's own text.
                default:
                    strVal = cv.ToString();
                    break;
            }

            // The text is drawn on one line, left-aligned and vertically centred, and is cut with
            // an ellipsis if it is wider than the cell.
            using (var brush = new SolidBrush(foreClr))
            using (var sf = new StringFormat(StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap)
            {
                Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter
            })
            graphics.DrawString(strVal, cellStyle.Font,
                                brush,
                                new RectangleF(cellBounds.Left, cellBounds.Top,
                                               cellBounds.Width, cellBounds.Height), sf);
        }

        private void On_SPChoiceFieldValue_FinishedLoading(object sender, EventArgs args)
        {
            try
            {
                // A cell no longer in a grid has nothing to repaint.
                if (DataGridView == null)
                    return;
                if (DataGridView.InvokeRequired)
                {
                    // The event may be raised on a thread other than the grid's, so the handler
                    // calls itself again on the grid's thread.
                    DataGridView.Invoke(new EventHandler(On_SPChoiceFieldValue_FinishedLoading), sender, args);
                    return;
                }
                // Repainting the grid calls Paint again, which then reads the updated status.
                DataGridView.Invalidate();
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
