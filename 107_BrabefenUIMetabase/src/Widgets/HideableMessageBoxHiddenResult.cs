/*
 * Defines two choices for a hideable message box's hidden result: the default button or the last
 * pressed button.
 */
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Brabefen.UI.WinForms;
using Brabefen.Actions;
using Brabefen.IO;
using Brabefen.UI.WinForms.Widgets;

namespace Brabefen.UI.Metabase.Widgets
{
	public enum HideableMessageBoxHiddenResult { DefaultButton, LastPressedButton };

}
