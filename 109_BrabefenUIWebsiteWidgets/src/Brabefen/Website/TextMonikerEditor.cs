using System.Collections.Generic;
using System.Windows.Forms;
using Brabefen.Metabase;

namespace Brabefen.Website
{
    /// <summary>Shows the full text of each of the given stored texts, one per tab.</summary>
    public class TextMonikerEditor : Form
    {
        public TextMonikerEditor(List<TextMoniker> monikers)
        {
            Text = "Stored Content";
            Width = 640;
            Height = 480;
            StartPosition = FormStartPosition.CenterParent;
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            for (int i = 0; i < monikers.Count; i++)
            {
                TabPage page = new TabPage((i + 1).ToString());
                page.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = monikers[i].GetFullText() });
                tabs.TabPages.Add(page);
            }
            Controls.Add(tabs);
        }
    }
}
