/*
 * Opens a modal TextMonikerEditor over the text monikers that the inherited GetTextMonikerList
 * builds from the descriptor context and the current value. It disposes the editor afterwards and
 * hands back the same value object it received.
 */
using System;
using System.Collections.Generic;
using Brabefen.Website;

namespace Brabefen.UI.Website.Widgets
{
    public class TextMonikerUITypeEditor : Brabefen.UI.WinForms.Widgets.TextMonikerUITypeEditor
    {
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public override object EditValue(
            System.ComponentModel.ITypeDescriptorContext context,
            System.IServiceProvider provider,
            object value)
        {
            List<Brabefen.Metabase.TextMoniker> monikerList = GetTextMonikerList(context, value);

            TextMonikerEditor uiEditor = new TextMonikerEditor(monikerList);
            // ShowDialog blocks until the user closes the editor, so Dispose below runs only after
            // editing ends.
            uiEditor.ShowDialog();

            uiEditor.Dispose();

            return value;
        }
    }
}
