/*
 * Wraps a single extract-content tab in a left-navigable tabbed form and forwards its data
 * properties to that tab. The tab is created with the dialog, so callers can set Options,
 * Workspace, SourceProperties and TargetProperties before ShowDialog, and read Options back
 * afterwards. RecursiveCheckboxVisible has only a setter, which passes the value straight to the
 * tab.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Brabefen.Metabase;
using Brabefen.Metabase.Options;
using Brabefen.UI.Metabase.Widgets;
using Brabefen.UI.WinForms.Components;

namespace Brabefen.UI.Metabase.Actions
{
    public class ExtractContentDialog : LeftNavigableTabsForm
    {
        /// <summary>
        /// This is the form's only tab and the store behind every public property here; nothing
        /// else in the dialog holds option state.
        /// </summary>
        private readonly ExtractContentTab w_tabExtract = new ExtractContentTab();

        public ExtractContentDialog()
        {
            // The designer setup runs first, so the Text assigned next overrides any title it
            // sets; an object initializer, as ExtractContentConfig uses, runs after the
            // constructor and overrides this title in turn.
            InitializeComponent();
            this.Text = "Configure Extract Content Options";
            List<TabbableControl> tabs = new List<TabbableControl>(
                new TabbableControl[]
                {
                    w_tabExtract
                });
            // Tabs receives a list with exactly one entry, so the left navigation shows just the
            // extract page.
            this.Tabs = tabs;
        }

        public ExtractContentOptions Options
        {
            get
            {
                return this.w_tabExtract.Options;
            }
            set
            {
                this.w_tabExtract.Options = value;
            }
        }

        public Workspace Workspace
        {
            get
            {
                return this.w_tabExtract.Workspace;
            }
            set
            {
                this.w_tabExtract.Workspace = value;
            }
        }

        public PropertyDescriptorCollection SourceProperties
        {
            get
            {
                return this.w_tabExtract.SourceProperties;
            }
            set
            {
                this.w_tabExtract.SourceProperties = value;
            }
        }

        public PropertyDescriptorCollection TargetProperties
        {
            get
            {
                return this.w_tabExtract.TargetProperties;
            }
            set
            {
                this.w_tabExtract.TargetProperties = value;
            }
        }

        public bool RecursiveCheckboxVisible
        {
            // There is no getter, so visibility cannot be read back here; it is applied through
            // the tab's method as soon as it is set.
            set { this.w_tabExtract.SetRecursiveCheckboxVisible(value); }
        }

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The components container is disposed only on an explicit dispose and only when it
        /// exists; base disposal runs in both cases.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            ((System.ComponentModel.ISupportInitialize)(this.tabControl)).BeginInit();
            this.SuspendLayout();
            // 
            // ExtractContentDialog
            // 
            this.Appearance.BackColor = System.Drawing.Color.White;
            this.Appearance.Options.UseBackColor = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(784, 502);
            this.LookAndFeel.SkinName = "Office 2013";
            this.Name = "ExtractContentDialog";
            ((System.ComponentModel.ISupportInitialize)(this.tabControl)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
