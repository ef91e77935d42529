using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using Brabefen.Metabase;

namespace Brabefen.UI.WinForms.Widgets
{
    /// <summary>Base of the property grid editors of stored texts: they open a dialog.</summary>
    public abstract class TextMonikerUITypeEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        /// <summary>The stored texts to edit: the value of each selected object's property, or the value itself.</summary>
        protected List<TextMoniker> GetTextMonikerList(ITypeDescriptorContext context, object value)
        {
            List<TextMoniker> monikers = new List<TextMoniker>();
            object[] instances = context == null ? null : context.Instance as object[];
            if (instances != null && context.PropertyDescriptor != null)
            {
                foreach (object instance in instances)
                {
                    TextMoniker moniker = context.PropertyDescriptor.GetValue(instance) as TextMoniker;
                    if (moniker != null)
                        monikers.Add(moniker);
                }
            }
            else if (value is TextMoniker)
            {
                monikers.Add((TextMoniker)value);
            }
            return monikers;
        }
    }
}
