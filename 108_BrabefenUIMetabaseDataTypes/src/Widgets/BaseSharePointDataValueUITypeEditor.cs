using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    /// <summary>Base of the property grid editors of the SharePoint values: they edit in a drop-down.</summary>
    public abstract class BaseSharePointDataValueUITypeEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        protected IWindowsFormsEditorService GetWindowsFormsEditorService(ITypeDescriptorContext context, IServiceProvider provider)
        {
            IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            if (service == null)
                throw new InvalidOperationException("The editor needs a host that shows drop-down controls.");
            return service;
        }

        /// <summary>The value to edit: the given one, or for an empty property a new value of the property's type.</summary>
        protected object GetValue(ITypeDescriptorContext context, object value)
        {
            if (value == null && context != null && context.PropertyDescriptor != null)
                value = Activator.CreateInstance(context.PropertyDescriptor.PropertyType, context.PropertyDescriptor);
            return value;
        }
    }

    public class SharePointBcsValueUITypeEditor : BaseSharePointDataValueUITypeEditor
    {
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IWindowsFormsEditorService service = GetWindowsFormsEditorService(context, provider);
            SharePointBcsValue bcsValue = GetValue(context, value) as SharePointBcsValue;
            if (bcsValue == null)
                throw new Exception("Could not initialize value");
            bcsValue = (SharePointBcsValue)bcsValue.Clone();
            using (SharePointBcsValueEditControl editControl = new SharePointBcsValueEditControl())
            {
                editControl.Value = bcsValue;
                service.DropDownControl(editControl);
                return editControl.Value;
            }
        }
    }
}
