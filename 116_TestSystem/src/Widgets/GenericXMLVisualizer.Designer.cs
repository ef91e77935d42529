namespace TestSystem.Widgets
{
    partial class GenericXMLVisualizer
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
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
            this.w_spSplitContainer = new System.Windows.Forms.SplitContainer();
            this.w_tvXmlTree = new System.Windows.Forms.TreeView();
            this.w_pgXmlAttributes = new System.Windows.Forms.PropertyGrid();
            this.w_spSplitContainer.Panel1.SuspendLayout();
            this.w_spSplitContainer.Panel2.SuspendLayout();
            this.w_spSplitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // w_spSplitContainer
            // 
            this.w_spSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.w_spSplitContainer.Location = new System.Drawing.Point(0, 0);
            this.w_spSplitContainer.Name = "w_spSplitContainer";
            // 
            // w_spSplitContainer.Panel1
            // 
            this.w_spSplitContainer.Panel1.Controls.Add(this.w_tvXmlTree);
            // 
            // w_spSplitContainer.Panel2
            // 
            this.w_spSplitContainer.Panel2.Controls.Add(this.w_pgXmlAttributes);
            this.w_spSplitContainer.Size = new System.Drawing.Size(517, 325);
            this.w_spSplitContainer.SplitterDistance = 272;
            this.w_spSplitContainer.TabIndex = 0;
            // 
            // w_tvXmlTree
            // 
            this.w_tvXmlTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.w_tvXmlTree.Location = new System.Drawing.Point(0, 0);
            this.w_tvXmlTree.Name = "w_tvXmlTree";
            this.w_tvXmlTree.Size = new System.Drawing.Size(272, 325);
            this.w_tvXmlTree.TabIndex = 0;
            this.w_tvXmlTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.w_tvXmlTree_AfterSelect);
            // 
            // w_pgXmlAttributes
            // 
            this.w_pgXmlAttributes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.w_pgXmlAttributes.HelpVisible = false;
            this.w_pgXmlAttributes.Location = new System.Drawing.Point(0, 0);
            this.w_pgXmlAttributes.Name = "w_pgXmlAttributes";
            this.w_pgXmlAttributes.Size = new System.Drawing.Size(241, 325);
            this.w_pgXmlAttributes.TabIndex = 0;
            // 
            // GenericXMLVisualizer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.w_spSplitContainer);
            this.Name = "GenericXMLVisualizer";
            this.Size = new System.Drawing.Size(517, 325);
            this.w_spSplitContainer.Panel1.ResumeLayout(false);
            this.w_spSplitContainer.Panel2.ResumeLayout(false);
            this.w_spSplitContainer.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer w_spSplitContainer;
        private System.Windows.Forms.TreeView w_tvXmlTree;
        private System.Windows.Forms.PropertyGrid w_pgXmlAttributes;
    }
}
