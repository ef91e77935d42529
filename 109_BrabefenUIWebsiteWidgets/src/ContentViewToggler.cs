/*
 * Keeps one of three toggle buttons pushed to show whether content is shown as Frame1, Frame2 or
 * Split, and raises BrowserViewModeChanged when that choice changes. A toolbar click sets the
 * BrowserViewMode property, and setting it from code takes the same path. The setter stores the
 * value, notifies subscribers and then calls UpdateUI, which pushes the matching button and
 * releases the others. Property1 and Property2 only read and write the captions of the first two
 * buttons.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Brabefen.UI.Website.Widgets
{
    /// <summary>
    /// Widget that lets the user choose different modes of viewing content from a website.
    /// </summary>
    public class ContentViewToggler : UserControl
    {
        #region Fields

        private ToolBarButton w_tbBtnFrame1;
        private ToolBarButton w_tbBtnFrame2;
        private ToolBarButton w_tbBtnSplit;
        private ToolBar w_toolBar;

        private ImageList w_imageList;

        /// <summary>
        /// Current mode. It is written only by the BrowserViewMode setter, which is the one place
        /// that raises the change event and refreshes the buttons.
        /// </summary>
        private BrowserViewMode m_cmMode;

        // Symbols
        public delegate void BrowserViewModeChangedHandler(BrowserViewMode mode);

        /// <summary>
        /// Fired when the content view mode is changed.
        /// </summary>
        public event BrowserViewModeChangedHandler BrowserViewModeChanged;

        
        /// <summary>
        /// Container for instantiated components.
        /// </summary>
        private System.ComponentModel.IContainer components;
        
        #endregion
        #region Construction

        /// <summary>
        /// No-arg constructor.
        /// </summary>
        public ContentViewToggler()
        {
            InitializeComponent();
        }
        
        #endregion
        #region Component Designer generated code
        /// <summary>
        /// Dispose routine.
        /// Cleans up native resources and disposes all components from code
        /// contained within this container.
        /// </summary>
        /// <param name="disposing">If true dispose all components contained within this container.</param>
        protected override void Dispose(bool disposing)
        {
            // The image list was created with this container, so disposing the container here also
            // frees the toolbar images.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Method to initialize member components using the visual interface editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ContentViewToggler));
            this.w_toolBar = new System.Windows.Forms.ToolBar();
            this.w_tbBtnFrame1 = new System.Windows.Forms.ToolBarButton();
            this.w_tbBtnFrame2 = new System.Windows.Forms.ToolBarButton();
            this.w_tbBtnSplit = new System.Windows.Forms.ToolBarButton();
            this.w_imageList = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // w_toolBar
            // 
            resources.ApplyResources(this.w_toolBar, "w_toolBar");
            this.w_toolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.w_tbBtnFrame1,
            this.w_tbBtnFrame2,
            this.w_tbBtnSplit});
            this.w_toolBar.ImageList = this.w_imageList;
            this.w_toolBar.Name = "w_toolBar";
            this.w_toolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.On_toolBar_ButtonClick);
            // 
            // w_tbBtnFrame1
            // 
            resources.ApplyResources(this.w_tbBtnFrame1, "w_tbBtnFrame1");
            this.w_tbBtnFrame1.Name = "w_tbBtnFrame1";
            this.w_tbBtnFrame1.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
            // 
            // w_tbBtnFrame2
            // 
            resources.ApplyResources(this.w_tbBtnFrame2, "w_tbBtnFrame2");
            this.w_tbBtnFrame2.Name = "w_tbBtnFrame2";
            this.w_tbBtnFrame2.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
            // 
            // w_tbBtnSplit
            // 
            resources.ApplyResources(this.w_tbBtnSplit, "w_tbBtnSplit");
            this.w_tbBtnSplit.Name = "w_tbBtnSplit";
            this.w_tbBtnSplit.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
            // 
            // w_imageList
            // 
            this.w_imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("w_imageList.ImageStream")));
            this.w_imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.w_imageList.Images.SetKeyName(0, "");
            this.w_imageList.Images.SetKeyName(1, "");
            // 
            // ContentViewToggler
            // 
            this.Controls.Add(this.w_toolBar);
            this.Name = "ContentViewToggler";
            resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the current mode.
        /// </summary>
        public BrowserViewMode BrowserViewMode
        {
            set
            {
                // Assigning the current value raises no event; it only refreshes the buttons.
                if (m_cmMode != value)
                {
                    m_cmMode = value;

                    // Subscribers run before UpdateUI, so during the event the property already
                    // returns the new mode while the buttons may still show the old one.
                    if (BrowserViewModeChanged != null)
                        BrowserViewModeChanged(m_cmMode);
                }

                UpdateUI();
            }
            get { return m_cmMode; }
        }

        public string Property1
        {
            set { this.w_tbBtnFrame1.Text = value; }
            get { return this.w_tbBtnFrame1.Text; }
        }

        public string Property2
        {
            set { this.w_tbBtnFrame2.Text = value; }
            get { return this.w_tbBtnFrame2.Text; }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Updates the correct button to be 'Pressed' according to the mode.
        /// </summary>
        private void UpdateUI()
        {
            // Exactly one button ends up pushed, and any mode other than Frame1 or Frame2 takes
            // the Split branch.
            if(this.BrowserViewMode == BrowserViewMode.Frame1)
            {
                this.w_tbBtnFrame1.Pushed = true;
                this.w_tbBtnFrame2.Pushed = false;
                this.w_tbBtnSplit.Pushed = false;
            }
            else if(this.BrowserViewMode == BrowserViewMode.Frame2)
            {
                this.w_tbBtnFrame1.Pushed = false;
                this.w_tbBtnFrame2.Pushed = true;
                this.w_tbBtnSplit.Pushed = false;
            }
            else // Split
            {
                this.w_tbBtnFrame1.Pushed = false;
                this.w_tbBtnFrame2.Pushed = false;
                this.w_tbBtnSplit.Pushed = true;
            }
        }

        private void On_toolBar_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
        {
            // A toggle button has already flipped its Pushed state when this runs. False therefore
            // means the user clicked the button that was already pushed. It is pushed again and
            // the mode stays unchanged, so the current mode's button cannot be released.
            if(e.Button.Pushed == false)
            {
                e.Button.Pushed = true;
                return;
            }
            // The newly pushed button picks the mode. For example, clicking Split while in Frame1
            // sets Split and fires the event, and UpdateUI then releases Frame1.
            if(e.Button == this.w_tbBtnFrame1)
                this.BrowserViewMode = BrowserViewMode.Frame1;
            else if(e.Button == this.w_tbBtnFrame2)
                this.BrowserViewMode = BrowserViewMode.Frame2;
            else // Split
                this.BrowserViewMode = BrowserViewMode.Split;
        }

        #endregion
    }
}
