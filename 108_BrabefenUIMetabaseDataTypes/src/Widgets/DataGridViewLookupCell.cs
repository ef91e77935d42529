/*
 * Displays and edits SharePoint lookup values in a DataGridView column. The cell names its editing
 * control type and measures the value's text. It also paints either that text or a status message
 * based on the connection status of the value's field. While that status is unchecked or checking,
 * it draws grey "Loading..." and subscribes to the value's FinishedLoading event, whose handler
 * repaints the whole grid on the UI thread. When editing starts, a clone of the cell value loads
 * all its lookup items before the editing control receives it. A load failure is reported and
 * leaves the control disabled and empty. A separate suggestion type wraps one lookup string for
 * autocomplete and orders and equates suggestions by string comparison.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brabefen.SharePoint.DataTypes;
using Brabefen.GlobalServices;
using Brabefen.UI.WinForms.DataGridView;
using Brabefen.UI.Metabase.Widgets;


namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    public class DataGridViewLookupCell : DataGridViewTextBoxCell
    {
        public override System.Type EditType
        {
            get { return typeof(SharePointLookupValueEditControl); }
        }

        protected override Size GetPreferredSize(Graphics graphics, DataGridViewCellStyle cellStyle, int rowIndex, Size constraintSize)
        {
            // Any value that is not a lookup value, including null, falls back to the base text
            // box measurement.
            if (!(this.GetValue(rowIndex) is SharePointLookupValue value))
            {
                return base.GetPreferredSize(graphics, cellStyle, rowIndex, constraintSize);
            }

            string strValue = value.ToString();
            SizeF preferredSize = graphics.MeasureString(strValue, cellStyle.Font);
            preferredSize.Width += 1; //Text would get cutoff. Add a bit of space to display it in full.
            // ToSize truncates the fractional width and height, so the measured width can lose up
            // to one pixel.
            return preferredSize.ToSize();
        }

        public override System.Type ValueType
        {
            get { return typeof(SharePointLookupValue); }
        }

        public override object DefaultNewRowValue
        {
            get { return null; }
        }

        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            // The base call runs first so the grid's editing control already exists and is styled
            // before its value is replaced below.
            base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);

            SharePointLookupValue spLookupValue = null;

            if (Value == null)
            {
                // DefaultNewRowValue is null, so an empty cell skips item loading and ends with an
                // enabled control holding null.
                spLookupValue = (SharePointLookupValue)this.DefaultNewRowValue;
            }
            else
            {
                // The control receives the object returned by Clone, not the cell's stored
                // instance, so loading and editing act on that object.
                spLookupValue = (SharePointLookupValue)((SharePointLookupValue)Value).Clone();
            }

            // This is the control type named by EditType.
            SharePointLookupValueEditControl editingControl = DataGridView.EditingControl as SharePointLookupValueEditControl;

            bool errorsWhileLoadingLookups = false;
            try
            {
                // Items are fetched only when a field is attached; a value without a field goes
                // straight to the control.
                if (spLookupValue != null && spLookupValue.SpField != null)
                {
                    spLookupValue.GetAllLookupItems();
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.HandleException("Connection Failure", "Failed to connect to Lookup Field: " + ex.Message, ex);
                errorsWhileLoadingLookups = true;
            }

            // On a failed load the control is disabled and cleared, so no partly loaded value
            // reaches it.
            if (errorsWhileLoadingLookups)
            {
                editingControl.Enabled = false;
                editingControl.Value = null;
                return;
            }
           
            editingControl.Enabled = true;
            editingControl.Value = spLookupValue;
        }

        /// <summary>
        /// Matching ValueType means the formatted value is the lookup object itself rather than a
        /// string.
        /// </summary>
        public override System.Type FormattedValueType
        {
            get { return typeof(SharePointLookupValue); }
        }

        public override string ToString()
        {
            return base.ToString();
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // The base paints first; custom text is drawn over it only when the row's value is a
            // lookup value.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);

            if (!(GetValue(rowIndex) is SharePointLookupValue lookupValue))
            {
                return;
            }
            
            string text;
            Color foreColor;
            // Selected cells use the selection colour, and the status cases below keep it,
            // recolouring only unselected cells.
            if ((cellState & DataGridViewElementStates.Selected) != DataGridViewElementStates.None)
            {
                foreColor = cellStyle.SelectionForeColor;
            }
            else
            {
                foreColor = cellStyle.ForeColor;
            }
           
            // Status comes from the shared connection manager by the value's FieldId, so every
            // cell for that field shows the same state.
            SharePointResourceConnectionStatus status = SPFieldConnectionManager.Instance.GetSPFieldStatus(lookupValue.FieldId);

            switch (status)
            {
                case SharePointResourceConnectionStatus.Unchecked:
                    if ((cellState & DataGridViewElementStates.Selected) == DataGridViewElementStates.None)
                    {
                        foreColor = Color.Gray;
                    }
                    text = "Loading...";
                    // Paint runs many times, so removing before adding keeps repeated paints from
                    // stacking duplicate handlers on the same value.
                    lookupValue.FinishedLoading -= On_SPLookupFieldValue_FinishedLoading;
                    lookupValue.FinishedLoading += On_SPLookupFieldValue_FinishedLoading;
                    break;
                case SharePointResourceConnectionStatus.Checking:
                    if ((cellState & DataGridViewElementStates.Selected) == DataGridViewElementStates.None)
                    {
                        foreColor = Color.Gray;
                    }
                    text = "Loading...";
                    // Same unsubscribe-then-subscribe step as the unchecked case, written with an
                    // explicit delegate.
                    lookupValue.FinishedLoading -= new EventHandler(On_SPLookupFieldValue_FinishedLoading);
                    lookupValue.FinishedLoading += new EventHandler(On_SPLookupFieldValue_FinishedLoading);
                    break;
                case SharePointResourceConnectionStatus.Invalid:
                    if ((cellState & DataGridViewElementStates.Selected) == DataGridViewElementStates.None)
                    {
                        foreColor = Color.Red;
                    }
                    text = "Connection invalid";
                    break;
                case SharePointResourceConnectionStatus.Valid:
                // Valid and any other status show the value's own text.
                default:
                    text = lookupValue.ToString();
                    break;
            }

            // NoWrap keeps one line, and EllipsisCharacter trims overflow, so long values end in
            // "..." inside the cell.
            using (StringFormat format = new StringFormat(StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap))
            using (SolidBrush brush = new SolidBrush(foreColor))
            {
                format.Alignment = StringAlignment.Near;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                // Text is drawn across the full cell bounds, vertically centred.
                graphics.DrawString(text, cellStyle.Font, brush, new RectangleF(cellBounds.Left, cellBounds.Top, cellBounds.Width, cellBounds.Height), format);
            }
        }

        private void On_SPLookupFieldValue_FinishedLoading(object sender, EventArgs args)
        {
            try
            {

                // A cell removed from its grid has nothing to repaint.
                if (DataGridView == null)
                    return;

                if (DataGridView.InvokeRequired)
                {
                    // Loading may finish on a worker thread, so the handler re-runs itself on the
                    // grid's thread before touching the control.
                    DataGridView.Invoke(new EventHandler(On_SPLookupFieldValue_FinishedLoading));
                    return;
                }

                // The whole grid is invalidated, so every cell repaints and checks its field
                // status again.
                DataGridView.Invalidate();
            }
            catch (Exception) { }
        }

    }

    /// <summary>
    /// Wraps a single lookup string as an autocomplete suggestion whose name, detailed name and
    /// bound object are all that string.
    /// </summary>
    internal class LookupValueSuggestion : IAutoCompleteSuggestion, IComparable<IAutoCompleteSuggestion>, IComparable, IEquatable<IAutoCompleteSuggestion>
    {
        private readonly string m_lookupValue;

        public LookupValueSuggestion(string lookupValue)
        {
            // Rejecting null ensures every comparison below can call methods on the stored string.
            if (lookupValue == null)
                throw new ArgumentNullException("lookupValue");
            m_lookupValue = lookupValue;
        }

        public string DetailedName
        {
            get { return m_lookupValue; }
        }

        public string Name
        {
            get { return m_lookupValue; }
        }

        public object BoundObject
        {
            get { return m_lookupValue; }
        }

        public int CompareTo(IAutoCompleteSuggestion obj)
        {
            // A missing suggestion sorts before this one.
            if (obj == null)
                return 1;

            LookupValueSuggestion lookupSuggestion = obj as LookupValueSuggestion;
            if (lookupSuggestion == null)
                return Name.CompareTo(obj.Name);

            if (lookupSuggestion.m_lookupValue == m_lookupValue)
                return 0;

            // Otherwise string order decides, e.g. "apple" against "banana" gives a negative
            // result.
            int nameCompare = m_lookupValue.CompareTo(lookupSuggestion.m_lookupValue);
            return nameCompare == 0 ? DetailedName.CompareTo(lookupSuggestion.DetailedName) : nameCompare;
        }
        public int CompareTo(object other)
        {
            // Anything that is not a LookupValueSuggestion, including null, compares as smaller.
            if (!(other is LookupValueSuggestion)) return 1;
            return CompareTo((LookupValueSuggestion)other);
        }
        public bool Equals(IAutoCompleteSuggestion other)
        {
            // Two suggestions are equal exactly when comparison returns zero, i.e. their strings
            // match.
            return CompareTo(other) == 0;
        }
    }
}
