#region Using Directives

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

#endregion Using Directives

namespace Brabefen.UI.Metabase.Widgets
{
	/// <summary>
	/// Control used to create toolbar buttons with popup menus.
	/// </summary>
	public class ToolbarDropDownButton : System.Windows.Forms.UserControl
	{
		#region Fields

        private System.Windows.Forms.ToolBar w_toolBar;
        private System.Windows.Forms.ToolBarButton w_toolBarButton;
        private ContextMenu m_contextMenu;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        #endregion Fields

        #region Constructor and Destructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public ToolbarDropDownButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources.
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
        /// Required method for Designer support. 
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ToolbarDropDownButton));
            this.w_toolBar = new System.Windows.Forms.ToolBar();
            this.w_toolBarButton = new System.Windows.Forms.ToolBarButton();
            this.SuspendLayout();
            // 
            // w_toolBar
            // 
            resources.ApplyResources(this.w_toolBar, "w_toolBar");
            this.w_toolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.w_toolBarButton});
            this.w_toolBar.Name = "w_toolBar";
            this.w_toolBar.MouseDown += new System.Windows.Forms.MouseEventHandler(this.On_toolBar_MouseDown);
            // 
            // w_toolBarButton
            // 
            resources.ApplyResources(this.w_toolBarButton, "w_toolBarButton");
            this.w_toolBarButton.Name = "w_toolBarButton";
            // 
            // ToolbarDropDownButton
            // 
            this.Controls.Add(this.w_toolBar);
            this.Name = "ToolbarDropDownButton";
            resources.ApplyResources(this, "$this");
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.On_ToolbarDropDownButton_Paint);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion

		#region Public Methods

		/// <summary>
		/// Gets/sets the context menu for this control.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public ContextMenu ToolBarContextMenu
		{
			get{return m_contextMenu;}
			set{m_contextMenu = value;}
		}

		/// <summary>
		/// Gets/sets the image list.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public ImageList ToolBarImageList
		{
			get{return w_toolBar.ImageList;}
			set{w_toolBar.ImageList = value;}
		}

		/// <summary>
		/// Gets/sets the image index.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int ToolBarImageIndex
		{
			get{return w_toolBarButton.ImageIndex;}
			set{w_toolBarButton.ImageIndex = value;}
		}

		/// <summary>
		/// Gets/sets the tool tip text.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string ToolBarToolTipText
		{
			get{return w_toolBarButton.ToolTipText;}
			set{w_toolBarButton.ToolTipText = value;}
		}

		/// <summary>
		/// Gets/sets the text for this control.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string ToolBarText
		{
			get{return w_toolBarButton.Text;}
			set{w_toolBarButton.Text = value;}
		}

        /// <summary>
        /// Returns the default ToolbarButton wrapped by this control.
        /// </summary>
        public ToolBarButton ToolBarButton
        {
            get{return this.w_toolBarButton;}
        }

		/// <summary>
		/// Updates the width of the button.
		/// </summary>
		/// <param name="iWidth">The width of the button.</param>
		public void UpdateButtonWidth(int iWidth)
		{
			w_toolBar.ButtonSize = 
				new Size(iWidth, w_toolBar.ButtonSize.Height);
		}
		#endregion 

		#region Event Handlers

		private void On_toolBar_MouseDown(object sender, MouseEventArgs e)
		{
			// show the context menu
			if (m_contextMenu == null)
				return;
			if (this.ToolBarButton.Enabled == false)
				return;
			if (w_toolBarButton.Rectangle.Contains(
				new Point(e.X, e.Y)) == false)
				return;
			if (w_toolBarButton.Pushed == false)
			{
				w_toolBarButton.Pushed = true;
				ToolBarContextMenu.Show(this.w_toolBar, new Point(0, 22));
				this.Invalidate();
			}
		}

		private void On_ToolbarDropDownButton_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			this.w_toolBarButton.Pushed = false;
		}
		#endregion
	}
}
