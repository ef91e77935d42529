/*
 * Lets the user choose a SharePoint 2010-or-later web connection, one of its external content
 * types and one of that type's field names, and turns the choice into a two-entry string
 * dictionary or restores it from one. The three drop-downs feed each other: picking a connection
 * fills the content-type list from that web, picking a content type fills the field list, and each
 * change reruns UpdateUI to enable the next step and the OK button. Restoring must assign the
 * content type before the display property, because the field list only exists once the content
 * type has filled it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using DevExpress.XtraEditors;
using Brabefen.SharePoint;
using Brabefen.SharePoint.BCS;
using Brabefen.UI.WinForms;
using Brabefen.Utilities;

namespace Brabefen.UI.Metabase.DataTypes.Widgets
{
    /// <summary>
    /// Defines a dialog box for collecting connection information used to load BCS data for the SharePointBcsValueEditControl.
    /// </summary>
    public class SharePointBcsValueConnectionDialog : SmartDataTypeConfigurationDialog
    {
        /// <summary>
        /// Holds a content type as a combo-box item so the drop-down shows its display name through
        /// ToString, while SelectedExternalContentType can unwrap the underlying object.
        /// </summary>
        private struct ExternalContentTypeWrapper : IEquatable<ExternalContentTypeWrapper>
        {
            private SPExternalContentType m_externalContentType;

            public ExternalContentTypeWrapper(SPExternalContentType externalContentType)
            {
                this.m_externalContentType = externalContentType;
            }

            public SPExternalContentType ExternalContentType
            {
                get { return m_externalContentType; }
            }

            public override string ToString()
            {
                return m_externalContentType.DisplayName;
            }

            /// <summary>
            /// Two wrappers are equal when both hold null, or when both hold content types that
            /// compare equal; one null and one non-null are unequal.
            /// </summary>
            public bool Equals(ExternalContentTypeWrapper other)
            {
                if ((m_externalContentType == null) != (other.m_externalContentType == null))
                {
                    return false;
                }
                    

                if (m_externalContentType == null)
                {
                    return true;
                }
                    

                return m_externalContentType.Equals(other.m_externalContentType);
            }
        }
        #region Fields (3)

        /// <summary>
        /// Read-only flag read only by UpdateUI, so it has no effect until UpdateUI next runs,
        /// which happens in the constructor, when the flag is set and after each selection change.
        /// </summary>
        private bool m_bReadOnly;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox w_cmbConnection;
        private System.Windows.Forms.ComboBox w_cmbExternalContentType;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button w_bCancel;
        private System.Windows.Forms.Button w_bOk;
        private Label label4;
        private ComboBox w_cmbDisplayProperty;

        #endregion Fields


        #region Constructors (1)

        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointBcsValueConnectionDialog"/> class.
        /// </summary>
        public SharePointBcsValueConnectionDialog()
        {
            // The controls must exist before LoadSites fills the connection list, and UpdateUI
            // then disables the content-type and field lists because nothing is selected yet.
            InitializeComponent();

            this.LoadSites();
            this.UpdateUI();
        }

        #endregion Constructors


        #region Properties (3)

        /// <summary>
        /// Gets or sets the name of the field on the <see cref="SelectedExternalContentType"/> to display as values.
        /// </summary>
        /// <value>The name of the selected display property.</value>
        public String SelectedDisplayProperty
        {
            // Returns null when no field is selected, since SelectedItem is then null.
            get { return w_cmbDisplayProperty.SelectedItem as String; }
            set
            {
                // Null clears the selection; a name not in the current field list leaves the
                // existing selection unchanged, so the list must already be filled for the right
                // content type.
                if (value == null)
                {
                    w_cmbDisplayProperty.SelectedIndex = -1;
                }
                else
                {
                    if (w_cmbDisplayProperty.Items.Contains(value))
                    {
                        w_cmbDisplayProperty.SelectedItem = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="SPExternalContentType"/> to use when loading BCS data values.
        /// </summary>
        /// <value>The selected external content type.</value>
        public SPExternalContentType SelectedExternalContentType
        {
            get
            {
                // Null when nothing is selected, because the is-test fails on a null item.
                return (w_cmbExternalContentType.SelectedItem is ExternalContentTypeWrapper)
                           ? ((ExternalContentTypeWrapper) w_cmbExternalContentType.SelectedItem).ExternalContentType
                           : null;
            }
            set
            {
                // All three selections are cleared first, so a null value or a content type with
                // no parent web leaves the dialog with nothing chosen.
                w_cmbConnection.SelectedIndex = -1;
                w_cmbExternalContentType.SelectedIndex = -1;
                w_cmbDisplayProperty.SelectedIndex = -1;

                if (value == null)
                {
                    return;
                }
                SPWeb parentWeb = value.ParentWeb;
                SPExternalContentType externalContentType = value;
                if (parentWeb == null)
                {
                    return;
                }
                // Selecting the connection raises SelectedIndexChanged, which rebuilds the
                // content-type list from that web; this has to happen before the content type
                // below can be found among the items, and if no equal entry exists the combo box
                // is left with no selection.
                w_cmbConnection.SelectedItem = new SharePointConnectionDialogUtils.SPConnectionWrapper(parentWeb);
                if (externalContentType == null)
                {
                    return;
                }
                // Selecting the content type in turn fills the display-field list through its own
                // SelectedIndexChanged handler.
                w_cmbExternalContentType.SelectedItem = new ExternalContentTypeWrapper(externalContentType);

            }
        }

        /// <summary>
        /// Gets the <see cref="SPConnection"/> currently specified in the dialog.
        /// </summary>
        /// <value>The selected connection from the dialog.</value>
        private SPConnection SelectedConnection
        {
            get
            {
                // Null when no connection is selected.
                return (w_cmbConnection.SelectedItem is SharePointConnectionDialogUtils.SPConnectionWrapper)
                           ? ((SharePointConnectionDialogUtils.SPConnectionWrapper) w_cmbConnection.SelectedItem).SPConnection
                           : null;
            }
        }

        #endregion Properties

        #region Methods (12)
        // Protected Methods (3) 

        /// <summary>
        /// Releases the unmanaged resources used by the System.Windows.Forms.Control and its child controls and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        // Private Methods (9) 

        /// <summary>
        /// Loads the SharePoint 2010 or later connections into the Site ComboBox
        /// </summary>
        private void LoadSites()
        {
            // Only connections returned by this helper are offered, and none is selected here, so
            // the content-type list starts empty.
            foreach (SPWeb spWeb in SharePointConnectionDialogUtils.GetActiveSP2010WebConnections())
            {
                w_cmbConnection.Items.Add(new SharePointConnectionDialogUtils.SPConnectionWrapper(spWeb));
            }
        }

        /// <summary>
        /// Handles the SelectedIndexChanged event of the w_cmbConnection control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void w_cmbConnection_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The content-type list is rebuilt from scratch on every connection change, so entries
            // from the previous web never carry over.
            w_cmbExternalContentType.Items.Clear();

            // Only a connection that is an SPWeb yields content types; any other kind leaves the
            // list empty.
            SPWeb web = SelectedConnection as SPWeb;

            if (web != null)
            {
                foreach (SPExternalContentType externalContentType in web.ExternalContentTypes)
                {
                    w_cmbExternalContentType.Items.Add(new ExternalContentTypeWrapper(externalContentType));
                }
            }

            UpdateUI();
        }

        /// <summary>
        /// Updates the UI.
        /// </summary>
        private void UpdateUI()
        {
            // In read-only mode every list is locked, OK is hidden and Cancel becomes Close, so
            // the dialog can only be dismissed.
            if (m_bReadOnly)
            {
                w_cmbConnection.Enabled = false;
                w_cmbExternalContentType.Enabled = false;
                w_cmbDisplayProperty.Enabled = false;
                w_bOk.Visible = false;
                w_bCancel.Text = "Close";
            }
            else
            {
                w_cmbConnection.Enabled = true;
                // Each step unlocks the next: with a connection chosen but no content type, the
                // content-type list is enabled, the field list is disabled, and OK stays disabled
                // until a field is picked.
                w_cmbExternalContentType.Enabled = w_cmbConnection.SelectedIndex >= 0;
                w_cmbDisplayProperty.Enabled = w_cmbExternalContentType.Enabled && w_cmbExternalContentType.SelectedIndex >= 0;
                w_bOk.Visible = true;
                w_bOk.Enabled = w_cmbDisplayProperty.SelectedIndex >= 0;
                w_bCancel.Text = "Cancel";
            }
        }

        private void w_cmbExternalContentType_SelectedIndexChanged(object sender, EventArgs e)
        {
            SPExternalContentType externalContentType = this.SelectedExternalContentType;
            // With no content type selected the field list is emptied by adding a zero-length
            // array.
            String[] fields = externalContentType != null ? externalContentType.FieldNames : new String[0];
            w_cmbDisplayProperty.Items.Clear();
            w_cmbDisplayProperty.Items.AddRange(fields);
            UpdateUI();
        }

        private void w_cmbDisplayProperty_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateUI();
        }

        public override Dictionary<String, String> ConfigurationValues
        {
            get 
            {
                // These keys are the ones the setter looks for, so renaming one stops saved
                // settings from being restored.
                Dictionary<String, String> config = new Dictionary<string, string>(2);
                SPExternalContentTypeConnection ectConnection = new SPExternalContentTypeConnection(SelectedExternalContentType);
                config.Add("ExternalContentTypeConnection", ectConnection.ToXML());
                config.Add("DisplayProperty", SelectedDisplayProperty);
                
                return config;
            }
            set 
            {
                // A null dictionary leaves the dialog as it is, and a missing key is simply
                // skipped.
                if (value == null)
                {
                    return;
                }
                    

                if (value.ContainsKey("ExternalContentTypeConnection"))
                {
                    var ectConnectionNode = XmlUtility.StringToXmlNode(value["ExternalContentTypeConnection"]);
                    // An entry that does not parse to an XML node is ignored, keeping the current
                    // selection.
                    if (ectConnectionNode != null)
                    {
                        var ectConnection = new SPExternalContentTypeConnection(ectConnectionNode);
                        var connectionManager = SPExternalContentTypeConnectionManager.Instance;
                        // The parsed connection is registered with the shared connection manager
                        // before the content type is looked up there by namespace and name.
                        connectionManager.AddConnection(ectConnection);
                        var ectIdentifier = new SPExternalContentTypeConnectionManager.Identifier(ectConnection.ECTNamespace, ectConnection.ECTName);
                        var ect = connectionManager.GetExternalContentType(ectIdentifier, true);
                        this.SelectedExternalContentType = ect;
                    }
                }

                // Applied after the content type, because setting SelectedExternalContentType
                // refills the field list that this name is matched against.
                if (value.ContainsKey("DisplayProperty"))
                {
                    this.SelectedDisplayProperty = value["DisplayProperty"];
                }
            }
        }

        /// <summary>
        /// When true the dialog box is opened in a read-only mode to display the values.
        /// </summary>
        /// <value><c>true</c> if read-only; otherwise, <c>false</c>.</value>
        public override Boolean ReadOnly
        {
            get { return m_bReadOnly; }
            set { m_bReadOnly = value; UpdateUI(); }
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.w_cmbConnection = new System.Windows.Forms.ComboBox();
            this.w_cmbExternalContentType = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.w_bCancel = new System.Windows.Forms.Button();
            this.w_bOk = new System.Windows.Forms.Button();
            this.label4 = new System.Windows.Forms.Label();
            this.w_cmbDisplayProperty = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(334, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Select a SharePoint External Content Type to load external data from.";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 28);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(116, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "SharePoint Connection";
            // 
            // w_cmbConnection
            // 
            this.w_cmbConnection.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbConnection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbConnection.FormattingEnabled = true;
            this.w_cmbConnection.Location = new System.Drawing.Point(134, 25);
            this.w_cmbConnection.Name = "w_cmbConnection";
            this.w_cmbConnection.Size = new System.Drawing.Size(388, 21);
            this.w_cmbConnection.TabIndex = 2;
            this.w_cmbConnection.SelectedIndexChanged += new System.EventHandler(this.w_cmbConnection_SelectedIndexChanged);
            // 
            // w_cmbExternalContentType
            // 
            this.w_cmbExternalContentType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbExternalContentType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbExternalContentType.FormattingEnabled = true;
            this.w_cmbExternalContentType.Location = new System.Drawing.Point(134, 52);
            this.w_cmbExternalContentType.Name = "w_cmbExternalContentType";
            this.w_cmbExternalContentType.Size = new System.Drawing.Size(388, 21);
            this.w_cmbExternalContentType.TabIndex = 4;
            this.w_cmbExternalContentType.SelectedIndexChanged += new System.EventHandler(this.w_cmbExternalContentType_SelectedIndexChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 55);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(112, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "External Content Type";
            // 
            // w_bCancel
            // 
            this.w_bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.w_bCancel.Location = new System.Drawing.Point(447, 113);
            this.w_bCancel.Name = "w_bCancel";
            this.w_bCancel.Size = new System.Drawing.Size(75, 23);
            this.w_bCancel.TabIndex = 8;
            this.w_bCancel.Text = "Cancel";
            this.w_bCancel.UseVisualStyleBackColor = true;
            // 
            // w_bOk
            // 
            this.w_bOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.w_bOk.Location = new System.Drawing.Point(366, 113);
            this.w_bOk.Name = "w_bOk";
            this.w_bOk.Size = new System.Drawing.Size(75, 23);
            this.w_bOk.TabIndex = 7;
            this.w_bOk.Text = "OK";
            this.w_bOk.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 82);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(83, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "Display Property";
            // 
            // w_cmbDisplayProperty
            // 
            this.w_cmbDisplayProperty.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbDisplayProperty.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbDisplayProperty.FormattingEnabled = true;
            this.w_cmbDisplayProperty.Location = new System.Drawing.Point(134, 79);
            this.w_cmbDisplayProperty.Name = "w_cmbDisplayProperty";
            this.w_cmbDisplayProperty.Size = new System.Drawing.Size(388, 21);
            this.w_cmbDisplayProperty.TabIndex = 6;
            this.w_cmbDisplayProperty.SelectedIndexChanged += new System.EventHandler(this.w_cmbDisplayProperty_SelectedIndexChanged);
            // 
            // SharePointBcsValueConnectionDialog
            // 
            this.AcceptButton = this.w_bOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.w_bCancel;
            this.ClientSize = new System.Drawing.Size(534, 148);
            this.Controls.Add(this.w_cmbDisplayProperty);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.w_bOk);
            this.Controls.Add(this.w_bCancel);
            this.Controls.Add(this.w_cmbExternalContentType);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.w_cmbConnection);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SharePointBcsValueConnectionDialog";
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Select SP Server Connection";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion Methods
    }
}
