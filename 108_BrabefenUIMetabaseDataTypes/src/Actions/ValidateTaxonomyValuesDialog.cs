/*
 * Options dialog for the validate action, built from one tab that holds the settings. Context and
 * Options are forwarded to that tab, and Options is read back from it, so Configure receives
 * whatever the user changed there.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Brabefen.Actions;
using Brabefen.Metabase.Configuration;
using Brabefen.UI.WinForms.Components;

namespace Brabefen.UI.Metabase.DataTypes.Actions
{
    public class ValidateTaxonomyValuesDialog : LeftNavigableTabsForm
    {
        #region Controls

        #region TabControls
        #region TCValidateTaxonomyValuesTab
        TCValidateTaxonomyValuesTab w_tabValidate;
        #endregion TCValidateTaxonomyValuesTab
        #endregion TabControls

        #endregion Controls

        #region Constructor
        public ValidateTaxonomyValuesDialog()
        {
            // The tab is created before InitializeComponent runs and then becomes the only entry
            // in Tabs.
            this.w_tabValidate = new TCValidateTaxonomyValuesTab();
            this.InitializeComponent();
            this.Tabs = new List<TabbableControl> { this.w_tabValidate };
        }
        #endregion Constructor

        #region Properties
        public override ActionContext Context
        {
            get
            {
                return base.Context;
            }
            set
            {
                base.Context = value;
                // Passes the new context on to the tab as well as to the base form.
                this.w_tabValidate.Context = value;
            }
        }

        private ValidateTaxonomyValuesOptions m_options;
        public ValidateTaxonomyValuesOptions Options
        {
            get
            {
                // Each read refreshes the value from the tab, so m_options only mirrors the last
                // value read or set.
                m_options = w_tabValidate.Options;
                return m_options;
            }

            set
            {
                m_options = value;
                w_tabValidate.Options = value;
            }
        }
        #endregion Properties

        #region Initialization
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes designer components only on explicit disposal, then lets the base form release
        /// the rest.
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
        /// BeginInit/EndInit and SuspendLayout/ResumeLayout bracket the property changes, so the
        /// tab control and layout settle once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            ((System.ComponentModel.ISupportInitialize)(this.tabControl)).BeginInit();
            this.SuspendLayout();
            this.tabControl.LookAndFeel.UseDefaultLookAndFeel = false;
            Appearance.BackColor = Color.White;
            Appearance.Options.UseBackColor = true;

            // 
            // ValidateTaxonomyValuesDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 502);
            this.Name = "ValidateTaxonomyValuesDialog";
            this.Text = "ValidateTaxonomyValuesDialog";
            ((System.ComponentModel.ISupportInitialize)(this.tabControl)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion Initialization
    }
}
