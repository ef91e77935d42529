/*
 * Edits a SharePoint taxonomy value in a property-grid drop-down. The value resolved by base-class
 * helpers is cloned and handed to an edit control shown through the Windows Forms editor service.
 * Whatever the control holds when the drop-down closes is returned.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.CompilerServices;
using System.Windows.Forms.Design;
using Brabefen.SharePoint;
using Brabefen.UI.Metabase.DataTypes.Widgets;

using System.ComponentModel.Design;
using System.Windows.Forms;
using Brabefen;
using Brabefen.SharePoint.Adapters;
using Brabefen.UI.Metabase.DataTypes;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    public class SharePointTaxonomyValueUITypeEditor : BaseSharePointDataValueUITypeEditor
    {
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IWindowsFormsEditorService service = GetWindowsFormsEditorService(context, provider);
            value = GetValue(context, value);
            SharePointTaxonomyValue sharePointTaxonomyValue = null;
            // Null or any other type leaves the variable null, so the check below throws.
            if (value is SharePointTaxonomyValue)
            {
                sharePointTaxonomyValue = (SharePointTaxonomyValue)((SharePointTaxonomyValue)value).Clone();
            }
            if (sharePointTaxonomyValue == null)
            {
                throw new Exception("Could not initialize value");
            }
            using (SharePointTaxonomyValueEditControl sharePointTaxonomyValueEditControl = new SharePointTaxonomyValueEditControl())
            {
                sharePointTaxonomyValueEditControl.Value = sharePointTaxonomyValue;
                // Blocks until the drop-down closes.
                service.DropDownControl(sharePointTaxonomyValueEditControl);
                // Read back inside the using block, before the control is disposed.
                sharePointTaxonomyValue = sharePointTaxonomyValueEditControl.Value;
            }
            return sharePointTaxonomyValue;
        }
    }
}
