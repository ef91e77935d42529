/*
 * Hosts the main window: at construction a background thread looks for test types in the entry
 * assembly and in compatible DLLs beside the executable. A test type is one whose direct base type
 * is Test, and each test name is recorded against its assembly. Choosing a name in the combo box
 * builds a fresh instance from that map. Run gives that instance the address and credentials,
 * subscribes the status and thread callbacks, starts it, and builds a new instance for the next
 * run. Worker threads reach the controls only through helpers that re-invoke themselves on the UI
 * thread. The status log also holds a Ctrl+Shift+U converter that turns a .report file into a .txt
 * file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Web.Services.Protocols;

namespace Web_Tester
{
    public partial class MultiTestWindow : Form
    {
        /// <summary>
        /// Separator placed between entries in the status log, never before the first one.
        /// </summary>
        private const string NEW_LINE = "\r\n";
        /// <summary>
        /// Starting credentials; InitializeCredentialUI picks the radio button by comparing this
        /// against the default credential cache.
        /// </summary>
        private ICredentials m_credentials = CredentialCache.DefaultCredentials;
        #region Private Members
        /// <summary>
        /// Instance that Run will start next and Configure will edit; rebuilt by GetTest whenever
        /// the selection changes or a run starts.
        /// </summary>
        private Test     selectedTest;
        /// <summary>
        /// Last instance handed to Run; Save Report uses it and TestFinised detaches its handlers.
        /// </summary>
        private Test     mostRecentTest;
        /// <summary>
        /// Filled only by InitializeTestBox; the names shown in the combo box are its keys and
        /// GetTest looks them up here.
        /// </summary>
        private Hashtable m_assemblyTable = new Hashtable(); // this is used to map returned test names to their assemblies
        #endregion

        #region Initialization

        public MultiTestWindow()
        {
            InitializeComponent();
            InitializeCredentialUI();
            // Discovery runs off the UI thread, so every control update it makes goes through the
            // Invoke-based helpers below.
            IntPtr handle = this.Handle;
            string address = w_tbAddress.Text;
            ICredentials credentials = GetCredentials();
            Thread thread = new Thread(() => InitializeTestBox(address, credentials));
            thread.Start();
        }

        private void InitializeCredentialUI() {
            if (m_credentials == CredentialCache.DefaultCredentials) {
                w_rbUseDefault.Checked = true;
            } else {
                w_rbLoginAs.Checked  = true;
                w_tbUserName.Text    = ((NetworkCredential) m_credentials).Domain + "\\" +
                    ((NetworkCredential) m_credentials).UserName;
            }

            // Appends the current Windows account name to the radio label, so it reads "Use
            // Default:" followed by the account.
            w_rbUseDefault.Text += System.Security.Principal.WindowsIdentity.GetCurrent().Name;;
            UpdateCredentialUI();
        }

        private void UpdateCredentialUI() {
            // The name and password boxes can be edited only while Login As is both checked and
            // enabled, so they stay locked during a run, when ToggleViewEnabled disables the radio
            // buttons.
            w_tbUserName.Enabled = w_rbLoginAs.Checked && w_rbLoginAs.Enabled;
            w_mtbPassword.Enabled = w_rbLoginAs.Checked && w_rbLoginAs.Enabled;
        }

        private void w_rbLoginAs_CheckedChanged(object sender, EventArgs e) {
            UpdateCredentialUI();
        }

        /// <summary>
        /// Reads the controls at call time, so each call reflects what is entered at that moment.
        /// </summary>
        private ICredentials GetCredentials() {
            if (w_rbUseDefault.Checked) {
                return CredentialCache.DefaultCredentials;
            } else {
                string domain = null;
                string user   = w_tbUserName.Text;
                string pass   = w_mtbPassword.Text;

                // Splits an optional domain prefix: "LAB\tester" gives domain "LAB" and user
                // "tester". With no backslash, or one in first position (ndx 0), the whole text is
                // the user and the domain stays null.
                int ndx = user.IndexOf("\\");
                if (ndx > 0) {
                    domain = user.Substring(0, ndx);
                    user   = user.Substring(ndx + 1);
                }

                return new NetworkCredential(user, pass, domain);
            }
        }
        
        #endregion

        #region Threaded Operation Control/Events

        private delegate void SetStatusDelegate(string status);
        /// <summary>
        /// Called from worker threads; off the UI thread it re-invokes itself through Invoke, so
        /// the caller waits until the log is updated. The helpers below follow the same pattern.
        /// </summary>
        private void SetStatus(string status)
        {
            if (this.InvokeRequired)
            {
                SetStatusDelegate s = new SetStatusDelegate(SetStatus);
                this.Invoke(s, new object[] {status});
            }
            else
            {
                // A separator is added only after existing text, so the log never starts with a
                // blank line.
                if (w_tbStatusLog.Text != "")
                {
                    w_tbStatusLog.Text += NEW_LINE;
                }
                w_tbStatusLog.Text += status;
                // Moving the caret to the end and scrolling to it keeps the newest entry visible.
                w_tbStatusLog.SelectionStart = w_tbStatusLog.Text.Length;
                w_tbStatusLog.ScrollToCaret();
                SetStatusBar(status);
            }
        }

        private delegate void SetStatusBarDelegate(string status);
        private void SetStatusBar(string status)
        {
            if (this.InvokeRequired)
            {
                SetStatusBarDelegate s = new SetStatusBarDelegate(SetStatusBar);
                this.Invoke(s, new object[] { status });
            }
            else
            {
                w_ssStatus.Text = status;
            }
        }

        private delegate void SetTestCollectionDelegate(List<string> tests);
        private void SetTestCollection(List<string> tests) {
            if (this.InvokeRequired) {
                SetTestCollectionDelegate s = new SetTestCollectionDelegate(SetTestCollection);
                this.Invoke(s, new object[] {tests});
            } else {
                w_cbTest.Items.Clear();
                w_cbTest.Items.AddRange(tests.ToArray());
                // Selecting the first item raises SelectedIndexChanged, which builds selectedTest,
                // so Run and Configure become usable once the view is re-enabled.
                if (tests.Count > 0) w_cbTest.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Bound to the test's ThreadStarted event; locks the inputs while the test runs.
        /// </summary>
        private void TestStarted()
        {
            SetStatus("Test Started");
            ToggleViewEnabled(false);
        }

        /// <summary>
        /// Bound to ThreadEnded; unlocks the view and detaches the handlers from mostRecentTest,
        /// the instance that just ran.
        /// </summary>
        private void TestFinised()
        {
            SetStatus("Test Finished");
            ToggleViewEnabled(true);

            RemoveFromEvents(mostRecentTest);
        }

        private delegate void ToggleViewEnabledDelegate(bool val);
        private void ToggleViewEnabled(bool val)
        {
            if (this.InvokeRequired)
            {
                ToggleViewEnabledDelegate s = new ToggleViewEnabledDelegate(ToggleViewEnabled);
                this.Invoke(s, new object[] { val });
                return;
            }

            // Run and Configure need a selected instance and Save needs a started run; when val is
            // false, all three are off.
            w_bRun.Enabled              = val && (selectedTest != null);
            w_bSettings.Enabled         = val && (selectedTest != null);
            w_bSave.Enabled             = val && (mostRecentTest != null); 

            w_rbLoginAs.Enabled = val;
            w_rbUseDefault.Enabled = val;

            w_tbAddress.Enabled         = val;
            w_cbTest.Enabled            = val;

            // Recomputes the login box state, because it depends on the radio buttons' Enabled
            // values set just above.
            UpdateCredentialUI();
        }

        private delegate void RemoveFromEventsDelegate(Test test);
        private void RemoveFromEvents(Test test)
        {
            if (this.InvokeRequired)
            {
                RemoveFromEventsDelegate s = new RemoveFromEventsDelegate(RemoveFromEvents);
                this.Invoke(s, new object[] { test });
            }
            else
            {
                // Marshaled like the other helpers because it is reached from the test's
                // ThreadEnded callback.
                test.ClearEvents();
            }
        }
    #endregion
        private void w_bRun_Click(object sender, EventArgs e)
        {
            if(selectedTest != null)
            {
                Test.StatusChangedHandler StatusChanged  = new Test.StatusChangedHandler(SetStatus);
                Test.ThreadStartedHandler ThreadStarted  = new Test.ThreadStartedHandler(TestStarted);
                Test.ThreadEndedHandler   ThreadEnded    = new Test.ThreadEndedHandler(TestFinised);

                // Clearing first means SetStatus adds no leading separator to the new run's log.
                w_tbStatusLog.Text = "";

                // Address and credentials are read at click time and override whatever the
                // instance was constructed with.
                selectedTest.WebAddress = w_tbAddress.Text;
                selectedTest.Credentials = GetCredentials();

                Test toRun          = selectedTest;
                toRun.StatusChanged += StatusChanged;
                toRun.ThreadStarted += ThreadStarted;
                toRun.ThreadEnded   += ThreadEnded;

                SetStatus("Starting Test: " + toRun.Name);
                // Must be set before the thread starts, because TestFinised reads it to detach
                // handlers.
                mostRecentTest = toRun;
                // The running instance is handed off and a new one is built for the selected name,
                // so a later Configure or Run never touches the object that is still running.
                selectedTest   = GetTest(w_cbTest.Text);
                // Returns control to the UI at once; progress comes back through the subscribed
                // handlers.
                toRun.RunTestThreaded();
            }
        }

        private void w_tbStatusLog_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+Shift+U inside the status log opens the report-to-text converter.
            if(e.KeyCode == Keys.U && e.Shift && e.Control)
            {
                try{
                    OpenFileDialog ofd = new OpenFileDialog();
                    ofd.CheckFileExists = true;
                    ofd.Multiselect = false;
                    ofd.AddExtension = true;
                    ofd.DefaultExt = ".report";
                    ofd.Filter = "Report Files (*.report)|*.report";
                    DialogResult dr = ofd.ShowDialog();
                    // Cancelling either dialog ends quietly with nothing written.
                    if(dr != DialogResult.OK) return;
    
                    string temp = "";
                    using (StreamReader read = new StreamReader(ofd.FileName))
                    {
                        temp = read.ReadToEnd();
                    }
                    
                    // Line endings are collapsed to "\n" before Scrambler.Unscramble and expanded
                    // back to "\r\n" when written.
                    temp = Scrambler.Unscramble(temp.Replace("\r\n", "\n"));
    
                    SaveFileDialog sfd = new SaveFileDialog();
                    sfd.AddExtension = true;
                    sfd.DefaultExt = ".txt";
                    sfd.Filter = "Text Files (*.txt)|*.txt";
                    dr = sfd.ShowDialog();
                    if(dr != DialogResult.OK) return;
    
                    StreamWriter writer = new StreamWriter(sfd.FileName);
                    if(writer != null)
                    {
                        try{
                            writer.Write(temp.Replace("\n", "\r\n"));
                            writer.Flush();
                        }finally{
                            writer.Close();
                        }
                    }
                }catch(Exception ex)
                {
                    // Any failure in reading, converting or writing ends here with a message box.
                    MessageBox.Show("Failed to convert file: " + ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void w_bSettings_Click(object sender, EventArgs e)
        {
            if(selectedTest != null)
            {
                selectedTest.ConfigureSettings();
            }
        }

        private void w_bSave_Click(object sender, EventArgs e)
        {
            if(mostRecentTest != null)
            {
                mostRecentTest.SaveReport();
            }
        }

        private void w_cbTest_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each selection change builds a new object that replaces the previous selectedTest.
            selectedTest = GetTest(w_cbTest.Text);
        }

        private Test GetTest(string testName) {
            // The name must be a key recorded by InitializeTestBox.
            Assembly     testAssembly = (Assembly) m_assemblyTable[testName];

            Type[]       types = testAssembly.GetTypes();
            foreach (Type type in types) {
                // Only direct subclasses of Test qualify, matched by full type name rather than by
                // Type identity; deeper descendants are skipped.
                if (type.BaseType != null && type.BaseType.FullName == typeof (Test).FullName) {
                    // Each candidate is constructed with the current address and credentials, one
                    // after another, until one reports a matching Name.
                    object  obj = Activator.CreateInstance(type, w_tbAddress.Text, GetCredentials());
                    if (((Test) obj).Name == testName) {
                        return (Test) obj;
                    }
                }
            }

            // Reached when no direct subclass in that assembly reports the requested name.
            return null;
        }

        private void InitializeTestBox(string address, ICredentials credentials)
        {

            // Keeps the controls locked until discovery finishes; the finally block always unlocks
            // them.
            ToggleViewEnabled(false);
            try{
                SetStatusBar("Loading local tests...");

                List<string>  localTests = new List<string>();
                // Entry-assembly tests are registered first, so their names take precedence over
                // same-named tests in DLLs.
                Assembly			    asm	 = Assembly.GetEntryAssembly();
                Type[]		        types  = asm.GetTypes();
                foreach (Type type in types){
                    if(type.BaseType != null)
                    {
                        if (type.BaseType.FullName == typeof (Web_Tester.Test).FullName) {
                            object t = Activator.CreateInstance(type, address, credentials);
                            localTests.Add(((Test) t).Name);
                            // Names here are not checked for duplicates; a repeated name makes
                            // Hashtable.Add throw, the outer catch takes it, and the scan stops
                            // there.
                            m_assemblyTable.Add(((Test) t).Name, asm);
                        }
                    }
                }
                
                //Get the directory containing this assembly
                FileInfo[] directory = new FileInfo(Application.ExecutablePath).Directory.GetFiles();

                foreach(FileInfo file in directory){

                    //If it is a DLL
                    if(file.Extension.ToLower() == ".dll")
                    {
                        SetStatusBar("Checking for tests in " + file.Name);
                        int perc = 0;
                        double numSteps = 0;
                        try{
                            // Each DLL is handled in its own try; a load or type-loading failure
                            // skips only that file.
                            Assembly asmTemp = Assembly.LoadFile(file.FullName);
                            Type[] typesTemp = asmTemp.GetTypes();

                            // find compatibility class if any
                            Type compatibilityType = null;
                            // First pass: finds the first type derived directly from
                            // CompatibilityChecker and fills the first half of the progress
                            // figure.
                            foreach (Type typeTemp in typesTemp) {
                                if (typeTemp.BaseType != null && 
                                    typeTemp.BaseType.FullName == typeof (CompatibilityChecker).FullName) {
                                    compatibilityType = typeTemp;
                                    break;
                                }
                                numSteps++;
                                // Progress runs up to 50%: with 4 types, after 2 steps perc =
                                // 2/4*100/2 = 25.
                                perc = (int)(numSteps / typesTemp.Length * 100.0 / 2.0);
                            
                                SetStatusBar("Checking for tests in " + file.Name + " (" + perc + "%)");
                            }

                            // A DLL with no checker, or whose checker reports it incompatible,
                            // contributes no tests.
                            if (compatibilityType == null) continue; // with next file
                            CompatibilityChecker checker = (CompatibilityChecker)Activator.CreateInstance(compatibilityType);
                            // check if it is compatible with assemblies
                            if (! checker.Compatible()) continue;  // with next file

                            // compatible with the assembly - get all tests
                            numSteps = 0;
                            // Second pass, with numSteps reset: counts every type and maps
                            // progress into the 50–100% range.
                            foreach(Type typeTemp in typesTemp){
                                if(typeTemp.BaseType != null)
                                {
                                    if (typeTemp.BaseType.FullName == typeof (Web_Tester.Test).FullName)
												    {
                                        object t = Activator.CreateInstance(typeTemp, address, credentials);
                                        // A name already found locally or in an earlier DLL keeps
                                        // its first assembly; later duplicates are dropped.
                                        if (! localTests.Contains(((Test) t).Name)) {
                                            localTests.Add(((Test) t).Name);
                                            m_assemblyTable.Add(((Test) t).Name, asmTemp);
                                        }
												    }
                                }
                                numSteps++;
                                // With 4 types, after 2 steps perc = 2/4*100/2 + 50 = 75; the last
                                // step gives 100.
                                perc = (int)(numSteps / typesTemp.Length * 100.0 / 2.0 + 50.0);
                                SetStatusBar("Checking for tests in " + file.Name + " (" + perc + "%)");
                            }
                        }catch{}
                    }
                }

                // Sorted so the combo box lists names alphabetically and index 0 is the first name
                // in that order.
                localTests.Sort();
                SetTestCollection(localTests);
                SetStatusBar("Ready");
            }catch{
            }finally{
                // Unlocks the view whether discovery succeeded or the outer catch took an
                // exception.
                ToggleViewEnabled(true);
            }
        }
    }
}
