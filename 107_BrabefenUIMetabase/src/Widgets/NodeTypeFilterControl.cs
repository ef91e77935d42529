/*
 * Fills a drop-down with the distinct runtime types of the nodes in the bound
 * MetabaseItemCollectionView and pairs it with an "Is"/"Is Not" operand box, so the user can keep
 * or hide items of one type. Assigning DataSource rebuilds the type list and resets both boxes to
 * their first entry. Settings reads the two selections into a NodeTypeFilterSettings or restores
 * them from one, and GetFilterExpression turns those settings into a TypeFilterExpression.
 * Restoring Settings can only select types already listed, and rebuilding resets the selections,
 * so DataSource must be assigned before Settings is restored.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;
using Brabefen.Explorer;
using Brabefen.Metabase.Data;
using Brabefen.UI.Metabase.Explorer;

namespace Brabefen.UI.Metabase.Widgets
{
    public class NodeTypeFilterControl : FilterControl
    {
        public NodeTypeFilterControl()
        {
            InitializeComponent();
        }

        public override string ControlName { get { return "Item Type Filter"; } }

        /// <summary>
        /// The type list is built from this only when DataSource is set, so later changes to its
        /// Nodes appear only after it is assigned again.
        /// </summary>
        MetabaseItemCollectionView m_datasource;
        public override MetabaseItemCollectionView DataSource
        {
            get { return m_datasource; }
            set {
                m_datasource = value;
                UpdateDataSource();
            }
        }

        /// <summary>
        /// Builds one NodeType per node, labelled with the full type name, and replaces the
        /// drop-down contents with them in first-seen order.
        /// </summary>
        private void UpdateDataSource()
        {
            // A null source returns early and leaves the previous type list and selections as they
            // were.
            if (m_datasource == null)
                return;

            List<NodeType> lFilterableTypes = new List<NodeType>();
            foreach (Node source in m_datasource.Nodes)
            {
                Type pyNodeType = source.GetType();

                NodeType newNodeType = new NodeType(pyNodeType, source.GetType().FullName);

                // Whether two nodes of the same class collapse into one entry depends on
                // NodeType's own equality.
                if (!lFilterableTypes.Contains(newNodeType))
                    lFilterableTypes.Add(newNodeType);
            }

            w_cmbNodeTypes.Items.Clear();

            foreach (NodeType type in lFilterableTypes)
                w_cmbNodeTypes.Items.Add(type);

            if (w_cmbNodeTypes.Items.Count > 0)
                w_cmbNodeTypes.SelectedIndex = 0;

            // Selecting index 0 here discards any earlier operand choice and resets it to "Is".
            if (w_cmbOperand.Items.Count > 0)
                w_cmbOperand.SelectedIndex = 0;
        }

        public override FilterExpression GetFilterExpression()
        {
            NodeTypeFilterSettings oSettings = Settings as NodeTypeFilterSettings;

            if (oSettings == null)
                return null;

            return new TypeFilterExpression(oSettings.Operand, oSettings.FilteredType);
        }

        /// <summary>
        /// Gets or sets the settings which control the filter.
        /// </summary>
        public override object Settings
        {
            get
            {
                // With no type selected, the settings carry a null type. Missing or unrecognised
                // operand text falls back to Is.
                NodeType selected = w_cmbNodeTypes.SelectedItem as NodeType;
                Type selectedType = selected != null ? selected.Type : null;
                TypeFilterOperand operand = TypeFilterOperand.Is;
                switch (w_cmbOperand.SelectedItem as string)
                {
                    case "Is":
                        operand = TypeFilterOperand.Is;
                        break;
                    case "Is Not":
                        operand = TypeFilterOperand.IsNot;
                        break;
                }
                return new NodeTypeFilterSettings(operand, selectedType);
            }
            set {
                NodeTypeFilterSettings oSettings = value as NodeTypeFilterSettings;
                if (oSettings == null)
                    return;

                // A null type, or a type not in the list, leaves the current type selection
                // unchanged.
                if (oSettings.FilteredType != null)
                {
                    foreach (NodeType oType in w_cmbNodeTypes.Items)
                    {
                        if (oType.Type == oSettings.FilteredType)
                            w_cmbNodeTypes.SelectedItem = oType;
                    }
                }

                // Operand values other than Is and IsNot leave the operand box as it was.
                switch (oSettings.Operand)
                {
                    case TypeFilterOperand.Is:
                        w_cmbOperand.SelectedItem = "Is";
                        break;
                    case TypeFilterOperand.IsNot:
                        w_cmbOperand.SelectedItem = "Is Not";
                        break;
                }
            }
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ComboBox w_cmbNodeTypes;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox w_cmbOperand;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.w_cmbNodeTypes = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.w_cmbOperand = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // w_cmbNodeTypes
            // 
            this.w_cmbNodeTypes.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.w_cmbNodeTypes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbNodeTypes.FormattingEnabled = true;
            this.w_cmbNodeTypes.Location = new System.Drawing.Point(82, 30);
            this.w_cmbNodeTypes.Name = "w_cmbNodeTypes";
            this.w_cmbNodeTypes.Size = new System.Drawing.Size(259, 21);
            this.w_cmbNodeTypes.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(3, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(71, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Display if item";
            // 
            // w_cmbOperand
            // 
            this.w_cmbOperand.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.w_cmbOperand.FormattingEnabled = true;
            this.w_cmbOperand.Items.AddRange(new object[] {
            "Is",
            "Is Not"});
            this.w_cmbOperand.Location = new System.Drawing.Point(6, 30);
            this.w_cmbOperand.Name = "w_cmbOperand";
            this.w_cmbOperand.Size = new System.Drawing.Size(70, 21);
            this.w_cmbOperand.TabIndex = 3;
            // 
            // NodeTypeFilterControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.label2);
            this.Controls.Add(this.w_cmbOperand);
            this.Controls.Add(this.w_cmbNodeTypes);
            this.Name = "NodeTypeFilterControl";
            this.Size = new System.Drawing.Size(344, 91);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
