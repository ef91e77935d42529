/*
 * Drop-down type editor for SharePointChoiceValue that edits a clone of the current value in a
 * SharePointChoiceValueEditControl and returns the edited result.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    /// <summary>
    /// This class allows users to edit SharePointChoiceValues in the DataGrid
    /// </summary>
    public class SharePointChoiceValueUITypeEditor : BaseSharePointDataValueUITypeEditor
    {
        #region Public Properties

        /// <summary>
        /// The editor service and value come from the inherited helpers. A value that is not a
        /// SharePointChoiceValue, including null, throws before any drop-down opens.
        /// DropDownControl returns when the drop-down closes, and dlg.Value is read before the
        /// using block disposes the control.
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IWindowsFormsEditorService edSvc = GetWindowsFormsEditorService(context, provider);

            value = GetValue(context, value);

            SharePointChoiceValue val = null;
            SharePointChoiceValue choiceVal = value as SharePointChoiceValue;

            if (choiceVal != null)
            {
                val = (SharePointChoiceValue)choiceVal.Clone();
            }

            if (val == null)
            {
                throw new Exception("Could not initialize value");
            }
            
            using (SharePointChoiceValueEditControl dlg = new SharePointChoiceValueEditControl())
            {
                dlg.Value = val;
                edSvc.DropDownControl(dlg);

                val = dlg.Value;
            }
            return val;
        }

        #endregion
    }
}
