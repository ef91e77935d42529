using System.Drawing;
using System.Windows.Forms;

namespace Brabefen.Core
{
    /// <summary>A message box with a "Don't show this message again" box.</summary>
    public class HideableMessageBoxForm : Form
    {
        private readonly PictureBox w_icon = new PictureBox { Size = new Size(32, 32), Location = new Point(12, 12) };
        private readonly Label w_text = new Label { Location = new Point(56, 12), AutoSize = true, MaximumSize = new Size(380, 0) };
        private readonly CheckBox w_hide = new CheckBox { Text = "Don't show this message again", AutoSize = true, Dock = DockStyle.Left };
        private readonly FlowLayoutPanel w_buttons = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };

        public HideableMessageBoxForm()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 130);
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(8, 4, 8, 4) };
            bottom.Controls.Add(w_buttons);
            bottom.Controls.Add(w_hide);
            Controls.Add(w_icon);
            Controls.Add(w_text);
            Controls.Add(bottom);
        }

        public bool HideInFutureChecked
        {
            get { return w_hide.Checked; }
        }

        public void SetText(string text)
        {
            w_text.Text = text;
        }

        public void SetCaption(string caption)
        {
            Text = caption;
        }

        public void SetIcon(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error: w_icon.Image = SystemIcons.Error.ToBitmap(); break;
                case MessageBoxIcon.Warning: w_icon.Image = SystemIcons.Warning.ToBitmap(); break;
                case MessageBoxIcon.Question: w_icon.Image = SystemIcons.Question.ToBitmap(); break;
                case MessageBoxIcon.Information: w_icon.Image = SystemIcons.Information.ToBitmap(); break;
                default: w_icon.Image = null; break;
            }
        }

        /// <summary>Adds the buttons of the choice, in reading order, and makes the given one the default.</summary>
        public void SetButtons(MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton)
        {
            DialogResult[] results;
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: results = new[] { DialogResult.OK, DialogResult.Cancel }; break;
                case MessageBoxButtons.AbortRetryIgnore: results = new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore }; break;
                case MessageBoxButtons.YesNoCancel: results = new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }; break;
                case MessageBoxButtons.YesNo: results = new[] { DialogResult.Yes, DialogResult.No }; break;
                case MessageBoxButtons.RetryCancel: results = new[] { DialogResult.Retry, DialogResult.Cancel }; break;
                default: results = new[] { DialogResult.OK }; break;
            }
            w_buttons.Controls.Clear();
            for (int i = results.Length - 1; i >= 0; i--)
                w_buttons.Controls.Add(new Button { Text = results[i].ToString(), DialogResult = results[i] });
            int index = defaultButton == MessageBoxDefaultButton.Button3 ? 2 : defaultButton == MessageBoxDefaultButton.Button2 ? 1 : 0;
            AcceptButton = (Button)w_buttons.Controls[results.Length - 1 - System.Math.Min(index, results.Length - 1)];
            if (results.Length > 1 || results[0] == DialogResult.OK)
                CancelButton = (Button)w_buttons.Controls[0];
        }
    }
}
