/*
 * Lets the user bind a custom data type to a SharePoint choice column and turns its options into
 * string settings and back. The user picks a saved web connection, which fills the address box.
 * The populate button resolves that address to a site or list node and lists that node's visible,
 * writable choice fields. Picking a column runs UpdateEnabling, which copies the column's
 * required, multiple-value, fill-in and default settings into the controls and limits which of
 * them may change. Loading ConfigurationValues selects the saved column before applying the stored
 * option values, so the column's own settings do not overwrite them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Brabefen.Explorer;
using Brabefen.SharePoint;
using Brabefen.UI.WinForms;
using Brabefen.UI.WinForms.Components.AnchoredControls;
using TooltipsTest;
using Brabefen.Utilities;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    public class SharePointChoiceValueConnectionDialog : SmartDataTypeConfigurationDialog
    {
        /// <summary>
        /// Wraps a field for the column combo box: ToString supplies the display name that is
        /// shown, and equality by field ID lets a newly built wrapper select the matching listed
        /// entry.
        /// </summary>
        private struct SpFieldWrapper : IEquatable<SpFieldWrapper>
        {
            private readonly Brabefen.SharePoint.SPField _spField;

            public SpFieldWrapper(Brabefen.SharePoint.SPField spField)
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
                // Fields with the same ID count as equal even when they are different objects,
                // which the SpField setter relies on to select a column.
                return (SpField != null) == (other.SpField != null) && SpField.ID.Equals(other.SpField.ID);
            }

            public override bool Equals(object obj) { return obj is SpFieldWrapper && Equals((SpFieldWrapper)obj); }
        }

        /// <summary>
        /// When true, UpdateEnabling locks every input and turns the dialog into a view-only one
        /// with a Close button.
        /// </summary>
        private bool m_bReadOnly = false;
        /// <summary>
        /// Connection behind the selected combo entry; it is cleared and fetched again on each
        /// selection change, and PopulateColumns and ResolveURL use it for node lookups.
        /// </summary>
        private SPConnection _spConnection = null;

        public SharePointChoiceValueConnectionDialog()
        {
            InitializeComponent();

            // The help tip's resource key is the type's full name followed by the address box
            // name.
            Type t = GetType();
            btnHelpTip.SetResourceString(t.FullName + this.w_txtSpListUrl.Name, t);
            // Connections are listed before the fill-in handler is attached and before the first
            // UpdateEnabling, which enables only the connection box because nothing is selected
            // yet.
            LoadSites();
            w_cbFillInChoice.CheckedChanged += w_cbFillInChoice_CheckedChanged;
            UpdateEnabling();
        }

        private void LoadSites()
        {
            // Each active web connection becomes one wrapped entry; the list is filled once, at
            // construction.
            List<SPWeb> userConnections = SharePointConnectionDialogUtils.GetActiveWebConnections();
            foreach (SPWeb web in userConnections)
            {
                w_cmbSPConnection.Items.Add(new SharePointConnectionDialogUtils.SPConnectionWrapper(web));
            }
        }

        public SPConnection ConnectionWeb
        {
            get
            {
                // Reads the wrapper straight from the combo box rather than the cached
                // _spConnection, so it returns null whenever nothing is selected.
                SharePointConnectionDialogUtils.SPConnectionWrapper wrapper = w_cmbSPConnection.SelectedItem as SharePointConnectionDialogUtils.SPConnectionWrapper;
                if (wrapper != null)
                {
                    return wrapper.SPConnection;
                }
                return null;
            }
        }

        public SPField SpField
        {
            get
            {
                if (w_cmbSpColumn.SelectedItem is SpFieldWrapper)
                {
                    return ((SpFieldWrapper)w_cmbSpColumn.SelectedItem).SpField;
                }
                return null;
            }
            set
            {
                // Clearing the selection first fires the connection handler, which empties the
                // column list and the cached connection, so the connection selected next is
                // fetched again.
                w_cmbSPConnection.SelectedIndex = -1;

                if (value != null)
                {
                    SPField field = value;
                    SPFieldConnection connection = SPFieldConnectionManager.Instance.GetConnection(field.ID);
                    // Selecting the saved connection fires the handler again, which writes the
                    // connection's own URL into the box; the next line then replaces it with the
                    // stored node URL before the columns load.
                    w_cmbSPConnection.SelectedItem = new SharePointConnectionDialogUtils.SPConnectionWrapper(connection.SpConnection);
                    w_txtSpListUrl.Text = connection.NodeUrl;
                    PopulateColumns();

                    // ID equality picks the listed entry for this field if the loaded columns
                    // contain it, and that selection change then runs UpdateEnabling.
                    w_cmbSpColumn.SelectedItem = new SpFieldWrapper(field);
                }
            }
        }

        public string NodeUrl
        {
            get { return w_txtSpListUrl.Text; }
        }

        public override bool ReadOnly
        {
            get
            {
                return m_bReadOnly;
            }
            set
            {
                m_bReadOnly = value;
                UpdateEnabling();
            }
        }

        private void w_cmbSPConnection_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Nulling the cache first makes GetSelectedConnection read the newly selected wrapper
            // instead of returning the previous connection.
            _spConnection = null;
            _spConnection = GetSelectedConnection();
            w_txtSpListUrl.Clear();
            if (_spConnection != null)
            {
                w_txtSpListUrl.Text = _spConnection.Url;
            }
            // Columns loaded for the old connection no longer apply, so the list is emptied and
            // must be populated again.
            w_cmbSpColumn.Items.Clear();
            UpdateEnabling();
        }

        private SPConnection GetSelectedConnection()
        {
            SharePointConnectionDialogUtils.SPConnectionWrapper wrapper = w_cmbSPConnection.SelectedItem as SharePointConnectionDialogUtils.SPConnectionWrapper;
            if (wrapper == null)
            {
                return null;
            }
            // Returns the cached connection if there is one; otherwise it stores the wrapper's
            // connection and returns it.
            return _spConnection ?? (_spConnection = wrapper.SPConnection);
        }

        private void w_btnPopulateColumns_Click(object sender, EventArgs e)
        {
            PopulateColumns();
        }

        private void PopulateColumns()
        {
            // Old entries are removed first, so an early return or a failed lookup leaves the list
            // empty.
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
                
                // The typed address is replaced by the deepest prefix that resolves to a node, so
                // the box shows the address that was actually used.
                w_txtSpListUrl.Text = this.ResolveURL(w_txtSpListUrl.Text);

                Node key =_spConnection.GetNodeByUrl(w_txtSpListUrl.Text);
                SPWeb targetSPWeb = key as SPWeb;
                SPList targetSPList = key as SPList;
                
                // When nothing resolves but the connection itself is a web, that web's available
                // columns are used instead.
                if (key == null && _spConnection is SPWeb)
                    targetSPWeb = _spConnection as SPWeb;

                if (targetSPWeb != null)
                {
                    AddChoiceColumnsIntoColumnDropDownControl(targetSPWeb.AvailableColumns);                                      
                }
                else if (targetSPList != null)
                {
                    AddChoiceColumnsIntoColumnDropDownControl(targetSPList.FieldCollection);                    
                }
                // With no matches the dialog warns the user and still refreshes enabling, which
                // disables the column box and OK.
                if (w_cmbSpColumn.Items.Count <= 0)
                {
                    FlatXtraMessageBox.Show("No choice columns available.");
                    UpdateEnabling();
                    return;
                }
                // Sorting by display name and selecting index 0 picks the alphabetically first
                // column, and that selection change updates the option controls.
                w_cmbSpColumn.Sorted = true;
                w_cmbSpColumn.SelectedIndex = 0;
                UpdateEnabling();
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void AddChoiceColumnsIntoColumnDropDownControl(FieldCollection fieldCollection)
        {
            foreach (SPField key in fieldCollection)
            {
                // Only visible, writable choice fields are offered.
                if (key.IsChoiceField && !key.Hidden && !key.IsReadOnly)
                {
                    w_cmbSpColumn.Items.Add(new SpFieldWrapper(key));
                }
            }
        }

        private string ResolveURL(string url)
        {
            // The address is URL-decoded and split on '/', and trailing segments are dropped one
            // at a time until the connection finds a node. For segments A/B/C where only A/B is a
            // node, the first lookup misses, C is removed and A/B is returned.
            string urlTemp = System.Web.HttpUtility.UrlDecode(url);
            var temp = urlTemp.Split('/').ToList<string>();
            
            Node key = null;
            while (key == null)
            {
                key = this._spConnection.GetNodeByUrl(urlTemp);
                if (key != null)
                    break;

                //If not found, parse the URL before the last portion of the URL.
                temp.RemoveAt(temp.Count() - 1);
                urlTemp = string.Join("/", temp.ToArray());
                
                // Once every segment is gone the search stops: a web connection falls back to its
                // own URL, and any other connection yields an empty string.
                if (string.IsNullOrEmpty(urlTemp))
                {
                    if (this._spConnection is SPWeb)
                        urlTemp = this._spConnection.Url;
                    break;
                }
            }
            return urlTemp;
        }

        private void w_cmbChoiceColumn_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateEnabling();
        }

        private bool IsRequired()
        {
            return SpField != null && SpField.Required;
        }

        private bool IsMultiChoice()
        {
            return SpField != null && SpField.IsMultiChoiceField;
        }

        private bool IsFillInChoice()
        {
            if (SpField != null)
            {
                // The flag comes from the FillInChoice attribute of the field's XML, compared to
                // TRUE ignoring case; a missing attribute means false.
                XmlAttribute fillInChoice = SpField.FieldXML.Attributes["FillInChoice"];
                if (fillInChoice != null)
                {
                    if (!string.Equals(fillInChoice.Value, "TRUE", StringComparison.CurrentCultureIgnoreCase))
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        private string DefaultValue()
        {
            if (SpField != null)
            {
                // The field XML is parsed again into a separate document, and the first Default
                // element at any depth supplies the text; if there is none, the result is an empty
                // string.
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(SpField.FieldXML.OuterXml);
                XmlNode defaultNode = xmlDoc.SelectSingleNode("//Default");
                if (defaultNode != null)
                {
                    return defaultNode.InnerText;
                }
            }
            return string.Empty;
        }

        private void UpdateEnabling()
        {
            // In read-only mode the option values are read back through ConfigurationValues, which
            // is built from these same controls, so they keep what the setter loaded; every input
            // is then disabled and OK gives way to Close.
            if (m_bReadOnly)
            {
                w_cmbSPConnection.Enabled = false;
                w_txtSpListUrl.Enabled = false;
                w_btnPopulateColumns.Enabled = false;
                w_cmbSpColumn.Enabled = false;
                w_bOk.Enabled = false;
                if (SpField != null)
                {
                    w_cbRequired.Checked = BoolConfigurationValue("Required");
                    w_cbMultiValue.Checked = BoolConfigurationValue("MultiValue");
                    w_cbFillInChoice.Checked = BoolConfigurationValue("FillInChoice");
                    w_txtDefaultValue.Text = StringConfigurationValue("Default");
                }
                w_cbRequired.Enabled = false;
                w_cbMultiValue.Enabled = false;
                w_cbFillInChoice.Enabled = false;
                w_txtDefaultValue.Enabled = false;
                w_bOk.Visible = false;
                w_bCancel.Text = "Close";
            }
            else
            {
                w_cmbSPConnection.Enabled = true;
                w_txtSpListUrl.Enabled = (w_cmbSPConnection.SelectedIndex >= 0);
                w_btnPopulateColumns.Enabled = (w_cmbSPConnection.SelectedIndex >= 0);
                w_cmbSpColumn.Enabled = (w_cmbSpColumn.Items.Count > 0);
                // Editable mode first clears and disables every option, so a dialog with no column
                // shows no leftover values.
                w_cbRequired.Checked = false;
                w_cbMultiValue.Checked = false;
                w_cbFillInChoice.Checked = false;
                w_txtDefaultValue.Text = string.Empty;
                w_cbRequired.Enabled = false;
                w_cbMultiValue.Enabled = false;
                w_cbFillInChoice.Enabled = false;
                w_txtDefaultValue.Enabled = false;

                if (w_cmbSPConnection.SelectedIndex >= 0 && w_cmbSpColumn.Items.Count > 0)
                {
                    w_cbRequired.Checked = IsRequired();
                    w_cbMultiValue.Checked = IsMultiChoice();
                    w_cbFillInChoice.Checked = IsFillInChoice();
                    w_txtDefaultValue.Text = DefaultValue();
                    // Options follow the column: Required can be added but not removed when the
                    // column enforces it, multiple values and fill-in can only be switched off
                    // where the column allows them, and the default box is editable only while
                    // fill-in is checked.
                    w_cbRequired.Enabled = (!IsRequired());
                    w_cbMultiValue.Enabled = (IsMultiChoice());
                    w_cbFillInChoice.Enabled = (IsFillInChoice());
                    w_txtDefaultValue.Enabled = w_cbFillInChoice.Checked;
                }
                // OK needs a selected column.
                w_bOk.Enabled = (w_cmbSpColumn.SelectedIndex >= 0);
                w_bOk.Visible = true;
                w_bCancel.Text = "Cancel";
            }
        }

        private void w_cbFillInChoice_CheckedChanged(object sender, EventArgs e)
        {
            // UpdateEnabling sets Checked while this box is still disabled, so the guard keeps
            // that update from changing the default text.
            if (w_cbFillInChoice.Enabled)
            {
                w_txtDefaultValue.Enabled = w_cbFillInChoice.Checked;
                // Turning fill-in off locks the default box and restores the column's own default.
                if (!w_cbFillInChoice.Checked)
                {
                    w_txtDefaultValue.Text = DefaultValue();
                }
            }
        }

        public override Dictionary<string, string> ConfigurationValues
        {
            get
            {
                // These keys are the ones the setter and the read-only path look up; the flags are
                // stored as True or False through ToString.
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                // The selected field, connection and node address are saved together as one XML
                // string.
                SPFieldConnection field = new SPFieldConnection(SpField, ConnectionWeb, NodeUrl);
                dictionary.Add("SPChoiceFieldConnection", field.ToXML());
                dictionary.Add("Required", w_cbRequired.Checked.ToString());
                dictionary.Add("MultiValue", w_cbMultiValue.Checked.ToString());
                dictionary.Add("FillInChoice", w_cbFillInChoice.Checked.ToString());
                dictionary.Add("Default", w_txtDefaultValue.Text);
                return dictionary;
            }
            set
            {
                // A null dictionary leaves the dialog unchanged.
                if (value == null)
                {
                    return;
                }
                if (value.ContainsKey("SPChoiceFieldConnection"))
                {
                    string str = value["SPChoiceFieldConnection"];
                    XmlNode node = XmlUtility.StringToXmlNode(str);
                    if (node != null)
                    {
                        // The connection is registered with the shared manager before the field is
                        // fetched by ID, because the SpField setter asks that manager for the
                        // connection to rebuild the connection, address and column selections.
                        // SpField is set before the option keys are read, so the UpdateEnabling
                        // run by the column selection cannot reset the checkboxes afterwards.
                        SPFieldConnection connection = new SPFieldConnection(node);
                        SPFieldConnectionManager.Instance.AddConnection(connection);
                        SpField = SPFieldConnectionManager.Instance.GetField(connection.SpFieldId, true);
                    }
                }
                if (value.ContainsKey("Required"))
                {
                    bool check;
                    // A value that does not parse leaves check false, so the box is cleared.
                    bool.TryParse(value["Required"], out check);
                    w_cbRequired.Checked = check;
                }
                if (value.ContainsKey("MultiValue"))
                {
                    bool check;
                    bool.TryParse(value["MultiValue"], out check);
                    w_cbMultiValue.Checked = check;
                }
                if (value.ContainsKey("FillInChoice"))
                {
                    bool fillInChoice;
                    bool.TryParse(value["FillInChoice"], out fillInChoice);
                    w_cbFillInChoice.Checked = fillInChoice;
                }
                if (value.ContainsKey("Default"))
                {
                    string def = value["Default"];
                    w_txtDefaultValue.Text = def;
                }
            }
        }

        private string StringConfigurationValue(string configType)
        {
            // Builds the whole dictionary from the controls and returns one entry; the key must be
            // one that the getter adds.
            Dictionary<string, string> configValues = ConfigurationValues;
            if (configValues != null)
                return configValues[configType];
            return string.Empty;
        }

        private bool BoolConfigurationValue(string configType)
        {
            string strConfigValue = StringConfigurationValue(configType);
            bool boolConfigvalue = false;
            // Anything that does not parse as a bool counts as false.
            if (bool.TryParse(strConfigValue, out boolConfigvalue))
            {
                return boolConfigvalue;
            }
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: creates and places the controls and wires the connection, column and
        /// populate handlers; the constructor attaches the fill-in handler instead.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SharePointChoiceValueConnectionDialog));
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
            w_cbRequired = new CheckBox();
            w_cbFillInChoice = new CheckBox();
            w_txtDefaultValue = new TextBox();
            label3 = new Label();
            btnHelpTip = new HelpTipButton();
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
            w_cmbSPConnection.Size = new Size(349, 21);
            w_cmbSPConnection.TabIndex = 2;
            w_cmbSPConnection.SelectedIndexChanged += w_cmbSPConnection_SelectedIndexChanged;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 41);
            label1.Name = "label1";
            label1.Size = new Size(116, 13);
            label1.TabIndex = 1;
            label1.Text = "SharePoint Connection";
            // 
            // w_bOk
            // 
            w_bOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            w_bOk.DialogResult = DialogResult.OK;
            w_bOk.Enabled = false;
            w_bOk.Location = new Point(374, 251);
            w_bOk.Name = "w_bOk";
            w_bOk.Size = new Size(75, 23);
            w_bOk.TabIndex = 9;
            w_bOk.Text = "OK";
            w_bOk.UseVisualStyleBackColor = true;
            // 
            // w_bCancel
            // 
            w_bCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            w_bCancel.DialogResult = DialogResult.Cancel;
            w_bCancel.Location = new Point(455, 251);
            w_bCancel.Name = "w_bCancel";
            w_bCancel.Size = new Size(75, 23);
            w_bCancel.TabIndex = 10;
            w_bCancel.Text = "Cancel";
            w_bCancel.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(12, 9);
            label2.Name = "label2";
            label2.Size = new Size(278, 13);
            label2.TabIndex = 0;
            label2.Text = "Select a SharePoint Connection to load choice data from.";
            // 
            // w_cbMultiValue
            // 
            w_cbMultiValue.AutoSize = true;
            w_cbMultiValue.Location = new Point(155, 171);
            w_cbMultiValue.Name = "w_cbMultiValue";
            w_cbMultiValue.Size = new Size(123, 17);
            w_cbMultiValue.TabIndex = 8;
            w_cbMultiValue.Text = "Allow multiple values";
            w_cbMultiValue.UseVisualStyleBackColor = true;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(12, 124);
            label5.Name = "label5";
            label5.Size = new Size(133, 13);
            label5.TabIndex = 6;
            label5.Text = "SharePoint Choice Column";
            // 
            // w_cmbSpColumn
            // 
            w_cmbSpColumn.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            w_cmbSpColumn.DropDownStyle = ComboBoxStyle.DropDownList;
            w_cmbSpColumn.Enabled = false;
            w_cmbSpColumn.FormattingEnabled = true;
            w_cmbSpColumn.Location = new Point(155, 121);
            w_cmbSpColumn.Name = "w_cmbSpColumn";
            w_cmbSpColumn.Size = new Size(349, 21);
            w_cmbSpColumn.TabIndex = 7;
            w_cmbSpColumn.SelectedIndexChanged += w_cmbChoiceColumn_SelectedIndexChanged;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new Point(12, 68);
            label4.Name = "label4";
            label4.Size = new Size(127, 13);
            label4.TabIndex = 3;
            label4.Text = "SharePoint Site or List Url";
            // 
            // w_txtSpListUrl
            // 
            w_txtSpListUrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            w_txtSpListUrl.Location = new Point(155, 66);
            w_txtSpListUrl.Name = "w_txtSpListUrl";
            w_txtSpListUrl.Size = new Size(349, 20);
            w_txtSpListUrl.TabIndex = 4;
            // 
            // w_btnPopulateColumns
            // 
            w_btnPopulateColumns.Location = new Point(155, 92);
            w_btnPopulateColumns.Name = "w_btnPopulateColumns";
            w_btnPopulateColumns.Size = new Size(123, 23);
            w_btnPopulateColumns.TabIndex = 5;
            w_btnPopulateColumns.Text = "Populate Columns";
            w_btnPopulateColumns.UseVisualStyleBackColor = true;
            w_btnPopulateColumns.Click += w_btnPopulateColumns_Click;
            // 
            // w_cbRequired
            // 
            w_cbRequired.AutoSize = true;
            w_cbRequired.Location = new Point(155, 148);
            w_cbRequired.Name = "w_cbRequired";
            w_cbRequired.Size = new Size(237, 17);
            w_cbRequired.TabIndex = 11;
            w_cbRequired.Text = "Require that this column contains information";
            w_cbRequired.UseVisualStyleBackColor = true;
            // 
            // w_cbFillInChoice
            // 
            w_cbFillInChoice.AutoSize = true;
            w_cbFillInChoice.Location = new Point(155, 194);
            w_cbFillInChoice.Name = "w_cbFillInChoice";
            w_cbFillInChoice.Size = new Size(121, 17);
            w_cbFillInChoice.TabIndex = 12;
            w_cbFillInChoice.Text = "Allow'Fill-in' choices:";
            w_cbFillInChoice.UseVisualStyleBackColor = true;
            // 
            // w_txtDefaultValue
            // 
            w_txtDefaultValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            w_txtDefaultValue.Location = new Point(155, 217);
            w_txtDefaultValue.Name = "w_txtDefaultValue";
            w_txtDefaultValue.Size = new Size(349, 20);
            w_txtDefaultValue.TabIndex = 14;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(12, 219);
            label3.Name = "label3";
            label3.Size = new Size(73, 13);
            label3.TabIndex = 13;
            label3.Text = "Default value:";
            // 
            // btnHelpTip
            // 
            btnHelpTip.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnHelpTip.AnchoringControl = null;
            btnHelpTip.BackColor = Color.Transparent;
            btnHelpTip.CommonParentControl = null;
            btnHelpTip.Image = (Image)resources.GetObject("btnHelpTip.Image");
            btnHelpTip.Location = new Point(510, 66);
            btnHelpTip.MaximumSize = new Size(20, 20);
            btnHelpTip.MinimumSize = new Size(20, 20);
            btnHelpTip.Name = "btnHelpTip";
            btnHelpTip.RealOffset = null;
            btnHelpTip.RelativeOffset = null;
            btnHelpTip.Size = new Size(20, 20);
            btnHelpTip.SizeMode = PictureBoxSizeMode.CenterImage;
            btnHelpTip.TabIndex = 11;
            btnHelpTip.TabStop = false;
            btnHelpTip.Visible = false;
            // 
            // SharePointChoiceValueConnectionDialog
            // 
            AcceptButton = w_bOk;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = w_bCancel;
            ClientSize = new Size(534, 286);
            Controls.Add(btnHelpTip);
            Controls.Add(w_txtDefaultValue);
            Controls.Add(label3);
            Controls.Add(w_cbFillInChoice);
            Controls.Add(w_cbRequired);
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
            Name = "SharePointChoiceValueConnectionDialog";
            ShowIcon = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Configure SharePoint Choice Column";
            ((ISupportInitialize)btnHelpTip).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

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
        private CheckBox w_cbRequired;
        private CheckBox w_cbFillInChoice;
        private TextBox w_txtDefaultValue;
        private Label label3;
        private HelpTipButton btnHelpTip;
    }
}
