/*
 * Lets the user pick an active SharePoint web connection and a site or list URL, then fills a
 * drop-down with the lookup columns found there, and saves or restores that choice as
 * configuration strings. The connection drop-down's change handler caches the chosen connection in
 * _spConnection, and PopulateColumns and ResolveURL read it from there. So a connection has to be
 * selected before columns can be loaded. Restoring configuration replays the same steps: select
 * the connection, set the URL, load the columns, select the column. UpdateEnabling runs after each
 * change so the controls follow the current state and the read-only flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using Brabefen.Explorer;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;
using Brabefen.UI.Metabase.DataTypes.Widgets;
using Brabefen.UI.WinForms;
using Brabefen.UI.WinForms.Components.AnchoredControls;
using Brabefen.Utilities;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    /// <summary>
    /// Configuration dialog whose ConfigurationValues property is both the saved output and the way
    /// to restore a previous choice.
    /// </summary>
    public class SharePointLookupValueConnectionDialog : SmartDataTypeConfigurationDialog
    {
        /// <summary>
        /// Drop-down item for a field: ToString supplies the shown display name, and equality by
        /// field ID lets a newly made wrapper select the matching list item.
        /// </summary>
        private struct SpFieldWrapper : IEquatable<SpFieldWrapper>
        {
            private readonly SPField _spField;

            public SpFieldWrapper(SPField spField)
            {
                _spField = spField;
            }

            public SPField SpField
            {
                get { return _spField; }
            }

            public override string ToString()
            {
                return _spField.DisplayName;
            }

            public bool Equals(SpFieldWrapper other)
            {   
                // A wrapper with a null field never equals one whose field is set.
                if ((SpField == null) != (other.SpField == null))
                {
                    return false;
                }

                return SpField.ID.Equals(other.SpField.ID);
            }

            public override bool Equals(object obj)
            {
                if (!(obj is SpFieldWrapper))
                {
                    return false;
                }

                return Equals((SpFieldWrapper)obj);
            }
        }

        private bool m_bReadOnly;
        /// <summary>
        /// Cached connection for the current selection, set by the connection change handler and
        /// read by PopulateColumns and ResolveURL.
        /// </summary>
        private SPConnection _spConnection;
        private IContainer components;
        private ComboBox w_cmbSPConnection;
        private Label label1;
        private Button w_bOk;
        private Button w_bCancel;
        private Label label2;
        private CheckBox w_cbMultiValue;
        private Label label5;
        private ComboBox w_cmbSpColumn;
        private Label label4;
        private TextBox w_txtSpListUrl;
        private Button w_btnPopulateColumns;
        private TooltipsTest.HelpTipButton btnHelpTip;

        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointLookupValueConnectionDialog"/> class.
        /// </summary>
        public SharePointLookupValueConnectionDialog()
        {
            InitializeComponent();

            Type type = GetType();
            // The help tip text is looked up under the full type name followed by the URL text
            // box's name.
            btnHelpTip.SetResourceString(type.FullName + w_txtSpListUrl.Name, type);

            LoadSites();
            UpdateEnabling();
        }

        private void LoadSites()
        {
            foreach (SPWeb spWeb in SharePointConnectionDialogUtils.GetActiveWebConnections())
            {
                w_cmbSPConnection.Items.Add(new SharePointConnectionDialogUtils.SPConnectionWrapper(spWeb));
            }
        }

        /// <summary>
        /// Gets the selected SharePoint connection.
        /// </summary>
        public SPConnection ConnectionWeb
        {
            get
            {
                if ((w_cmbSPConnection.SelectedItem is SharePointConnectionDialogUtils.SPConnectionWrapper))
                {
                    return ((SharePointConnectionDialogUtils.SPConnectionWrapper)w_cmbSPConnection.SelectedItem).SPConnection;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the lookup <see cref="SPField"/>.
        /// </summary>
        public SPField SpField
        {
            get
            {
                return w_cmbSpColumn.SelectedItem is SpFieldWrapper ? ((SpFieldWrapper) w_cmbSpColumn.SelectedItem).SpField : null;
            }
            set
            {
                // Clearing the selection first makes the next assignment count as an index change,
                // so the connection handler runs even when the same connection was already
                // selected.
                w_cmbSPConnection.SelectedIndex = -1;
                if (value != null)
                {
                    SPField spField = value;

                    SPFieldConnection spFieldConnection = SPFieldConnectionManager.Instance.GetConnection(spField.ID);
                    // Selecting the connection fires the change handler, which sets _spConnection
                    // and overwrites the URL with the connection's own URL, so the saved node URL
                    // must be written after this line.
                    w_cmbSPConnection.SelectedItem = new SharePointConnectionDialogUtils.SPConnectionWrapper(spFieldConnection.SpConnection);
                    w_txtSpListUrl.Text = spFieldConnection.NodeUrl;
                    PopulateColumns();
                    // The matching column is found by field ID. PopulateColumns has already
                    // selected the first column, which stays selected if none matches.
                    w_cmbSpColumn.SelectedItem = new SpFieldWrapper(spField);
                }
            }
        }

        /// <summary>
        /// Gets the SharePoint list URL.
        /// </summary>
        public string NodeUrl
        {
            get { return w_txtSpListUrl.Text; }      
        }

        /// <summary>
        /// Gets or sets a value indicating wheter or not the dialog is read-only.
        /// </summary>
        public override bool ReadOnly
        {
            get
            { return ( m_bReadOnly ); }
            set
            {
                m_bReadOnly = value;
                UpdateEnabling();
            }
        }

        #region Events

        private void w_cmbSPConnection_SelectedIndexChanged(object sender, EventArgs e)
        {
            // GetSelectedConnection returns the cached value when it is non-null, so clearing it
            // forces a re-read from the newly selected item.
            _spConnection = null;
            _spConnection = GetSelectedConnection();

            w_txtSpListUrl.Clear();
            if (_spConnection != null)
            {
                w_txtSpListUrl.Text = _spConnection.Url;
            }

            // Columns loaded for the previous connection or URL no longer apply.
            w_cmbSpColumn.Items.Clear();
            UpdateEnabling();
        }

        private SPConnection GetSelectedConnection()
        {
            if (!(w_cmbSPConnection.SelectedItem is SharePointConnectionDialogUtils.SPConnectionWrapper))
            {
                return null;
            }

            return _spConnection ?? (_spConnection = ((SharePointConnectionDialogUtils.SPConnectionWrapper)w_cmbSPConnection.SelectedItem).SPConnection);
        }

        private void w_btnPopulateColumns_Click(object sender, EventArgs e)
        {
            PopulateColumns();
        }

        private void w_cmbLookupColumn_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The checkbox is never enabled for the user, so it simply mirrors whether the chosen
            // column is a multi-value lookup.
            w_cbMultiValue.Checked = SpField != null && SpField.IsLookupMultiField;
            UpdateEnabling();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Shows a message and loads nothing when no connection or URL is set. Otherwise it trims
        /// the URL to an existing node, writes it back, and lists the lookup columns of that site
        /// or list.
        /// </summary>
        private void PopulateColumns()
        {
            w_cmbSpColumn.Items.Clear();

            if (_spConnection == null)
            {
                FlatXtraMessageBox.Show("Invalid connection.");
                return;
            }

            if (string.IsNullOrEmpty(w_txtSpListUrl.Text))
            {
                FlatXtraMessageBox.Show("Please specify the Url for the SharePoint site or list.");
                return;
            }

            try
            {
                Cursor = Cursors.WaitCursor;

                // The resolved URL is shown to the user and is also the NodeUrl that
                // ConfigurationValues saves.
                w_txtSpListUrl.Text = ResolveURL(w_txtSpListUrl.Text);

                Node node = _spConnection.GetNodeByUrl(w_txtSpListUrl.Text);
                SPWeb web = node as SPWeb;
                SPList list = node as SPList;

                // When even the trimmed URL finds no node, a connection that is itself a web is
                // used as the site.
                if (node == null && _spConnection is SPWeb)
                {
                    web = _spConnection as SPWeb;
                }

                if (web != null)
                {
                    // A site offers its available columns. A list offers its own fields, checked
                    // against its parent web.
                    AddLookupColumnsIntoColumnDropDownControl(web.AvailableColumns, web);
                }
                else if (list != null)
                {
                    AddLookupColumnsIntoColumnDropDownControl(list.FieldCollection, list.ParentWeb);
                }

                if (w_cmbSpColumn.Items.Count > 0)
                {
                    // Selecting the first column fires the column handler, which sets the
                    // multi-value checkbox.
                    w_cmbSpColumn.SelectedIndex = 0;
                }
                else
                {
                    FlatXtraMessageBox.Show(string.Format("No lookup columns available."));
                }

                UpdateEnabling();
            }
            finally
            {
                // Restored in finally, so a failing SharePoint call does not leave the wait cursor
                // showing.
                Cursor = Cursors.Default;
            }
        }

        private void AddLookupColumnsIntoColumnDropDownControl(FieldCollection fieldCollection, SPWeb web)
        {
            foreach (SPField field in fieldCollection)
            {
                // Only visible, writable lookup columns whose source list can be found from this
                // web are offered.
                if (field.IsLookupField && !field.Hidden && !field.IsReadOnly && SourceLookupListAccessible(web, field))
                {
                    w_cmbSpColumn.Items.Add(new SpFieldWrapper(field));
                }
            }
        }

        /// <summary>
        /// Get the formatted URL to display field source
        /// </summary>
        private string ResolveURL(string url)
        {
            // Drops trailing path segments until the connection resolves a node. For example, with
            // "a/b/c" where only "a/b" exists, "a/b/c" fails, "a/b" is tried next and returned. If
            // every segment is removed, it returns the connection's URL when the connection is a
            // web, and otherwise an empty string.
            string currentUrl = HttpUtility.UrlDecode(url);

            char[] splitter = { '/' };
            List<string> urlParts = currentUrl.Split(splitter).ToList();
            Node sourceFieldNode = null;

            while (sourceFieldNode == null)
            {
                sourceFieldNode = _spConnection.GetNodeByUrl(currentUrl);
                if (sourceFieldNode != null)
                {
                    break;
                }

                urlParts.RemoveAt(urlParts.Count() - 1);
                currentUrl = string.Join("/", urlParts.ToArray());

                if (string.IsNullOrEmpty(currentUrl))
                {
                    if (_spConnection as SPWeb != null)
                    {
                        currentUrl = _spConnection.Url;
                    }
                    break;
                }
            }

            return currentUrl;
        }

        private bool SourceLookupListAccessible(SPWeb web, SPField field)
        {
            // The field XML names the source list ("List"), its web ("SourceID") and "WebId".
            string listValue = field.FieldXML.GetAttributeValueAsString("List");
            string sourceValue = field.FieldXML.GetAttributeValueAsString("SourceID");
            string webId = field.FieldXML.GetAttributeValueAsString("WebId");

            if (string.IsNullOrEmpty(webId))
            {
                // Without a WebId, the source list is searched for from the given web's ID.
                sourceValue = web.ID;
            }

            // A source value that is not a GUID makes the column count as inaccessible.
            if (sourceValue.IsGuid())
            {
                SPList list = SharePointLookupValue.FindLookupListRecursive(web, new Guid(sourceValue), listValue);
                if (list != null)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region Widget

        private void UpdateEnabling()
        {
            // Read-only mode locks every input, hides OK and relabels Cancel as Close.
            if (m_bReadOnly)
            {
                w_cmbSPConnection.Enabled = false;
                w_txtSpListUrl.Enabled = false;
                w_btnPopulateColumns.Enabled = false;
                w_cmbSpColumn.Enabled = false;

                w_bOk.Enabled = false;
                w_cbMultiValue.Enabled = false;
                w_bOk.Visible = false;
                w_bCancel.Text = "Close";
            }
            else
            {
                w_cmbSPConnection.Enabled = true;
                // The URL box and the populate button need a selected connection, and OK needs a
                // selected column.
                w_txtSpListUrl.Enabled = w_cmbSPConnection.SelectedIndex >= 0;
                w_btnPopulateColumns.Enabled = w_cmbSPConnection.SelectedIndex >= 0;
                w_cmbSpColumn.Enabled = w_cmbSpColumn.Items.Count > 0;
                w_cbMultiValue.Enabled = false;
                w_bOk.Enabled = w_cmbSpColumn.SelectedIndex >= 0;
                w_bOk.Visible = true;
                w_bCancel.Text = "Cancel";
            }
        }

        public override Dictionary<string, string> ConfigurationValues
        {
            get
            {
                var configs = new Dictionary<string, string>();
                // Saves the selected field, connection and URL together as one XML string. The
                // checkbox is saved as "True" or "False".
                var spFieldConnectionObject = new SPFieldConnection(SpField, ConnectionWeb, NodeUrl);

                configs.Add("SPLookupFieldConnection", spFieldConnectionObject.ToXML());
                configs.Add("MultiLookupValue", w_cbMultiValue.Checked.ToString());

                return configs;
            }

            set
            {
                // A null dictionary or a missing key leaves the current controls unchanged.
                if (value == null)
                {
                    return;
                }

                if (value.ContainsKey("SPLookupFieldConnection"))
                {
                    string spFieldConnectionXml = value["SPLookupFieldConnection"];
                    XmlNode spFieldConnectionNode = XmlUtility.StringToXmlNode(spFieldConnectionXml);
                    if (spFieldConnectionNode != null)
                    {
                        var spLookupFieldConnection = new SPFieldConnection(spFieldConnectionNode);

                        // The connection is registered with the manager first, so that GetField
                        // and the SpField setter's GetConnection can find it by field ID.
                        SPFieldConnectionManager.Instance.AddConnection(spLookupFieldConnection);
                        // Assigning SpField restores the connection, URL, column list and
                        // selection, and sets the checkbox from the field.
                        SpField = SPFieldConnectionManager.Instance.GetField(spLookupFieldConnection.SpFieldId, true);
                    }
                }

                // This runs after the field is restored, so the saved multi-value flag overrides
                // the one taken from the column.
                if (value.ContainsKey("MultiLookupValue"))
                {
                    bool multiValue;
                    // An unparsable value leaves multiValue false, so the checkbox is cleared.
                    bool.TryParse(value["MultiLookupValue"], out multiValue);
                    w_cbMultiValue.Checked = multiValue;
                }
            }
        }

        #endregion

        #region Designer

        /// <summary>
        /// Disposes the designer's component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed layout. OK starts disabled and is the accept button, Cancel is the
        /// cancel button, the column drop-down starts disabled, and the help tip starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SharePointLookupValueConnectionDialog));
            w_cmbSPConnection = new ComboBox();
            label1 = new Label();
            w_bOk = new Button();
            w_bCancel = new Button();
            label2 = new Label();
            w_cbMultiValue = new CheckBox();
            label5 = new Label();
            w_cmbSpColumn = new ComboBox();
            label4 = new Label();
            w_txtSpListUrl = new TextBox();
            w_btnPopulateColumns = new Button();
            btnHelpTip = new TooltipsTest.HelpTipButton();
            ((ISupportInitialize)btnHelpTip).BeginInit();
            SuspendLayout();
            // 
            // w_cmbSPConnection
            // 
            w_cmbSPConnection.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            w_cmbSPConnection.DropDownStyle = ComboBoxStyle.DropDownList;
            w_cmbSPConnection.FormattingEnabled = true;
            w_cmbSPConnection.Location = new Point(155, 38);
            w_cmbSPConnection.Name = "w_cmbSPConnection";
            w_cmbSPConnection.Size = new Size(357, 21);
            w_cmbSPConnection.TabIndex = 10;
            w_cmbSPConnection.SelectedIndexChanged += new EventHandler(w_cmbSPConnection_SelectedIndexChanged);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 41);
            label1.Name = "label1";
            label1.Size = new Size(116, 13);
            label1.TabIndex = 6;
            label1.Text = "SharePoint Connection";
            // 
            // w_bOk
            // 
            w_bOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            w_bOk.DialogResult = DialogResult.OK;
            w_bOk.Enabled = false;
            w_bOk.Location = new Point(377, 175);
            w_bOk.Name = "w_bOk";
            w_bOk.Size = new Size(75, 23);
            w_bOk.TabIndex = 50;
            w_bOk.Text = "OK";
            w_bOk.UseVisualStyleBackColor = true;
            // 
            // w_bCancel
            // 
            w_bCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            w_bCancel.DialogResult = DialogResult.Cancel;
            w_bCancel.Location = new Point(458, 175);
            w_bCancel.Name = "w_bCancel";
            w_bCancel.Size = new Size(75, 23);
            w_bCancel.TabIndex = 60;
            w_bCancel.Text = "Cancel";
            w_bCancel.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(12, 9);
            label2.Name = "label2";
            label2.Size = new Size(278, 13);
            label2.TabIndex = 9;
            label2.Text = "Select a SharePoint Connection to load lookup data from.";
            // 
            // w_cbMultiValue
            // 
            w_cbMultiValue.AutoSize = true;
            w_cbMultiValue.Location = new Point(155, 148);
            w_cbMultiValue.Name = "w_cbMultiValue";
            w_cbMultiValue.Size = new Size(123, 17);
            w_cbMultiValue.TabIndex = 61;
            w_cbMultiValue.Text = "Allow multiple values";
            w_cbMultiValue.UseVisualStyleBackColor = true;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(12, 124);
            label5.Name = "label5";
            label5.Size = new Size(136, 13);
            label5.TabIndex = 15;
            label5.Text = "SharePoint Lookup Column";
            // 
            // w_cmbSpColumn
            // 
            w_cmbSpColumn.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            w_cmbSpColumn.DropDownStyle = ComboBoxStyle.DropDownList;
            w_cmbSpColumn.Enabled = false;
            w_cmbSpColumn.FormattingEnabled = true;
            w_cmbSpColumn.Location = new Point(155, 121);
            w_cmbSpColumn.Name = "w_cmbSpColumn";
            w_cmbSpColumn.Size = new Size(357, 21);
            w_cmbSpColumn.TabIndex = 40;
            w_cmbSpColumn.SelectedIndexChanged += new EventHandler(w_cmbLookupColumn_SelectedIndexChanged);
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(12, 68);
            label4.Name = "label4";
            label4.Size = new Size(127, 13);
            label4.TabIndex = 13;
            label4.Text = "SharePoint Site or List Url";
            // 
            // w_txtSpListUrl
            // 
            w_txtSpListUrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            w_txtSpListUrl.Location = new Point(155, 66);
            w_txtSpListUrl.Name = "w_txtSpListUrl";
            w_txtSpListUrl.Size = new Size(357, 20);
            w_txtSpListUrl.TabIndex = 62;
            // 
            // w_btnPopulateColumns
            // 
            w_btnPopulateColumns.Location = new Point(155, 92);
            w_btnPopulateColumns.Name = "w_btnPopulateColumns";
            w_btnPopulateColumns.Size = new Size(123, 23);
            w_btnPopulateColumns.TabIndex = 63;
            w_btnPopulateColumns.Text = "Populate Columns";
            w_btnPopulateColumns.UseVisualStyleBackColor = true;
            w_btnPopulateColumns.Click += new EventHandler(w_btnPopulateColumns_Click);
            // 
            // btnHelpTip
            // 
            btnHelpTip.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnHelpTip.AnchoringControl = null;
            btnHelpTip.BackColor = Color.Transparent;
            btnHelpTip.CommonParentControl = null;
            btnHelpTip.Image = (Image)resources.GetObject("btnHelpTip.Image");
            btnHelpTip.Location = new Point(513, 67);
            btnHelpTip.MaximumSize = new Size(20, 20);
            btnHelpTip.MinimumSize = new Size(20, 20);
            btnHelpTip.Name = "btnHelpTip";
            btnHelpTip.RealOffset = null;
            btnHelpTip.RelativeOffset = null;
            btnHelpTip.Size = new Size(20, 20);
            btnHelpTip.SizeMode = PictureBoxSizeMode.CenterImage;
            btnHelpTip.TabIndex = 64;
            btnHelpTip.TabStop = false;
            btnHelpTip.Visible = false;
            // 
            // SharePointLookupValueConnectionDialog
            // 
            AcceptButton = w_bOk;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = w_bCancel;
            ClientSize = new Size(534, 210);
            Controls.Add(btnHelpTip);
            Controls.Add(w_btnPopulateColumns);
            Controls.Add(w_txtSpListUrl);
            Controls.Add(w_cbMultiValue);
            Controls.Add(w_cmbSpColumn);
            Controls.Add(label5);
            Controls.Add(label4);
            Controls.Add(label2);
            Controls.Add(w_bCancel);
            Controls.Add(w_bOk);
            Controls.Add(w_cmbSPConnection);
            Controls.Add(label1);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SharePointLookupValueConnectionDialog";
            ShowIcon = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Configure SharePoint Lookup Column";
            ((ISupportInitialize)btnHelpTip).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
