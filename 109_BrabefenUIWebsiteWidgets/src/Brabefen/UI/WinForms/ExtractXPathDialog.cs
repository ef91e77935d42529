using System.Windows.Forms;
using Brabefen.Metabase.Options;
using Brabefen.UI.WinForms.Metabase;

namespace Brabefen.UI.WinForms
{
    /// <summary>Confirms an XPath extraction: what it reads and writes, and what it returns (taken into the options on OK).</summary>
    public class ExtractXPathDialog : SimpleDialog
    {
        private readonly ExtractContentOptions m_options;
        private readonly ExtractXPathControl w_extractXPath = new ExtractXPathControl { Height = 110 };

        public ExtractXPathDialog(ExtractContentOptions options)
        {
            m_options = options;
            Text = "Extract XPath";
            Height = 330;
            AddRow("XPath", new TextBox { ReadOnly = true, Text = options.SearchExpression });
            AddRow("From", new TextBox { ReadOnly = true, Text = options.SourceProperty });
            AddRow("To column", new TextBox { ReadOnly = true, Text = options.TargetProperty });
            AddRow("Return", w_extractXPath);
            w_extractXPath.ReturnDetail = options.Detail;
            w_extractXPath.ReturnFormat = options.Format;
            w_extractXPath.Separator = options.Separator;
            OkButton.Click += (s, e) =>
            {
                m_options.Detail = w_extractXPath.ReturnDetail;
                m_options.Format = w_extractXPath.ReturnFormat;
                m_options.Separator = w_extractXPath.Separator;
            };
        }
    }

    /// <summary>Asks before content is extracted for several items; HideWarning says the user wants no more of these.</summary>
    public class ExtractContentMultipleItemsWarningDialog : SimpleDialog
    {
        private readonly CheckBox w_cbHide = new CheckBox { Text = "Do not show this warning again", AutoSize = true };

        public ExtractContentMultipleItemsWarningDialog(string title, string message)
        {
            Text = title;
            Rows.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new System.Drawing.Size(420, 0) });
            Rows.SetColumnSpan(Rows.Controls[Rows.Controls.Count - 1], 2);
            Rows.Controls.Add(w_cbHide);
            Rows.SetColumnSpan(w_cbHide, 2);
        }

        public bool HideWarning
        {
            get { return w_cbHide.Checked; }
        }
    }
}
