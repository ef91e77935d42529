using System.Windows.Forms;

namespace Brabefen.UI.WinForms
{
    /// <summary>The product's message box.</summary>
    public static class FlatXtraMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }

        public static DialogResult Show(string text)
        {
            return MessageBox.Show(text);
        }
    }

    /// <summary>A fixed dialog with a table of rows over an OK and a Cancel button.</summary>
    public class SimpleDialog : Form
    {
        protected readonly TableLayoutPanel Rows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
        protected readonly Button OkButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
        protected readonly Button CancelDialogButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

        public SimpleDialog()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ShowIcon = false;
            Width = 460;
            Height = 240;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40 };
            buttons.Controls.Add(CancelDialogButton);
            buttons.Controls.Add(OkButton);
            Controls.Add(Rows);
            Controls.Add(buttons);
            AcceptButton = OkButton;
            CancelButton = CancelDialogButton;
        }

        protected T AddRow<T>(string label, T control) where T : Control
        {
            control.Width = 280;
            Rows.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            Rows.Controls.Add(control);
            return control;
        }
    }
}
