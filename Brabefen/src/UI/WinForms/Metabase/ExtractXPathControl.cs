using System;
using System.Windows.Forms;
using Brabefen.Metabase.Options;

namespace Brabefen.UI.WinForms.Metabase
{
    /// <summary>Chooses what an XPath extraction returns: the matches' content or markup, the first or all matches, and the separator between them.</summary>
    public class ExtractXPathControl : UserControl
    {
        private readonly RadioButton w_rbContent = new RadioButton { Text = "Content only", Checked = true, AutoSize = true };
        private readonly RadioButton w_rbMarkup = new RadioButton { Text = "Content and markup", AutoSize = true };
        private readonly RadioButton w_rbFirst = new RadioButton { Text = "First match", Checked = true, AutoSize = true };
        private readonly RadioButton w_rbAll = new RadioButton { Text = "All matches, separated by", AutoSize = true };
        private readonly TextBox w_txtSeparator = new TextBox { Width = 60 };
        private readonly GroupBox w_grpFormat = new GroupBox { Text = "Return", Dock = DockStyle.Bottom, Height = 60 };

        public ExtractXPathControl()
        {
            FlowLayoutPanel detail = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            detail.Controls.AddRange(new Control[] { w_rbContent, w_rbMarkup });
            FlowLayoutPanel format = new FlowLayoutPanel { Dock = DockStyle.Fill };
            format.Controls.AddRange(new Control[] { w_rbFirst, w_rbAll, w_txtSeparator });
            w_grpFormat.Controls.Add(format);
            Controls.Add(detail);
            Controls.Add(w_grpFormat);
        }

        public ExtractContentOptions.ReturnDetail ReturnDetail
        {
            get { return w_rbMarkup.Checked ? ExtractContentOptions.ReturnDetail.ContentAndMarkup : ExtractContentOptions.ReturnDetail.ContentOnly; }
            set { (value == ExtractContentOptions.ReturnDetail.ContentAndMarkup ? w_rbMarkup : w_rbContent).Checked = true; }
        }

        public ExtractContentOptions.ReturnFormat ReturnFormat
        {
            get { return w_rbAll.Checked ? ExtractContentOptions.ReturnFormat.AllMatches : ExtractContentOptions.ReturnFormat.FirstMatch; }
            set { (value == ExtractContentOptions.ReturnFormat.AllMatches ? w_rbAll : w_rbFirst).Checked = true; }
        }

        public string Separator
        {
            get { return w_txtSeparator.Text; }
            set { w_txtSeparator.Text = value ?? ""; }
        }

        /// <summary>The return choices apply to XPath searches only.</summary>
        public bool FormatEnabled
        {
            get { return Enabled; }
            set { Enabled = value; }
        }
    }
}
