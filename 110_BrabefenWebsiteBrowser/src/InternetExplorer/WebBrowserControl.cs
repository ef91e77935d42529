/*
 * Wraps a hosted browser in a user control with back, forward, stop, refresh and settings buttons
 * above the page and a status strip below it, and defines the event-argument classes that carry
 * browser event data to handlers. The navigation buttons and public methods forward to the inner
 * browser. Handlers on its BeforeNavigate, DownloadCompleted, CommandStateChanged and
 * StatusTextChanged events keep the buttons' enabled state and the status label in step. Navigate
 * records the last requested URL. Accepting the settings dialog saves the settings and replaces
 * the browser with a new instance that reloads the current page, so a reference taken from
 * WebBrowser before then still points at the disposed one. Disposal blanks the page and unloads
 * unused COM libraries before the normal component teardown.
 */
namespace Brabefen.Website.Browser.InternetExplorer
{
	using System;
    using System.Drawing;
    using System.ComponentModel;
    using System.Windows.Forms;
    using SHDocVw;
    using Brabefen.Website.Browser.Properties;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;


    #region WebBrowser Event Handlers
    public class BrowserPrivacyImpactedStateChangeEvent : System.EventArgs
    {
        public bool bImpacted;
        public BrowserPrivacyImpactedStateChangeEvent( bool bImpacted )
        {
            this.bImpacted = bImpacted;
        }
    }

    /// <summary>
    /// The three values are kept as untyped objects exactly as received; handlers must cast them,
    /// and nothing here checks their types.
    /// </summary>
    public class BrowserUpdatePageStatusEvent : System.EventArgs
    {
        public object pDisp;
        public object nPage;
        public object fDone;
        public BrowserUpdatePageStatusEvent( object pDisp, object nPage, object fDone )
        {
            this.pDisp = pDisp;
            this.nPage = nPage;
            this.fDone = fDone;
        }
    }

    public class BrowserPrintTemplateTeardownEvent : System.EventArgs
    {
        public object pDisp;
        public BrowserPrintTemplateTeardownEvent( object pDisp )
        {
            this.pDisp = pDisp;
        }
    }

    public class BrowserPrintTemplateInstantiationEvent : System.EventArgs
    {
        public object pDisp;
        public BrowserPrintTemplateInstantiationEvent( object pDisp )
        {
            this.pDisp = pDisp;
        }
    }

    /// <summary>
    /// NOTE: The Navigate of a frame fires NavigateError
    ///       if the frame is restricted by the security
    ///       manager (e.g. an http link embedded to an https page).
    /// </summary>
    public class BrowserNavigateErrorEvent : System.ComponentModel.CancelEventArgs
    {
        public object pDisp;
        public object uRL;
        public object frame;
        public object statusCode;
        /// <summary>
        /// The URL, frame and status code stay untyped, unlike the navigation events below, which
        /// cast the URL to string; Cancel starts at the caller's value.
        /// </summary>
        public BrowserNavigateErrorEvent( object pDisp, object uRL, object frame, object statusCode, bool cancel )
            : base( cancel )
        {
            this.pDisp = pDisp;
            this.uRL = uRL;
            this.frame = frame;
            this.statusCode = statusCode;
            this.Cancel = cancel;
        }
    }

    public class BrowserFileDownloadEvent : System.ComponentModel.CancelEventArgs
    {
        /// <summary>
        /// Holds only the inherited Cancel flag; no details of the download are carried.
        /// </summary>
        public BrowserFileDownloadEvent( bool cancel )
            : base( cancel )
        {
        }
    }

    public class BrowserSetSecureLockIconEvent : System.EventArgs
    {
        public SHDocVw.SecureLockIconConstants secureLockIcon;
        public BrowserSetSecureLockIconEvent( int secureLockIcon )
        {
            // The integer is cast straight to SecureLockIconConstants with no range check, so a
            // value that matches no member is stored as it is.
            this.secureLockIcon = (SHDocVw.SecureLockIconConstants)secureLockIcon;
        }
    }

    public class BrowserClientToHostWindowEvent : System.EventArgs
    {
        public int cX;
        public int cY;
        public BrowserClientToHostWindowEvent( int cX, int cY )
        {
            this.cX = cX;
            this.cY = cY;
        }
    }

    /// <summary>
    /// NOTE: a window specified by a cancellable NewWindow2 will receive
    ///       a WindowClosing with isChildWindow set to true.
    /// </summary>
    public class BrowserWindowClosingEvent : System.ComponentModel.CancelEventArgs
    {
        public bool isChildWindow;
        public BrowserWindowClosingEvent( bool isChildWindow, bool cancel )
            : base( cancel )
        {
            this.isChildWindow = isChildWindow;
        }
    }

    /// <summary>
    /// This class and each window-geometry or bar-visibility class after it holds one value, set by
    /// its constructor in a public field that handlers may also overwrite.
    /// </summary>
    public class BrowserWindowSetHeightEvent : System.EventArgs
    {
        public int height;
        public BrowserWindowSetHeightEvent( int height )
        {
            this.height = height;
        }
    }

    public class BrowserWindowSetWidthEvent : System.EventArgs
    {
        public int width;
        public BrowserWindowSetWidthEvent( int width )
        {
            this.width = width;
        }
    }

    public class BrowserWindowSetTopEvent : System.EventArgs
    {
        public int top;
        public BrowserWindowSetTopEvent( int top )
        {
            this.top = top;
        }
    }

    public class BrowserWindowSetLeftEvent : System.EventArgs
    {
        public int left;
        public BrowserWindowSetLeftEvent( int left )
        {
            this.left = left;
        }
    }

    public class BrowserWindowSetResizableEvent : System.EventArgs
    {
        public bool resizable;
        public BrowserWindowSetResizableEvent( bool resizable )
        {
            this.resizable = resizable;
        }
    }

    public class BrowserOnTheaterModeEvent : System.EventArgs
    {
        public bool theaterMode;
        public BrowserOnTheaterModeEvent( bool theaterMode )
        {
            this.theaterMode = theaterMode;
        }
    }

    public class BrowserOnFullScreenEvent : System.EventArgs
    {
        public bool fullScreen;
        public BrowserOnFullScreenEvent( bool fullScreen )
        {
            this.fullScreen = fullScreen;
        }
    }

    public class BrowserOnStatusBarEvent : System.EventArgs
    {
        public bool statusBar;
        public BrowserOnStatusBarEvent( bool statusBar )
        {
            this.statusBar = statusBar;
        }
    }

    public class BrowserOnMenuBarEvent : System.EventArgs
    {
        public bool menuBar;
        public BrowserOnMenuBarEvent( bool menuBar )
        {
            this.menuBar = menuBar;
        }
    }

    public class BrowserOnToolBarEvent : System.EventArgs
    {
        public bool toolBar;
        public BrowserOnToolBarEvent( bool toolBar )
        {
            this.toolBar = toolBar;
        }
    }

    public class BrowserOnVisibleEvent : System.EventArgs
    {
        public bool visible;
        public BrowserOnVisibleEvent( bool visible )
        {
            this.visible = visible;
        }
    }

    public class BrowserDocumentCompleteEvent : System.EventArgs
    {
        public object pDisp;
        public string url;
        public BrowserDocumentCompleteEvent( object pDisp, object uRL )
        {
            this.pDisp = pDisp;
            // The cast throws InvalidCastException when uRL is a non-string object and gives null
            // when uRL is null; no other type is converted. The NavigateComplete2 event below uses
            // the same cast.
            this.url = (string)uRL;
        }
    }

    /// <summary>
    /// NOTE: This event may be re-entrant
    ///       User may choose to navigate away from the document at this point
    ///       which will cause another DWebBrowserEvents2::BeforeNavigate2() event
    ///       to be fired and hence cause a reentrancy with the current
    ///       DWebBrowserEvents2::NavigateComplete2() event    
    /// </summary>
    public class BrowserNavigateComplete2Event : System.EventArgs
    {
        public object pDisp;
        public string url;
        public BrowserNavigateComplete2Event( object pDisp, object uRL )
        {
            this.pDisp = pDisp;
            this.url = (string)uRL;
        }
    }

    public class BrowserNewWindowEvent : System.ComponentModel.CancelEventArgs
    {
        string _url;

        /// <summary>
        /// The URL is fixed at construction and exposed read-only, while Cancel stays writable for
        /// handlers.
        /// </summary>
        public BrowserNewWindowEvent( string url, bool cancel )
            : base( cancel )
        {
            _url = url;
        }

        public string url
        {
            get
            {
                return _url;
            }
        }
    }

    public class BrowserNewWindow2Event : System.ComponentModel.CancelEventArgs
    {
        public object ppDisp;

        /// <summary>
        /// The field is public and writable, so a handler can replace the object as well as set
        /// Cancel; it starts as whatever the constructor received.
        /// </summary>
        public BrowserNewWindow2Event( object ppDisp, bool cancel )
            : base( cancel )
        {
            this.ppDisp = ppDisp;
        }
    }

    public class BrowserBeforeNavigate2Event : System.ComponentModel.CancelEventArgs
    {
        public object pDisp;
        public string url;
        public object flags;
        public object targetFrameName;
        public object postData;
        public object headers;
        public BrowserBeforeNavigate2Event( object pDisp, object uRL, object flags, object targetFrameName, object postData, object headers, bool cancel )
            : base( cancel )
        {
            this.pDisp = pDisp;
            // Only the URL is cast to string; flags, target frame, post data and headers keep
            // their raw object form.
            this.url = (string)uRL;
            this.flags = flags;
            this.targetFrameName = targetFrameName;
            this.postData = postData;
            this.headers = headers;
        }
    }

    public class BrowserPropertyChangeEvent : System.EventArgs
    {
        public string szProperty;
        public BrowserPropertyChangeEvent( string szProperty )
        {
            this.szProperty = szProperty;
        }
    }

    public class BrowserTitleChangeEvent : System.EventArgs
    {
        public string text;
        public BrowserTitleChangeEvent( string text )
        {
            this.text = text;
        }
    }

    public class BrowserCommandStateChangeEvent : System.EventArgs
    {
        /// <summary>
        /// The control below compares this against CSC_NAVIGATEFORWARD and CSC_NAVIGATEBACK; it
        /// ignores every other value.
        /// </summary>
        public int command;
        public bool enable;
        public BrowserCommandStateChangeEvent( int command, bool enable )
        {
            this.command = command;
            this.enable = enable;
        }
    }

    public class BrowserProgressChangeEvent : System.EventArgs
    {
        /// <summary>
        /// Nothing here keeps progress within 0 to progressMax or keeps progressMax above zero, so
        /// a handler that computes a percentage has to check for a zero maximum.
        /// </summary>
        public int progress;
        public int progressMax;
        public BrowserProgressChangeEvent( int progress, int progressMax )
        {
            this.progress = progress;
            this.progressMax = progressMax;
        }
    }

    public class BrowserStatusTextChangeEvent : System.EventArgs
    {
        public string text;
        public BrowserStatusTextChangeEvent( string text )
        {
            this.text = text;
        }
    }

    public class BrowserContextMenuCancelEventArgs : System.ComponentModel.CancelEventArgs
    {
        private System.Drawing.Point location;

        public BrowserContextMenuCancelEventArgs( System.Drawing.Point _location, bool cancel )
            :
            base( cancel )
        {
            location = _location;
        }

        /// <summary>
        /// Fixed at construction and exposed read-only, unlike the inherited Cancel flag.
        /// </summary>
        public System.Drawing.Point Location
        {
            get
            {
                return location;
            }
        }
    }

	public class BrowserTranslateUrlEventArgs : System.EventArgs
	{
		private string url;
		private string translatedUrl;

		public string Url
		{
			get { return this.url; }
		}

		public string TranslatedUrl
		{
			get { return this.translatedUrl; }
			set { this.translatedUrl = value; }
		}

		public BrowserTranslateUrlEventArgs(string url)
		{
			// TranslatedUrl starts equal to Url, so a handler that never sets it leaves the
			// original address as the result.
			this.url = this.translatedUrl = url;
		}
	}

    #endregion

	public class WebBrowserControl : System.Windows.Forms.UserControl, IContentVisualizer
	{
		private WebBrowser w_webBrowser;
        private System.Windows.Forms.StatusStrip w_statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel w_statusLabel;
        private System.Windows.Forms.ToolStrip w_toolStrip;
        private System.Windows.Forms.ToolStripButton w_toolStripButtonBack;
        private System.Windows.Forms.ToolStripButton w_toolStripButtonForward;
		private System.Windows.Forms.ToolStripButton w_toolStripButtonStop;
		private System.Windows.Forms.ToolStripButton w_toolStripButtonRefresh;
		private System.Windows.Forms.ToolStripButton w_tsbBrowserSettings;
        private System.ComponentModel.Container components;
        /// <summary>
        /// Set only in Navigate, and so also by LoadURL and Dispose. Back, forward, refresh,
        /// LoadContent and the reload after a settings change leave it alone, so it can differ from
        /// the page on screen.
        /// </summary>
        private string m_strLastURL;

        /// <summary>
        /// The Win32 COM call that unloads in-process COM libraries no longer in use; Dispose calls
        /// it after blanking the page.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern void CoFreeUnusedLibraries();

		public WebBrowserControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
            // The page is blanked only when the browser's window exists, and this runs whether or
            // not disposing is true. Going through this.Navigate also sets LastNavigatedURL to
            // about:blank. DoEvents pumps pending messages so that navigation is processed before
            // CoFreeUnusedLibraries runs.
            if ( this.w_webBrowser.IsHandleCreated )
            {
                this.Navigate( "about:blank" );
                Application.DoEvents();
                CoFreeUnusedLibraries();
            }
  
			if(disposing && components != null)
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebBrowserControl));
            this.w_statusStrip = new System.Windows.Forms.StatusStrip();
            this.w_statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.w_toolStrip = new System.Windows.Forms.ToolStrip();
            this.w_toolStripButtonBack = new System.Windows.Forms.ToolStripButton();
            this.w_toolStripButtonForward = new System.Windows.Forms.ToolStripButton();
            this.w_toolStripButtonStop = new System.Windows.Forms.ToolStripButton();
            this.w_toolStripButtonRefresh = new System.Windows.Forms.ToolStripButton();
            this.w_tsbBrowserSettings = new System.Windows.Forms.ToolStripButton();
            this.w_webBrowser = new Brabefen.Website.Browser.InternetExplorer.WebBrowser();
            this.w_statusStrip.SuspendLayout();
            this.w_toolStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.w_webBrowser)).BeginInit();
            this.SuspendLayout();
            // 
            // w_statusStrip
            // 
            this.w_statusStrip.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
            this.w_statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_statusLabel});
            this.w_statusStrip.Location = new System.Drawing.Point(0, 202);
            this.w_statusStrip.Name = "w_statusStrip";
            this.w_statusStrip.Size = new System.Drawing.Size(376, 22);
            this.w_statusStrip.TabIndex = 1;
            this.w_statusStrip.Text = "Status Strip Text";
            // 
            // w_statusLabel
            // 
            this.w_statusLabel.Name = "w_statusLabel";
            this.w_statusLabel.Size = new System.Drawing.Size(0, 17);
            // 
            // w_toolStrip
            // 
            this.w_toolStrip.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
            this.w_toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.w_toolStripButtonBack,
            this.w_toolStripButtonForward,
            this.w_toolStripButtonStop,
            this.w_toolStripButtonRefresh,
            this.w_tsbBrowserSettings});
            this.w_toolStrip.Location = new System.Drawing.Point(0, 0);
            this.w_toolStrip.Name = "w_toolStrip";
            this.w_toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.w_toolStrip.Size = new System.Drawing.Size(376, 25);
            this.w_toolStrip.TabIndex = 2;
            this.w_toolStrip.Text = "toolStrip1";
            // 
            // w_toolStripButtonBack
            // 
            this.w_toolStripButtonBack.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.w_toolStripButtonBack.Image = global::Brabefen.Website.Browser.Properties.Resources.BackButton;
            this.w_toolStripButtonBack.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.w_toolStripButtonBack.Name = "w_toolStripButtonBack";
            this.w_toolStripButtonBack.Size = new System.Drawing.Size(23, 22);
            this.w_toolStripButtonBack.Text = "Back";
            this.w_toolStripButtonBack.Click += new System.EventHandler(this.On_toolStripBack_Clicked);
            // 
            // w_toolStripButtonForward
            // 
            this.w_toolStripButtonForward.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.w_toolStripButtonForward.Image = global::Brabefen.Website.Browser.Properties.Resources.ForwardButton;
            this.w_toolStripButtonForward.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.w_toolStripButtonForward.Name = "w_toolStripButtonForward";
            this.w_toolStripButtonForward.Size = new System.Drawing.Size(23, 22);
            this.w_toolStripButtonForward.Text = "Forward";
            this.w_toolStripButtonForward.Click += new System.EventHandler(this.On_toolStripForward_Clicked);
            // 
            // w_toolStripButtonStop
            // 
            this.w_toolStripButtonStop.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.w_toolStripButtonStop.Image = global::Brabefen.Website.Browser.Properties.Resources.StopButton;
            this.w_toolStripButtonStop.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.w_toolStripButtonStop.Name = "w_toolStripButtonStop";
            this.w_toolStripButtonStop.Size = new System.Drawing.Size(23, 22);
            this.w_toolStripButtonStop.Text = "Stop";
            this.w_toolStripButtonStop.Click += new System.EventHandler(this.On_toolStripStop_Clicked);
            // 
            // w_toolStripButtonRefresh
            // 
            this.w_toolStripButtonRefresh.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.w_toolStripButtonRefresh.Image = global::Brabefen.Website.Browser.Properties.Resources.RefreshButton;
            this.w_toolStripButtonRefresh.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.w_toolStripButtonRefresh.Name = "w_toolStripButtonRefresh";
            this.w_toolStripButtonRefresh.Size = new System.Drawing.Size(23, 22);
            this.w_toolStripButtonRefresh.Text = "Refresh";
            this.w_toolStripButtonRefresh.Click += new System.EventHandler(this.On_toolStripRefresh_Clicked);
            // 
            // w_tsbBrowserSettings
            // 
            this.w_tsbBrowserSettings.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.w_tsbBrowserSettings.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.w_tsbBrowserSettings.Image = ((System.Drawing.Image)(resources.GetObject("w_tsbBrowserSettings.Image")));
            this.w_tsbBrowserSettings.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.w_tsbBrowserSettings.Name = "w_tsbBrowserSettings";
            this.w_tsbBrowserSettings.Size = new System.Drawing.Size(23, 22);
            this.w_tsbBrowserSettings.Text = "Browser Settings";
            this.w_tsbBrowserSettings.Click += new System.EventHandler(this.On_tsbBrowserSettings_Click);
            // 
            // w_webBrowser
            // 
            this.w_webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.w_webBrowser.Enabled = true;
            this.w_webBrowser.Location = new System.Drawing.Point(0, 25);
            this.w_webBrowser.Name = "w_webBrowser";
            this.w_webBrowser.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("w_webBrowser.OcxState")));
            this.w_webBrowser.RootDocumentFrame = null;
            this.w_webBrowser.SelectedDocumentFrame = null;
            this.w_webBrowser.Size = new System.Drawing.Size(376, 177);
            this.w_webBrowser.TabIndex = 0;
            this.w_webBrowser.BeforeNavigate += new BrowserBeforeNavigate2EventHandler(this.On_Browser_BeforeNavigate);
            this.w_webBrowser.DownloadCompleted += new System.EventHandler(this.On_Browser_DocumentCompleted);
            this.w_webBrowser.CommandStateChanged += new BrowserCommandStateChangeEventHandler(this.On_Browser_CommandStateChanged);
            this.w_webBrowser.StatusTextChanged += new BrowserStatusTextChangeEventHandler(this.On_Browser_StatusTextChanged);
            // 
            // WebBrowserControl
            // 
            this.Controls.Add(this.w_webBrowser);
            this.Controls.Add(this.w_statusStrip);
            this.Controls.Add(this.w_toolStrip);
            this.Name = "WebBrowserControl";
            this.Size = new System.Drawing.Size(376, 224);
            this.w_statusStrip.ResumeLayout(false);
            this.w_statusStrip.PerformLayout();
            this.w_toolStrip.ResumeLayout(false);
            this.w_toolStrip.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.w_webBrowser)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

        [Browsable(false)]
        public WebBrowser WebBrowser
        {
            get
            {
                return w_webBrowser;
            }
        }

        /// <summary>
        /// Hidden from the property grid and never serialized by the designer. It reads through to
        /// the current browser's settings object, the same one the settings dialog edits and saves.
        /// </summary>
        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        [Browsable( false )]
        public WebBrowserSettings Settings
        {
            get
            {
                return w_webBrowser.Settings;
            }
        }

        public string LastNavigatedURL
        {
            get
            {
                return m_strLastURL;
            }
        }

        /// <summary>
        /// Any exception from the browser is swallowed, so callers never see a failure; GoForward
        /// and Stop follow the same rule.
        /// </summary>
        public void GoBack()
        {
            try
            {
                w_webBrowser.GoBack();
            }
            catch {}
        }

        public void GoForward()
        {
            try
            {
                w_webBrowser.GoForward();
            }
            catch {}
        }

        public void Stop()
        {
			try
			{
				w_webBrowser.Stop();
			}
            catch{}
		}

        public void RefreshBrowser()
        {
            // Refresh2 takes its level by reference as an object, so the enum is boxed as an int
            // first. Exceptions are not caught here, unlike GoBack; the refresh button's handler
            // catches them.
            object nLevel = (int)RefreshConstants.REFRESH_COMPLETELY;
            w_webBrowser.Refresh2( ref nLevel );
        }

        public void LoadURL( string sURL )
        {
            Navigate( sURL );
        }

        /// <summary>
        /// Loads an HTML string into the same browser instance and leaves LastNavigatedURL
        /// unchanged.
        /// </summary>
        public void LoadContent( string sContent )
        {
            WebBrowser.SetHtmlText( sContent );
        }

        public void Navigate( string strURL )
        {
            // The URL is recorded before navigating, so it holds the requested address even when
            // the navigation later fails or is cancelled.
            this.m_strLastURL = strURL;
            w_webBrowser.Navigate( strURL );
        }

        private void On_Browser_StatusTextChanged( object sender, BrowserStatusTextChangeEvent e )
        {
            // Every status-text change from the browser goes straight into the status label.
            w_statusLabel.Text = e.text;
        }

        private void On_toolStripBack_Clicked( object sender, EventArgs e )
        {
            try
            {
                if ( this.w_webBrowser != null )
                {
                    // The forward handler follows the same order: an ongoing load is stopped
                    // before the history step, and any exception from either call is discarded.
                    if ( this.w_webBrowser.Busy == true )
                    {
                        this.w_webBrowser.Stop();
                    }
                    w_webBrowser.GoBack();
                }
            }
            catch ( Exception )
            {
            }
        }

        private void On_toolStripForward_Clicked( object sender, EventArgs e )
        {
            try
            {
                if ( this.w_webBrowser != null )
                {
                    if ( this.w_webBrowser.Busy == true )
                    {
                        this.w_webBrowser.Stop();
                    }
                    w_webBrowser.GoForward();
                }
            }
            catch ( Exception )
            {
            }
        }

        private void On_Browser_CommandStateChanged( object sender, BrowserCommandStateChangeEvent e )
        {
            // The Back and Forward buttons take the enabled flag the browser reports for each
            // command. Any other command id is ignored, so these buttons change only when the
            // browser raises these two ids.
            if ( e.command == (int)CommandStateChangeConstants.CSC_NAVIGATEFORWARD )
            {
                w_toolStripButtonForward.Enabled = e.enable;
            }
            else if ( e.command == (int)CommandStateChangeConstants.CSC_NAVIGATEBACK )
            {
                w_toolStripButtonBack.Enabled = e.enable;
            }
        }

        private void On_Browser_BeforeNavigate( object sender, BrowserBeforeNavigate2Event e )
        {
            // Stop is enabled when a navigation begins and disabled by the DownloadCompleted
            // handler below, so it stays clickable while a load is under way.
            w_toolStripButtonStop.Enabled = true;
        }

        private void On_Browser_DocumentCompleted( object sender, EventArgs e )
        {
            w_toolStripButtonStop.Enabled = false;
        }

        private void On_tsbBrowserSettings_Click( object sender, EventArgs e )
        {
            // The dialog is filled from the current settings; if the user cancels, nothing is
            // saved and the browser is kept.
            WebBrowserSettingsDialog dialog = new WebBrowserSettingsDialog();
            dialog.SetFromSettings( w_webBrowser.Settings );

            if ( dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK )
            {
                dialog.SaveToSettings( w_webBrowser.Settings );
                w_webBrowser.Settings.Save();

                // Turning the settings off and on again does not update the browser. A restart is required. This code will
                // work, but at the expense of reloading the current page.

				string sURL = this.w_webBrowser.LocationURL;
                // The address is read while the old instance still exists. The browser is removed
                // from Controls before Dispose so the control no longer lays it out.
                Controls.Remove( w_webBrowser );
                w_webBrowser.Dispose();

                // The replacement repeats the layout values set in InitializeComponent but gets no
                // OcxState. All four handlers must be subscribed again, or the toolbar buttons and
                // status label would stop following the new browser.
                w_webBrowser = new WebBrowser();
                w_webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
                w_webBrowser.Enabled = true;
                w_webBrowser.Location = new System.Drawing.Point( 0, 25 );
                w_webBrowser.Name = "w_webBrowser";
                w_webBrowser.RootDocumentFrame = null;
                w_webBrowser.SelectedDocumentFrame = null;
                w_webBrowser.Size = new System.Drawing.Size( 376, 177 );
                w_webBrowser.TabIndex = 0;
                w_webBrowser.CommandStateChanged += new BrowserCommandStateChangeEventHandler( this.On_Browser_CommandStateChanged );
                w_webBrowser.DownloadCompleted += new EventHandler( this.On_Browser_DocumentCompleted );
                w_webBrowser.StatusTextChanged += new BrowserStatusTextChangeEventHandler( this.On_Browser_StatusTextChanged );
                w_webBrowser.BeforeNavigate += new BrowserBeforeNavigate2EventHandler( this.On_Browser_BeforeNavigate );
                // CreateControl makes the window handle exist before the browser is added and
                // navigated.
                w_webBrowser.CreateControl();
                Controls.Add( w_webBrowser );

                // Controls.Add puts the browser last in z-order, which WinForms docks first, so
                // its Fill dock would cover the tool and status strips. BringToFront makes it dock
                // last, into the space the strips leave.
                w_webBrowser.BringToFront();
				// Called on the browser directly, so LastNavigatedURL keeps its earlier value.
				w_webBrowser.Navigate( sURL );
            }
        }

        private void On_toolStripStop_Clicked( object sender, EventArgs e )
        {
            try
            {
                if ( this.w_webBrowser != null )
                {
                    this.w_webBrowser.Stop();
                }
            }
            catch ( Exception )
            {
            }
        }

        private void On_toolStripRefresh_Clicked( object sender, EventArgs e )
        {
            try
            {
                if ( this.w_webBrowser != null )
                {
                    // Stop is enabled here directly rather than through the BeforeNavigate
                    // handler; the DownloadCompleted handler turns it off again.
                    this.w_toolStripButtonStop.Enabled = true;
                    RefreshBrowser();
                }
            }
            catch ( Exception )
            {
            }
        }
	}
}
