/*
 * Hosts a browser window that turns a help topic into a URL. It tries the online address first,
 * falls back to a local offline page when navigation fails, and shows an error panel when neither
 * can be used. On load it registers an IPC channel named after the settings' application
 * identifier and publishes RemoteWebHelp, so another process can reach this window through the
 * static ShowWebHelp and the _main reference. The fallback works through shared state:
 * currentNavState, topic and the static _navigationFailed flag, which ShowWebHelp resets on each
 * call.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

using Melretro.WebHelp.Browser;
using System.Drawing;

namespace Melretro.WebHelp
{
	/// <summary>
	/// This is the main form of the program.  It is really just an extended WebBrowser
	/// control bound to a specific "Setting" object.
	/// </summary>
	internal class Main : System.Windows.Forms.Form
	{
        /// <summary>
        /// These are the fallback stages. TryOnline uses settings.Online if a connection check
        /// passes, TryOffline uses the local page from settings.OffLine, and TryNoMore navigates to
        /// the bare topic.
        /// </summary>
        private enum NavigationState
        {
            TryOnline,
            TryOffline,
            TryNoMore
        }

        /// <summary>
        /// This is the Win32 ShowWindow command that restores a minimized window.
        /// </summary>
        private const int SW_RESTORE = 9;

        private NavigationState currentNavState;
		private readonly WebHelpSettings settings;
		// The topic entered as a command parameter, which should be loaded instead of the 'default topic'.
		private string topic;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;
        /// <summary>
        /// Set on the first failed top-level navigation, so the error worker starts at most once
        /// until ShowWebHelp resets it.
        /// </summary>
        private static bool _navigationFailed = false;

        private Melretro.WebHelp.Browser.ExtendedWebBrowser browser;
        private BackgroundWorker workerError;
        private Melretro.WebHelp.NavigationError navError;

		//For external services!
		private static Main _main = null;
		/// <summary>
		/// This handle is captured in the constructor and returned to remote callers as their
		/// window handle.
		/// </summary>
		private static IntPtr _mainHwnd = IntPtr.Zero;

		public Main(WebHelpSettings settings, string topic)
		{
			ArgumentHelper.AssertNotNull(settings, "settings");
            this.settings = settings;
            this.topic = topic ?? string.Empty;

            //Grab my main and its handle
            _main = this;
			// Reading Handle creates the window handle here, so a remote call can already be given
			// a valid handle.
			_mainHwnd = this.Handle;

			InitializeComponent();
			this.browser.Dock = DockStyle.Fill;
            this.navError.Dock = DockStyle.Fill;
            this.navError.Visible = false;
			navError.SetApplicationName(settings.Application);
		}

		private void Main_Load(object sender, System.EventArgs e)
		{
			// The first page is requested before the channel is set up. If registration throws, it
			// is only logged and the help still shows.
			ShowHelp(this.topic, NavigationState.TryOnline);

            try
            {
                IDictionary loDict = new Hashtable();
                string applicationIdentifier = WebHelpLauncher.GetApplicationIdentifier(settings);
                loDict["portName"] = applicationIdentifier;
                loDict["name"] = applicationIdentifier;
                loDict["exclusiveAddressUse"] = false;

                IpcChannel loChannel = new IpcChannel(loDict, null, null);

                ChannelServices.RegisterChannel(loChannel, false);

                //Registers the well known object so that the host-app can call us:
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteWebHelp), "IWebHelp", WellKnownObjectMode.Singleton);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("Create remoting channel Exception: ", ex);
            }
		}

        /// <summary>
        /// The topic is stored so a later offline retry and the CHM button use the same topic. An
        /// empty topic is replaced by DefaultTopic first.
        /// </summary>
        private void ShowHelp(string topic, NavigationState navState)
        {
            if (!this.IsDisposed)
            {

                this.currentNavState = navState;
                this.Text = string.Format("Brabefen {0} Help", settings.Application);

                if (string.IsNullOrEmpty(topic))
                    topic = settings.DefaultTopic;

                this.topic = topic;

                string finalTopic;
                bool canContinue;
                bool isAbs = false;

                //Check for an absolute url
                try
                {
                    Uri possibleAbsoluteUrl = new Uri(topic);
                    isAbs = possibleAbsoluteUrl.IsAbsoluteUri;
                }
                catch (UriFormatException)
                {
                    //ignore invalid url
                }

                // Branch order matters: TryNoMore wins, then absolute URLs. Only TryOnline with a
                // live connection uses the Online template; everything else goes offline.
                if (navState == NavigationState.TryNoMore)
                {
                    finalTopic = topic;
                    canContinue = false;
                }
                else if (isAbs)
                {
                    canContinue = string.IsNullOrEmpty(topic) == false;
                    finalTopic = topic;
                }
                else if (navState == NavigationState.TryOnline &&
                    NativeMethods.InternetCheckConnection("http://www.melretro.example", 1, 0)) //Online flag and we are connected
                {
                    canContinue = string.IsNullOrEmpty(settings.Online) == false;
                    finalTopic = settings.Online;
                    browser.SetOffline(false);
                }
                else
                {
                    canContinue = string.IsNullOrEmpty(this.settings.OffLine) == false;
                    // The offline template is resolved against the executable's folder.
                    finalTopic = Program.GetPathTo(this.settings.OffLine);
                    this.Text = this.Text + " (Offline)";
                    browser.SetOffline(true);
                }


                if (canContinue)
                {
                    finalTopic = finalTopic.Replace("{topic}", topic).Replace("{version}", settings.Version);

                    if (finalTopic.StartsWith("http"))
                    {
                        //Do the URL Encoding:
                        finalTopic = finalTopic.Replace(" ", "%20");
                    }
                    finalTopic = finalTopic.Replace('\\', '/');
                    navError.Visible = false;
                    this.browser.Visible = true;
                    this.browser.Navigate(finalTopic);
                }
                else
                {
                    //Display the navError message
                    navError.Visible = true;
                    // An empty template for the chosen mode swaps in the error panel instead of
                    // navigating.
                    this.browser.Visible = false;
                }

                // The window is restored and brought forward, so a remote request surfaces it even
                // when minimized.
                NativeMethods.ShowWindow(this.Handle, SW_RESTORE);
                NativeMethods.SetForegroundWindow(this.Handle);
            }
        }

        private delegate void ShowHelpDelegate(string page, NavigationState navState);

        /// <summary>
        /// Invoke is synchronous, so the handle returns only after ShowHelp has run on the UI
        /// thread. If no Main exists yet, zero is returned.
        /// </summary>
        internal static long ShowWebHelp(string topic)
        {
            _navigationFailed = false;
            if (_main != null)
            {
                if (_main.InvokeRequired)
                {
                    _main.Invoke(new ShowHelpDelegate(_main.ShowHelp), topic, NavigationState.TryOnline);
                    return _mainHwnd.ToInt64();
                }
                else
                {
                    _main.ShowHelp(topic, NavigationState.TryOnline);
                    return _mainHwnd.ToInt64();
                }
            }
            
            return IntPtr.Zero.ToInt64();
        }

        private void Main_FormClosed(object sender, FormClosedEventArgs e)
        {
            //Find the channel, and unregister it:
            IChannel loChannel = ChannelServices.GetChannel(WebHelpLauncher.GetApplicationIdentifier(settings));
            // The channel was registered under the application identifier, so it is looked up by
            // that name.
            if (loChannel != null)
            {
                ChannelServices.UnregisterChannel(loChannel);
            }
        }

        private void browser_NavigateError(object sender, object pDisp, 
            ref object URL, ref object frame, NavigateErrorArgs e, ref bool cancel)
        {
            // The first online failure retries the same topic offline. Later failures act only for
            // the top frame (frame null), cancelling the navigation and starting the worker once.
            if (currentNavState == NavigationState.TryOnline)
            {
                //Try offline.
                ShowHelp(topic, NavigationState.TryOffline);
            }
            else if(frame == null)
            {
                cancel = true;

                if (_navigationFailed == false)
                {
                    _navigationFailed = true;
                    if (!workerError.IsBusy)
                    {
                        //Display the error.
                        workerError.RunWorkerAsync();
                    }
                }
            }
        }
        
        private void workerError_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The form may have closed before the worker completes.
            if (!this.IsDisposed)
            {
                browser.Visible = false;
                navError.Visible = true;
            }
        }

        private void navError_ShowHelp(object sender, EventArgs e)
        {
            // The CHM file named in settings is looked up beside the executable and opened at the
            // current topic.
            string chmLocation = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), settings.ChmFile);

            Help.ShowHelp(this, chmLocation, HelpNavigator.Topic, this.topic);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.workerError = new System.ComponentModel.BackgroundWorker();
            this.navError = new Melretro.WebHelp.NavigationError();
            this.browser = new Melretro.WebHelp.Browser.ExtendedWebBrowser();
            this.SuspendLayout();
            // 
            // workerError
            // 
            this.workerError.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.workerError_RunWorkerCompleted);
            // 
            // navError
            // 
            this.navError.Location = new System.Drawing.Point(87, 32);
            this.navError.Name = "navError";
            this.navError.Size = new System.Drawing.Size(595, 272);
            this.navError.TabIndex = 1;
            this.navError.Visible = false;
            this.navError.ShowHelp += new System.EventHandler(this.navError_ShowHelp);
            // 
            // browser
            // 
            this.browser.AllowWebBrowserDrop = false;
            this.browser.IsWebBrowserContextMenuEnabled = true;
            this.browser.Location = new System.Drawing.Point(12, 51);
            this.browser.MinimumSize = new System.Drawing.Size(20, 20);
            this.browser.Name = "browser";
            this.browser.ScriptErrorsSuppressed = true;
            this.browser.Size = new System.Drawing.Size(378, 230);
            this.browser.TabIndex = 0;
            this.browser.WebBrowserShortcutsEnabled = true;
            this.browser.NavigateError += new Melretro.WebHelp.Browser.ExtendedWebBrowser.NavigateErrorHandler(this.browser_NavigateError);
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(919, 422);
            this.Controls.Add(this.navError);
            this.Controls.Add(this.browser);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(580, 240);
            this.Name = "Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Welcome to Web Help";
            this.Load += new System.EventHandler(this.Main_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Main_FormClosed);
            this.ResumeLayout(false);

        }
		#endregion
	}
}
