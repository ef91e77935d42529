using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Brabefen.Actions;

namespace Brabefen.UI.WinForms.Components
{
    /// <summary>One page of a LeftNavigableTabsForm; SaveUI stores its controls into the options and says whether they are valid.</summary>
    public class TabbableControl : UserControl
    {
        /// <summary>The selections the configured action will run on.</summary>
        public virtual ActionContext Context { get; set; }

        public virtual bool SaveUI()
        {
            return true;
        }
    }

    /// <summary>A tab control the designer code initializes like other components.</summary>
    public class NavigationTabControl : TabControl, ISupportInitialize
    {
        public DevExpress.XtraEditors.LookAndFeelObject LookAndFeel { get; } = new DevExpress.XtraEditors.LookAndFeelObject();

        public void BeginInit() { }
        public void EndInit() { }
    }

    /// <summary>An options dialog with its pages as tabs down the left side; OK saves every page and closes only when all are valid.</summary>
    public class LeftNavigableTabsForm : DevExpress.XtraEditors.XtraForm
    {
        protected NavigationTabControl tabControl;
        private readonly Button w_btnOK = new Button { Text = "OK", Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
        private readonly Button w_btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
        private List<TabbableControl> m_tabs = new List<TabbableControl>();

        public LeftNavigableTabsForm()
        {
            tabControl = new NavigationTabControl { Dock = DockStyle.Fill, Alignment = TabAlignment.Left };
            Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 36 };
            w_btnOK.SetBounds(0, 6, 75, 24);
            w_btnCancel.SetBounds(0, 6, 75, 24);
            buttons.Controls.Add(w_btnOK);
            buttons.Controls.Add(w_btnCancel);
            buttons.Resize += (s, e) =>
            {
                w_btnCancel.Left = buttons.Width - 85;
                w_btnOK.Left = buttons.Width - 170;
            };
            Controls.Add(tabControl);
            Controls.Add(buttons);
            AcceptButton = w_btnOK;
            CancelButton = w_btnCancel;
            StartPosition = FormStartPosition.CenterParent;
            ConfigurationResult = ConfigurationResult.Cancel;
            w_btnOK.Click += (s, e) => Accept();
        }

        /// <summary>The selections the configured action will run on.</summary>
        public virtual ActionContext Context { get; set; }

        /// <summary>OK once the user accepted the pages, else Cancel.</summary>
        public ConfigurationResult ConfigurationResult { get; protected set; }

        public List<TabbableControl> Tabs
        {
            get { return m_tabs; }
            set
            {
                m_tabs = value ?? new List<TabbableControl>();
                tabControl.TabPages.Clear();
                foreach (TabbableControl tab in m_tabs)
                {
                    TabPage page = new TabPage(string.IsNullOrEmpty(tab.Text) ? Text : tab.Text);
                    tab.Dock = DockStyle.Fill;
                    page.Controls.Add(tab);
                    tabControl.TabPages.Add(page);
                }
            }
        }

        /// <summary>Saves every page; the dialog closes with OK when all pages are valid.</summary>
        public bool Accept()
        {
            foreach (TabbableControl tab in m_tabs)
                if (!tab.SaveUI())
                    return false;
            ConfigurationResult = ConfigurationResult.OK;
            DialogResult = DialogResult.OK;
            return true;
        }
    }
}
