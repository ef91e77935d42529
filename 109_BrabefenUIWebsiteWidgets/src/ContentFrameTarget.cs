/*
 * Windows Forms control with a toolbar that binds one content frame to a workspace: choosing the
 * record field it shows, how that field is rendered, and offering the field's current value as a
 * clickable address. Setting Workspace subscribes to three workspace events, rebuilds the field
 * menu and refreshes the toolbar. The field menu lists only Url and TextMoniker properties, each
 * item tagged with its PropertyDescriptor. Picking an item writes the choice into the workspace's
 * frame 1 or frame 2 slot, chosen by FrameNumber, and commits it. The mode menu sets
 * VisualizeMode, which refreshes the toolbar and raises VisualizeModeChanged.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Brabefen.Metabase;
using Brabefen.Metabase.DataTypes;
using Brabefen.Website.Browser;
using System.Drawing;
using System.ComponentModel;
using Brabefen.UI.WinForms;
using System.Diagnostics;

namespace Brabefen.UI.Website.Widgets
{
    /// <summary>
    /// Summary description for ContentFrameTarget.
    /// </summary>
    public class ContentFrameTarget : UserControl
    {
        /// <summary>
        /// Kept so the exact same delegate can be removed from the old workspace's list view when
        /// the workspace is replaced.
        /// </summary>
        private EventHandler m_currentIndexChangedHandler;
        private ToolStrip w_toolStrip;
        private ToolStripDropDownButton w_toolStripDropDownVisualize;
        private ToolStripMenuItem w_mnuText;
        private ToolStripMenuItem w_mnuBrowser;
        private ToolStripMenuItem w_mnuXHTML;
        private ToolStripMenuItem w_mnuXML;
        private ToolStripDropDownButton w_toolStripDropDownField;
        private ContextMenuStrip w_contextMenuURL;
        private ToolStripMenuItem w_toolStripMenuItemCopy;
        private ToolStripMenuItem w_toolStripMenuItemOpen;
        private ToolStripButton w_toolStripButtonURL;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        private Workspace m_workspace = null;
        /// <summary>
        /// A value of 1 selects the workspace's frame 1 property; any other value selects frame 2.
        /// </summary>
        private int m_iFrameNumber = 1;
        /// <summary>
        /// UpdateUI re-syncs the four mode menu checks to this value, but only once a
        /// ViewingProperty exists.
        /// </summary>
        private VisualizeMode m_iVisualizeMode = VisualizeMode.Rendered;
        /// <summary>
        /// These delegate instances are stored so that -= in DetachWorkspace removes exactly what
        /// += in the Workspace setter added.
        /// </summary>
        private Workspace.SettingsChangedHandler m_settingsChangedHandler;
        private Workspace.PropertiesChangedHandler m_propertiesChangedHandler;

        public delegate void VisualizeModeChangedHandler(VisualizeMode mode);

        /// <summary>
        /// Raised only when the mode actually changes, and only after the toolbar has been
        /// refreshed.
        /// </summary>
        public event VisualizeModeChangedHandler VisualizeModeChanged;

        /// <summary>
        /// Constructor 
        /// </summary>
        public ContentFrameTarget()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DetachWorkspace();
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ContentFrameTarget));
            this.w_toolStrip = new System.Windows.Forms.ToolStrip();
            this.w_toolStripDropDownField = new System.Windows.Forms.ToolStripDropDownButton();
            this.w_toolStripButtonURL = new System.Windows.Forms.ToolStripButton();
            this.w_toolStripDropDownVisualize = new System.Windows.Forms.ToolStripDropDownButton();
            this.w_mnuText = new System.Windows.Forms.ToolStripMenuItem();
            this.w_mnuBrowser = new System.Windows.Forms.ToolStripMenuItem();
            this.w_mnuXHTML = new System.Windows.Forms.ToolStripMenuItem();
            this.w_mnuXML = new System.Windows.Forms.ToolStripMenuItem();
            this.w_contextMenuURL = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.w_toolStripMenuItemCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.w_toolStripMenuItemOpen = new System.Windows.Forms.ToolStripMenuItem();
            this.w_toolStrip.SuspendLayout();
            this.w_contextMenuURL.SuspendLayout();
            this.SuspendLayout();
            // 
            // w_toolStrip
            // 
            this.w_toolStrip.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
            this.w_toolStrip.CanOverflow = false;
            this.w_toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_toolStripDropDownField,
            this.w_toolStripButtonURL,
            this.w_toolStripDropDownVisualize});
            resources.ApplyResources(this.w_toolStrip, "w_toolStrip");
            this.w_toolStrip.Name = "w_toolStrip";
            this.w_toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.w_toolStrip.Paint += new System.Windows.Forms.PaintEventHandler(this.On_toolStrip_Paint);
            // 
            // w_toolStripDropDownField
            // 
            this.w_toolStripDropDownField.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            resources.ApplyResources(this.w_toolStripDropDownField, "w_toolStripDropDownField");
            this.w_toolStripDropDownField.Name = "w_toolStripDropDownField";
            this.w_toolStripDropDownField.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            // 
            // w_toolStripButtonURL
            // 
            resources.ApplyResources(this.w_toolStripButtonURL, "w_toolStripButtonURL");
            this.w_toolStripButtonURL.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.w_toolStripButtonURL.Name = "w_toolStripButtonURL";
            this.w_toolStripButtonURL.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            this.w_toolStripButtonURL.Click += new System.EventHandler(this.On_toolStripMenuItemOpen_Click);
            this.w_toolStripButtonURL.MouseUp += new System.Windows.Forms.MouseEventHandler(this.On_toolStripButtonURL_MouseUp);
            this.w_toolStripButtonURL.TextChanged += new System.EventHandler(this.On_toolStripButtonURL_TextChanged);
            // 
            // w_toolStripDropDownVisualize
            // 
            this.w_toolStripDropDownVisualize.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.w_toolStripDropDownVisualize.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.w_toolStripDropDownVisualize.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_mnuText,
            this.w_mnuBrowser,
            this.w_mnuXHTML,
            this.w_mnuXML});
            this.w_toolStripDropDownVisualize.Image = global::Brabefen.UI.Website.Properties.Resources.Magnifying_Glass;
            resources.ApplyResources(this.w_toolStripDropDownVisualize, "w_toolStripDropDownVisualize");
            this.w_toolStripDropDownVisualize.Name = "w_toolStripDropDownVisualize";
            this.w_toolStripDropDownVisualize.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            // 
            // w_mnuText
            // 
            this.w_mnuText.Name = "w_mnuText";
            resources.ApplyResources(this.w_mnuText, "w_mnuText");
            this.w_mnuText.Click += new System.EventHandler(this.On_mnuText_Click);
            // 
            // w_mnuBrowser
            // 
            this.w_mnuBrowser.Checked = true;
            this.w_mnuBrowser.CheckState = System.Windows.Forms.CheckState.Checked;
            this.w_mnuBrowser.Name = "w_mnuBrowser";
            resources.ApplyResources(this.w_mnuBrowser, "w_mnuBrowser");
            this.w_mnuBrowser.Click += new System.EventHandler(this.On_mnuBrowser_Click);
            // 
            // w_mnuXHTML
            // 
            this.w_mnuXHTML.Name = "w_mnuXHTML";
            resources.ApplyResources(this.w_mnuXHTML, "w_mnuXHTML");
            this.w_mnuXHTML.Click += new System.EventHandler(this.On_mnuXHTML_Click);
            // 
            // w_mnuXML
            // 
            this.w_mnuXML.Name = "w_mnuXML";
            resources.ApplyResources(this.w_mnuXML, "w_mnuXML");
            this.w_mnuXML.Click += new System.EventHandler(this.On_mnuXML_Click);
            // 
            // w_contextMenuURL
            // 
            this.w_contextMenuURL.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_toolStripMenuItemCopy,
            this.w_toolStripMenuItemOpen});
            this.w_contextMenuURL.Name = "w_contextMenuURL";
            this.w_contextMenuURL.ShowImageMargin = false;
            resources.ApplyResources(this.w_contextMenuURL, "w_contextMenuURL");
            // 
            // w_toolStripMenuItemCopy
            // 
            this.w_toolStripMenuItemCopy.Name = "w_toolStripMenuItemCopy";
            resources.ApplyResources(this.w_toolStripMenuItemCopy, "w_toolStripMenuItemCopy");
            this.w_toolStripMenuItemCopy.Click += new System.EventHandler(this.On_toolStripMenuItemCopy_Click);
            // 
            // w_toolStripMenuItemOpen
            // 
            this.w_toolStripMenuItemOpen.Name = "w_toolStripMenuItemOpen";
            resources.ApplyResources(this.w_toolStripMenuItemOpen, "w_toolStripMenuItemOpen");
            this.w_toolStripMenuItemOpen.Click += new System.EventHandler(this.On_toolStripMenuItemOpen_Click);
            // 
            // ContentFrameTarget
            // 
            this.Controls.Add(this.w_toolStrip);
            this.Name = "ContentFrameTarget";
            resources.ApplyResources(this, "$this");
            this.w_toolStrip.ResumeLayout(false);
            this.w_toolStrip.PerformLayout();
            this.w_contextMenuURL.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        public Brabefen.Metabase.Workspace Workspace
        {
            get { return m_workspace; }
            set
            {
                // Assigning the same workspace again skips rebinding and both refreshes.
                if (m_workspace == value)
                    return;

                // Unsubscribe from the old workspace first, so its events stop calling into this
                // control after the switch.
                DetachWorkspace();

                m_workspace = value;

                if (m_workspace != null)
                {
                    m_settingsChangedHandler = new Brabefen.Metabase.Workspace.SettingsChangedHandler(this.On_workspace_SettingsChanged);
                    m_workspace.SettingsChanged += m_settingsChangedHandler;
                    m_currentIndexChangedHandler = new EventHandler(On_workspace_CurrentIndexChanged);
                    m_workspace.Records.ListView.CurrentIndexChanged += m_currentIndexChangedHandler;
                    m_propertiesChangedHandler = new Brabefen.Metabase.Workspace.PropertiesChangedHandler(On_workspace_PropertiesChanged);
                    m_workspace.PropertiesChanged += m_propertiesChangedHandler;
                }

                // Fields are rebuilt before the UI refresh so that the check pass in UpdateUI sees
                // the new items. With a null workspace, UpdateProperties leaves the menu as it was
                // and UpdateUI returns early.
                UpdateProperties();
                UpdateUI();
            }
        }

        /// <summary>
        /// Unsubscribes the handlers from the current workspace, if any, and clears them. The
        /// workspace itself is left assigned; the Workspace setter replaces it afterwards.
        /// </summary>
        private void DetachWorkspace()
        {
            if (m_workspace != null)
            {
                m_workspace.SettingsChanged -= m_settingsChangedHandler;
                m_settingsChangedHandler = null;
                m_workspace.Records.ListView.CurrentIndexChanged -= m_currentIndexChangedHandler;
                m_currentIndexChangedHandler = null;
                m_workspace.PropertiesChanged -= this.m_propertiesChangedHandler;
                this.m_propertiesChangedHandler = null;
            }
        }

        public int FrameNumber
        {
            get { return m_iFrameNumber; }
            set { m_iFrameNumber = value; }
        }

        public VisualizeMode VisualizeMode
        {
            get { return m_iVisualizeMode; }
            set
            {
                if (m_iVisualizeMode != value)
                {
                    m_iVisualizeMode = value;
                    UpdateUI();
                    if (VisualizeModeChanged != null)
                        VisualizeModeChanged(m_iVisualizeMode);
                }
            }
        }

        #region Handlers and Updaters
        /// <summary>
        /// The choice is stored in the workspace per frame, so two of these controls with
        /// FrameNumber 1 and 2 can share one workspace without overwriting each other.
        /// </summary>
        public PropertyDescriptor ViewingProperty
        {
            get
            {
                if (Workspace == null)
                    return null;
                if (FrameNumber == 1)
                    return Workspace.BrowserViewFrame1Property;
                else
                    return Workspace.BrowserViewFrame2Property;
            }
            set
            {
                if (Workspace == null)
                    return;
                if (FrameNumber == 1)
                    Workspace.BrowserViewFrame1Property = value;
                else
                    Workspace.BrowserViewFrame2Property = value;

                // Commits on every set, even when the value is unchanged.
                Workspace.CommitChanges();
            }
        }

        public string URL
        {
            get
            {
                // Any failure, such as a null ViewingProperty, no current record, or GetValue
                // throwing, falls through to the empty string. That empty text then hides the
                // button in UpdateUI.
                try
                {
                    object oUrl = ViewingProperty.GetValue(Workspace.Records.ListView.CurrentObject);
                    if (oUrl != null)
                        return oUrl.ToString();
                }
                catch { }
                return string.Empty;
            }
        }

        public void UpdateUI()
        {
            try
            {
                // Unlike UpdateProperties, this does not marshal to the UI thread; a call from
                // another thread simply skips the refresh.
                if (ViewingProperty == null || w_toolStrip.InvokeRequired)
                    return;
                w_toolStripDropDownField.Text = ViewingProperty.Name + ": ";

                // Each item's Tag is compared by reference with the current descriptor, and
                // Checked is written only when its state differs.
                foreach (var item in w_toolStripDropDownField.DropDownItems.OfType<ToolStripMenuItem>())
                    if (item.Checked != (item.Tag == ViewingProperty))
                        item.Checked = (item.Tag == ViewingProperty);

                // TextMoniker fields have no address, so the button is hidden for them. For Url
                // fields, the button is hidden while the value is empty.
                if (ViewingProperty.PropertyType == typeof(TextMoniker))
                {
                    w_toolStripButtonURL.Visible = false;
                }
                else
                {
                    w_toolStripButtonURL.Text = URL;
                    w_toolStripButtonURL.Visible = !string.IsNullOrEmpty(w_toolStripButtonURL.Text);
                }

                w_mnuText.Checked = (VisualizeMode == VisualizeMode.Text);
                w_mnuXHTML.Checked = (VisualizeMode == VisualizeMode.XHtml);
                w_mnuBrowser.Checked = (VisualizeMode == VisualizeMode.Rendered);
                w_mnuXML.Checked = (VisualizeMode == VisualizeMode.Xml);

                // The label is the prefix plus the text of the checked mode item, for example
                // "Visualise as: " followed by w_mnuXML's resource text.
                w_toolStripDropDownVisualize.Text = "Visualise as: ";
                switch (VisualizeMode)
                {
                    case VisualizeMode.Text: w_toolStripDropDownVisualize.Text += w_mnuText.Text; break;
                    case VisualizeMode.XHtml: w_toolStripDropDownVisualize.Text += w_mnuXHTML.Text; break;
                    case VisualizeMode.Rendered: w_toolStripDropDownVisualize.Text += w_mnuBrowser.Text; break;
                    case VisualizeMode.Xml: w_toolStripDropDownVisualize.Text += w_mnuXML.Text; break;
                    default: break;
                }
            }
            catch (Exception) { }
        }

        private delegate void UpdatePropertiesDelegate();
        /// <summary>
        /// Marshals onto the UI thread, first through this control and then through the tool strip
        /// that owns the field button, before rebuilding the menu.
        /// </summary>
        private void UpdateProperties()
        {
            if (InvokeRequired)
            {
                Invoke(new UpdatePropertiesDelegate(UpdateProperties));
                return;
            }

            ToolStrip toolStrip = w_toolStripDropDownField.Owner;

            if (toolStrip != null && toolStrip.InvokeRequired)
            {
                toolStrip.Invoke(new UpdatePropertiesDelegate(UpdateProperties));
                return;
            }

            if (m_workspace != null)
            {
                // Items are recreated from scratch on each call. The initial check of each item
                // uses reference equality with ViewingProperty.
                w_toolStripDropDownField.DropDownItems.Clear();

                foreach (PropertyDescriptor prop in m_workspace.GetProperties())
                {
                    if (prop.PropertyType == typeof(Url) || prop.PropertyType == typeof(TextMoniker))
                    {
                        ToolStripMenuItem mnuItemProperty = new ToolStripMenuItem();
                        mnuItemProperty.Text = prop.Name;
                        mnuItemProperty.Checked = (prop == this.ViewingProperty);
                        mnuItemProperty.Click += On_mnuItemPropertyChange_Click;
                        mnuItemProperty.Tag = prop;
                        w_toolStripDropDownField.DropDownItems.Add(mnuItemProperty);
                    }
                }
            }
        }
        #endregion

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // Delete and any key combination with the Control bit set are reported as handled and
            // never reach base processing. For example, Ctrl+C carries the Control flag, so the
            // AND is nonzero and the key is swallowed.
            if (keyData == Keys.Delete || (((int)keyData) & (int)Keys.Control) > 0)
            {
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        #region Events

        /// <summary>
        /// Settings changes, such as a new field selection committed through ViewingProperty,
        /// refresh the toolbar.
        /// </summary>
        private void On_workspace_SettingsChanged()
        {
            UpdateUI();
        }

        /// <summary>
        /// Moving to another record changes the address that URL reads, so the button text is
        /// refreshed.
        /// </summary>
        private void On_workspace_CurrentIndexChanged(object sender, EventArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// A change in the workspace's property list rebuilds the field menu; UpdateProperties
        /// handles thread marshalling itself.
        /// </summary>
        private void On_workspace_PropertiesChanged()
        {
            this.UpdateProperties();
        }

        #region View Mode Menu Items
        private void On_mnuText_Click(object sender, EventArgs e)
        {
            VisualizeMode = VisualizeMode.Text;
        }

        private void On_mnuBrowser_Click(object sender, EventArgs e)
        {
            VisualizeMode = VisualizeMode.Rendered;
        }

        private void On_mnuXHTML_Click(object sender, EventArgs e)
        {
            VisualizeMode = VisualizeMode.XHtml;
        }

        private void On_mnuXML_Click(object sender, EventArgs e)
        {
            VisualizeMode = VisualizeMode.Xml;
        }
        #endregion

        private void On_toolStripButtonURL_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                ToolStripButton btn = (ToolStripButton)sender;
                // The button's Bounds are added to the mouse offset within the button. For
                // example, a button at X=80 clicked at e.X=15 shows the menu at X=95 relative to
                // this control.
                w_contextMenuURL.Show(this, btn.Bounds.X + e.X, btn.Bounds.Y + e.Y);
            }
        }

        private void On_toolStripButtonURL_TextChanged(object sender, EventArgs e)
        {
            // An empty address hides the button entirely; any other text shows it and refreshes
            // the tooltip.
            if(string.IsNullOrEmpty(w_toolStripButtonURL.Text))
            {
                w_toolStripButtonURL.Visible = false;
                return;
            }

            w_toolStripButtonURL.Visible = true;
            w_toolStripButtonURL.ToolTipText = "Open URL in new window: " + w_toolStripButtonURL.Text;
        }

        private void On_toolStripMenuItemCopy_Click(object sender, EventArgs e)
        {
            // Copies whatever text the button shows, which is the last value UpdateUI assigned.
            Clipboard.SetData(DataFormats.Text, w_toolStripButtonURL.Text);
        }

        private void On_toolStripMenuItemOpen_Click(object sender, EventArgs e)
        {
            try
            {
                // With UseShellExecute the shell opens the address with its associated handler.
                // Any exception from Start is shown to the user rather than propagated.
                Process p = new Process();
                p.StartInfo.FileName = w_toolStripButtonURL.Text;
                p.StartInfo.UseShellExecute = true;
                p.Start();
            }
            catch (Exception exc)
            {
                FlatXtraMessageBox.Show("Error: \n" + exc.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void On_mnuItemPropertyChange_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem i = (ToolStripMenuItem)sender;
            // The setter stores the choice in the workspace and commits it; this handler itself
            // does not call UpdateUI.
            this.ViewingProperty = (PropertyDescriptor)i.Tag;
        }

        private void On_toolStrip_Paint(object sender, PaintEventArgs e)
        {
            // On every repaint, the address button is resized to the control width minus 175
            // pixels. For example, a width of 600 gives a button width of 425.
            int width = this.Width - 175;
            // Mono lays out and repaints the strip on every width set, even an unchanged one.
            if (w_toolStripButtonURL.Width != width)
                w_toolStripButtonURL.Width = width;
        }
        #endregion
    }
}
