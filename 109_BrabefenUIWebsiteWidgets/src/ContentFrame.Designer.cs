using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Brabefen.Website.Browser;

namespace Brabefen.UI.Website.Widgets
{
    partial class ContentFrame
    {
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing)
            {
                DetachWorkspace();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ContentFrame));
            this.w_contentVisualizerControl = new ContentVisualizerControl();
            this.w_contentFrameTarget = new ContentFrameTarget();
            this.w_ctxMenuExtractContent = new ContextMenuStrip(this.components);
            this.w_tsmiConfigure = new ToolStripMenuItem();
            this.w_tsSeparator1 = new ToolStripSeparator();
            this.w_tsmiNewProperty = new ToolStripMenuItem();
            this.w_tsSeparator2 = new ToolStripSeparator();
            this.w_tsmiCategory1 = new ToolStripMenuItem();
            this.w_tsmiNewCategoryProperty = new ToolStripMenuItem();
            this.w_tsSeparator3 = new ToolStripSeparator();
            this.w_tsmiProperty1 = new ToolStripMenuItem();
            this.w_ctxMenuExtractContent.SuspendLayout();
            this.SuspendLayout();
            // 
            // w_contentVisualizerControl
            // 
            resources.ApplyResources(this.w_contentVisualizerControl, "w_contentVisualizerControl");
            this.w_contentVisualizerControl.Name = "w_contentVisualizerControl";
            this.w_contentVisualizerControl.ShowXHtmlViewChanger = false;
            this.w_contentVisualizerControl.VisualizeMode = VisualizeMode.Rendered;
            // 
            // w_contentFrameTarget
            // 
            resources.ApplyResources(this.w_contentFrameTarget, "w_contentFrameTarget");
            this.w_contentFrameTarget.FrameNumber = 1;
            this.w_contentFrameTarget.Name = "w_contentFrameTarget";
            this.w_contentFrameTarget.ViewingProperty = null;
            this.w_contentFrameTarget.VisualizeMode = VisualizeMode.Rendered;
            this.w_contentFrameTarget.Workspace = null;
            this.w_contentFrameTarget.VisualizeModeChanged += new ContentFrameTarget.VisualizeModeChangedHandler(this.On_contentFrameTarget_VisualizeModeChanged);
            // 
            // w_ctxMenuExtractContent
            // 
            this.w_ctxMenuExtractContent.BackColor = SystemColors.ControlLight;
            this.w_ctxMenuExtractContent.Items.AddRange(new ToolStripItem[] {
            this.w_tsmiConfigure,
            this.w_tsSeparator1,
            this.w_tsmiNewProperty,
            this.w_tsSeparator2,
            this.w_tsmiCategory1});
            this.w_ctxMenuExtractContent.Name = "w_ctxMenuExtractContent";
            resources.ApplyResources(this.w_ctxMenuExtractContent, "w_ctxMenuExtractContent");
            // 
            // w_tsmiConfigure
            // 
            this.w_tsmiConfigure.Name = "w_tsmiConfigure";
            resources.ApplyResources(this.w_tsmiConfigure, "w_tsmiConfigure");
            // 
            // w_tsSeparator1
            // 
            this.w_tsSeparator1.Name = "w_tsSeparator1";
            resources.ApplyResources(this.w_tsSeparator1, "w_tsSeparator1");
            // 
            // w_tsmiNewProperty
            // 
            this.w_tsmiNewProperty.Name = "w_tsmiNewProperty";
            resources.ApplyResources(this.w_tsmiNewProperty, "w_tsmiNewProperty");
            // 
            // w_tsSeparator2
            // 
            this.w_tsSeparator2.Name = "w_tsSeparator2";
            resources.ApplyResources(this.w_tsSeparator2, "w_tsSeparator2");
            // 
            // w_tsmiCategory1
            // 
            this.w_tsmiCategory1.DropDownItems.AddRange(new ToolStripItem[] {
            this.w_tsmiNewCategoryProperty,
            this.w_tsSeparator3,
            this.w_tsmiProperty1});
            this.w_tsmiCategory1.Name = "w_tsmiCategory1";
            resources.ApplyResources(this.w_tsmiCategory1, "w_tsmiCategory1");
            // 
            // w_tsmiNewCategoryProperty
            // 
            this.w_tsmiNewCategoryProperty.Name = "w_tsmiNewCategoryProperty";
            resources.ApplyResources(this.w_tsmiNewCategoryProperty, "w_tsmiNewCategoryProperty");
            // 
            // w_tsSeparator3
            // 
            this.w_tsSeparator3.Name = "w_tsSeparator3";
            resources.ApplyResources(this.w_tsSeparator3, "w_tsSeparator3");
            // 
            // w_tsmiProperty1
            // 
            this.w_tsmiProperty1.Name = "w_tsmiProperty1";
            resources.ApplyResources(this.w_tsmiProperty1, "w_tsmiProperty1");
            // 
            // ContentFrame
            // 
            this.BackColor = Color.White;
            this.Controls.Add(this.w_contentVisualizerControl);
            this.Controls.Add(this.w_contentFrameTarget);
            this.Name = "ContentFrame";
            resources.ApplyResources(this, "$this");
            this.w_ctxMenuExtractContent.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        private ContentFrameTarget w_contentFrameTarget;
        private ContentVisualizerControl w_contentVisualizerControl;
        private ContextMenuStrip w_ctxMenuExtractContent;
        private ToolStripMenuItem w_tsmiConfigure;
        private ToolStripSeparator w_tsSeparator1;
        private ToolStripMenuItem w_tsmiNewProperty;
        private ToolStripSeparator w_tsSeparator2;
        private ToolStripMenuItem w_tsmiCategory1;
        private ToolStripMenuItem w_tsmiNewCategoryProperty;
        private ToolStripSeparator w_tsSeparator3;
        private ToolStripMenuItem w_tsmiProperty1;
    }
}
