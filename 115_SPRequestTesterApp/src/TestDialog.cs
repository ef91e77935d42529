/*
 * Runs diagnostic checks against the local SharePoint object model from one Windows Forms dialog
 * and writes every step and result into a read-only status box. At start-up the dialog checks that
 * the matching SharePoint version is installed. When it is, the dialog fills the URL box with the
 * farm's site collections, web applications and alternate access mappings; when it is not, the
 * dialog closes. Pressing Run test dispatches on the chosen test name. The test may first
 * impersonate credentials gathered by a Login dialog, then opens an SPSite and SPWeb into the
 * shared _spClass holder and sets success flags; WrapUp then prints a summary from those flags and
 * disposes the objects. The content type test needs a site opened first with Retrieve site and a
 * list chosen from the titles that button loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SPRequestTesterApp
{
    /// <summary>
    /// One form holds both the test logic and the designer layout. All tests share the status box,
    /// the _spClass objects and the result flags, and each test runs synchronously inside a
    /// UI-thread event handler.
    /// </summary>
    public class TestDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Fills the test chooser in the order of the constants. Setting SelectedIndex to 0 raises
        /// cbTestChoice_SelectedIndexChanged, which disables the list box and the Retrieve site
        /// button for the first choice. Site collections are enumerated only when the version check
        /// passes; otherwise _spClass stays null and TestDialog_Shown closes the form.
        /// </summary>
        public TestDialog()
        {
            InitializeComponent();
            cbTestChoice.Items.Add(OMINITTEST);
            cbTestChoice.Items.Add(OMWSPERMTEST);
            cbTestChoice.Items.Add(OMUSERTEST);
            cbTestChoice.Items.Add(SITECOLUMNTEST);
            cbTestChoice.Items.Add(CONTENTTYPETEST);
            cbTestChoice.SelectedIndex = 0;
            lCredentials.Text = String.Format("Using credentials of user: {0}", SystemInformation.UserName);
            if (IsSharePointAvailable())
                GetSiteCollections();
        }

        /// <summary>
        /// Runs after the form first appears, so the warning is shown over the visible dialog. The
        /// version in the text follows the same executable-name rule as IsSharePointAvailable: a
        /// file name containing 2010 gives "2010", any other name gives "2007".
        /// </summary>
        private void TestDialog_Shown(object sender, EventArgs e)
        {
            if (!IsSharePointAvailable())
            {
                string shortVersion = IsForSharePoint2010() ? "2010" : "2007";
                MessageBox.Show(String.Format("This application must be run on a local SharePoint {0} server.", shortVersion), String.Format("SharePoint {0} Not Found", shortVersion),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.Close();
            }
        }

        //if SPFarm version does not correspond to test version (2007 or 2010, fail)
        public bool IsSharePointAvailable()
        {
            // The version number comes from the executable name: a name containing 2010 picks 14,
            // otherwise 12. With 14 the key checked is SOFTWARE\Microsoft\Shared Tools\Web Server
            // Extensions\14.0 under HKEY_LOCAL_MACHINE. Any exception falls into the empty catch
            // and yields false.
            try
            {
                string version = IsForSharePoint2010() ? "14" : "12";
                string keyPath = String.Format(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\{0}.0", version);

                if (Registry.LocalMachine.OpenSubKey(keyPath) != null)
                {
                    // Assembly.Load throws when the strong-named assembly cannot be found, and the
                    // catch below turns that into false. Only after a successful load is the farm
                    // itself queried.
                    Assembly spAssembly = System.Reflection.Assembly.Load(String.Format(@"Microsoft.SharePoint, Version={0}.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c", version));

                    if (spAssembly != null)
                        return IsLocalSharePointAvailable();
                }
            }
            catch (Exception) { }

            return false;
        }

        public bool IsLocalSharePointAvailable()
        {
            // SPFarm.Local can be null, and then the answer is false. Otherwise the farm's build
            // major version must equal the number chosen by IsForSharePoint2010. For example, a
            // build with major version 14 run from an executable without 2010 in its name returns
            // false, because 12 is expected.
            if (Microsoft.SharePoint.Administration.SPFarm.Local != null)
                return Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Major == (IsForSharePoint2010() ? 14 : 12);

            return false;
        }

        /// <summary>
        /// The target version depends only on the running executable's file name without extension,
        /// so renaming the file switches both version checks. Contains is case-sensitive.
        /// </summary>
        public static bool IsForSharePoint2010()
        {
            String name = System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().Location);
            return name.Contains("2010");
        }

        /// <summary>
        /// Win32 logon call. A nonzero return means success and fills phToken; ImpersonateValidUser
        /// relies on that convention.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int LogonUser(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
        /// <summary>
        /// Copies hToken into hNewToken at the requested impersonation level; a nonzero return
        /// again means success.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int DuplicateToken(IntPtr hToken, int impersonationLevel,   ref IntPtr hNewToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// These strings are both the chooser's items and the keys that bRunTest_Click, WrapUp and
        /// cbTestChoice_SelectedIndexChanged compare against cbTestChoice.Text, so editing one
        /// changes the dispatch everywhere.
        /// </summary>
        private const string OMINITTEST = "Object model initialization test";
        private const string OMWSPERMTEST = "Object model and web services permissions test";
        private const string OMUSERTEST = "Object model user retrieval test";
        private const string SITECOLUMNTEST = "Site column test";
        private const string CONTENTTYPETEST = "List content types retrieval test";

        /// <summary>
        /// Logon type and provider passed to LogonUser by ImpersonateValidUser.
        /// </summary>
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// Credentials returned by the Login dialog, read by position. Index 0 is passed as the
        /// domain, 1 as the user name and 2 as the password. While the list is empty, tests run
        /// under the process's own account.
        /// </summary>
        private ArrayList lCredential = new ArrayList();
        /// <summary>
        /// Set by ImpersonateValidUser. It is reverted by UndoImpersonation, or by ImpersonateUser
        /// after a failed logon; until one of those runs, the thread keeps the impersonated
        /// identity.
        /// </summary>
        private System.Security.Principal.WindowsImpersonationContext impersonationContext;
        /// <summary>
        /// Holds the SPSite and SPWeb opened by the tests and by Retrieve site. It is created in
        /// GetSiteCollections, so it stays null when the version check fails.
        /// </summary>
        private SPClass _spClass;
        /// <summary>
        /// Result flags. Each test resets its own flags at start and sets them as steps pass, and
        /// WrapUp reads them to print SUCCEEDED or FAILED.
        /// </summary>
        private bool bContentDatabaseSucceeded;
        private bool bSPRequestSucceeded;
        private bool bPermissionWebServiceSucceeded;
        private bool bPermissionObjectModelSucceeded;
        private bool bUserObjectModelSucceeded;
        /// <summary>
        /// Starts true because it records whether any single user failed. RunUserTest resets it to
        /// true and clears it on any per-user failure.
        /// </summary>
        private bool bGranulatedUserObjectModelSucceeded = true;

        /// <summary>
        /// Retrieves the content types for the choosen list (used to analyze the differences between 2007 and 2010 content types)
        /// </summary>
        public void RunContentTypeTest()
        {
            // Uses whatever SPWeb is in _spClass, normally the one opened by Retrieve site. The
            // list is looked up by the title chosen in cbListUrl, which is the form GetLists
            // fills. Any failure, such as no list with that title, goes to a message box rather
            // than the status box.
            try
            {
                tbOperationStatus.Text += "Retrieving list xml...\n\n";
                SPList spList = _spClass.m_spWeb.Lists[cbListUrl.Text];

                tbOperationStatus.Text += "List xml retrieved, retrieving list content types... \n\n";
                // Each content type's schema XML is appended unchanged, separated by blank lines,
                // so the output can be compared between versions.
                foreach (SPContentType contenttype in spList.ContentTypes)
                {
                    tbOperationStatus.Text += contenttype.SchemaXml + "\n\n";
                }
                tbOperationStatus.Text += "Content type retrieval completed. \n\n";
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }
        }
      
        /// <summary>
        /// Sorts the web's lookup columns into three risk groups from each column's schema XML. It
        /// neither impersonates nor resets result flags. An exception from OpenSite or OpenWeb is
        /// written to the status box and ends the method before any analysis.
        /// </summary>
        public void RunSiteColumnTest()
        {
            tbOperationStatus.Text = "";
            if (!this.tbURL.Text.Contains("http://") && !this.tbURL.Text.Contains("https://"))
            {
                this.tbURL.Text = "http://" + this.tbURL.Text;
            }
            try
            {
                OpenSite();
                OpenWeb();
            }
            catch (Exception ex)
            {
                tbOperationStatus.Text += "Operation failed with error message: " + ex.Message + "\n";
                return;
            }

            List<string> hiddenLookUpColNames = new List<string>();
            List<string> hiddenWithBrokenListLookUp = new List<string>();
            List<string> lookUpWithBrokenList = new List<string>();

            tbOperationStatus.Text += "Retrieving site columns... \n\n";

            tbOperationStatus.Text += "Site columns retrieved, analyzing... \n\n";
            // Each column's SchemaXml is parsed so the Type, Group and List attributes can be read
            // from its root element.
            foreach (SPField col in _spClass.m_spWeb.Fields)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(col.SchemaXml);
                XmlNode root = doc.DocumentElement;


                // The type comparison ignores case but must match exactly, so "Lookup" matches
                // while a longer type name such as "LookupMulti" does not.
                if (root.Attributes["Type"] != null &&  root.Attributes["Type"].Value.ToLower() == "lookup")
                {
                    // A column counts as hidden when its Group property or the Group attribute in
                    // its XML is _Hidden, or when its Hidden flag is set.
                    if (col.Group == "_Hidden" || col.Hidden ||
                        (root.Attributes["Group"] != null && root.Attributes["Group"].Value == "_Hidden"))
                    {
                        // A broken list means the List attribute exists and is empty. A hidden
                        // lookup whose List attribute is missing entirely takes the else branch
                        // and is reported as low risk.
                        if (root.Attributes["List"] != null && string.IsNullOrEmpty(root.Attributes["List"].Value))
                        {
                            hiddenWithBrokenListLookUp.Add(col.InternalName);
                        }
                        else
                        {
                            hiddenLookUpColNames.Add(col.InternalName);
                        }
                    }
                    else
                    {
                        // Visible lookups are reported only when broken. A visible lookup with a
                        // filled or missing List attribute is not listed at all.
                        if (root.Attributes["List"] != null && string.IsNullOrEmpty(root.Attributes["List"].Value))
                        {
                            lookUpWithBrokenList.Add(col.InternalName);
                        }
                    }
                }

               
            }
            tbOperationStatus.Text += "Site columns analyzed. \n\n";
           
            // Groups are printed in rising severity: hidden (low), broken (medium), then hidden
            // and broken (high). An empty group prints only its heading.
            tbOperationStatus.Text += "Hidden lookup columns (low potential failure cases):\n";
            foreach (string col in hiddenLookUpColNames)
            {
                tbOperationStatus.Text += col + "\n";
            }
            tbOperationStatus.Text += "\nLookup columns with a broken list (medium potential failure cases):\n";
            foreach (string col in lookUpWithBrokenList)
            {
                tbOperationStatus.Text += col + "\n";
            }
            tbOperationStatus.Text += "\nHidden lookup columns with a broken list (high potential failure cases):\n";
            foreach (string col in hiddenWithBrokenListLookUp)
            {
                tbOperationStatus.Text += col + "\n";
            }
        }

        /// <summary>
        /// Tries to retrieve the web service permission level xml via the object model: <Ws>.Permissions.Xml
        /// </summary>
        public void RunPermTest()
        {
            // Resets both permission flags before any work, so a failure at any step leaves them
            // false. Only the object model flag is set true in this method.
            try
            {
                if (!(this.tbURL.Text.Contains("http://")) && !(this.tbURL.Text.Contains("https://")))
                {
                    this.tbURL.Text = "http://" + this.tbURL.Text;
                }
                this.tbOperationStatus.Clear();
                this.bPermissionObjectModelSucceeded = false;
                this.bPermissionWebServiceSucceeded = false;

                tbOperationStatus.Text += "Flexing permission retrieval using the object model... \n\n";

                // Order matters. Impersonation comes first so the site and web are opened under
                // the chosen identity, and OpenWeb needs the SPSite that OpenSite stores.
                this.ImpersonateUser();
                this.OpenSite();
                this.OpenWeb();
                if (this._spClass.m_spWeb != null)
                {
                    // Xml and Xml2 both go through FormatXml, which throws on malformed XML. That
                    // exception lands in the catch below, and the flag stays false.
                    string sPermissionXml = this._spClass.m_spWeb.Permissions.Xml;
                    sPermissionXml = FormatXml(sPermissionXml);
                    tbOperationStatus.Text += "Permission Xml retrieved: \n";
                    tbOperationStatus.Text += "\n" + sPermissionXml + "\n\n";

                    string sPermissionLevelsXml = _spClass.m_spWeb.Permissions.Xml2;
                    sPermissionLevelsXml = FormatXml(sPermissionLevelsXml);
                    tbOperationStatus.Text += "Permission Levels Xml retrieved: \n";
                    tbOperationStatus.Text += "\n" + sPermissionLevelsXml;

                    this.bPermissionObjectModelSucceeded = true;
                }
            }
            catch (Exception ex)
            {
                tbOperationStatus.Text += "Permission Xml retrieval failed with message: " + ex.Message + "\n";
                this.bPermissionObjectModelSucceeded = false;
            }
        }

        /// <summary>
        /// Tries to retrieve the user xml via the object model: <Ws>.SiteUsers.Xml
        /// </summary>
        public void RunUserTest()
        {
            // Runs two independent checks: reading the whole SiteUsers XML, then each user's XML
            // in turn. Each check has its own try, so a failure in the first still lets the second
            // run.
            try
            {
                if (!(this.tbURL.Text.Contains("http://")) && !(this.tbURL.Text.Contains("https://")))
                {
                    this.tbURL.Text = "http://" + this.tbURL.Text;
                }
                this.tbOperationStatus.Clear();
                this.bUserObjectModelSucceeded = false;
                this.bGranulatedUserObjectModelSucceeded = true;

                this.tbOperationStatus.Text += "Flexing user retrieval using the object model... \n\n";

                this.ImpersonateUser();
                this.OpenSite();
                this.OpenWeb();
                if (this._spClass.m_spWeb != null)
                {
                    try
                    {
                        this.tbOperationStatus.Text += "Accessing the web site users collection xml property... \n";

                        // The value is discarded; the check only records whether reading the
                        // property throws.
                        string siteUsersXml = this._spClass.m_spWeb.SiteUsers.Xml;

                        this.tbOperationStatus.Text += "Accessing the web site users collection xml property passed!\n\n";

                        this.bUserObjectModelSucceeded = true;
                    }
                    catch (Exception exception)
                    {
                        tbOperationStatus.Text += "Accessing the web site users collection xml property failed with message: " + exception.Message + "\n\n";
                        this.bPermissionObjectModelSucceeded = false;
                    }

                    try
                    {
                        this.tbOperationStatus.Text += "Accessing the web user xml one at a time... \n\n";

                        // Per-user try blocks let the loop continue after one user fails, so every
                        // failing login name is listed. The outer try catches a failure of the
                        // enumeration itself.
                        foreach (SPUser webUser in this._spClass.m_spWeb.SiteUsers)
                        {
                            try
                            {
                                this.tbOperationStatus.Text += "Checking user: " + webUser.LoginName + "\n";
                                string sUserXml = webUser.Xml;
                            }
                            catch (Exception exception)
                            {
                                this.tbOperationStatus.Text += "FAILURE: ";
                                this.tbOperationStatus.Text += "User " + webUser.LoginName + " failed with message: " + exception.Message + "\n\n";

                                this.bGranulatedUserObjectModelSucceeded = false;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        tbOperationStatus.Text += "Iterating through the web site users collection failed with message" + exception.Message + "\n\n";

                        this.bGranulatedUserObjectModelSucceeded = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when OpenSite or OpenWeb throws, before either check runs. The granular
                // flag is cleared here so WrapUp reports that check as failed.
                tbOperationStatus.Text += "User Xml retrieval failed with message: " + ex.Message + "\n";
                this.bPermissionObjectModelSucceeded = false;

                //taking the extra step to mark his one as well.
                this.bGranulatedUserObjectModelSucceeded = false;
            }
        }

        /// <summary>
        /// Attempts to impersonate the chosen (or selected) user in impersonating validated credentials to run the local application.
        /// </summary>
        public void ImpersonateUser()
        {
            // With no stored credentials, the test runs as the current process account.
            // ImpersonateValidUser receives the user name from index 1 first, then the domain from
            // index 0 and the password from index 2.
            if (lCredential.Count > 0)
            {
                tbOperationStatus.Text += "Impersonating user: " + this.lCredential[1] + " on the server..\n";
                try
                {
                    this.ImpersonateValidUser((string)this.lCredential[1], (string)this.lCredential[0], (string)this.lCredential[2]);
                    tbOperationStatus.Text += "Impersonating user: " + this.lCredential[1] + " SUCCEEDED, initializing tests...\n";
                }
                catch (Exception)
                {
                    // Any failure, whether a rejected logon or a token duplication error, is
                    // reported with the same text. An existing impersonation context is undone so
                    // the test continues under the process account.
                    tbOperationStatus.Text += "Impersonating user: " + this.lCredential[1] + " on the server FAILED with error: Invalid user, or username/password incorrect. Using default credentials.\n";
                    if (this.impersonationContext != null)
                    {
                        this.impersonationContext.Undo();
                    }
                }
            }
            // Printed after the impersonation step, so the log shows which account name the
            // process reports at that point.
            tbOperationStatus.Text += "Checking underlying system user... (Exact property: System.Windows.Forms.SystemInformation.UserName)\n";
            tbOperationStatus.Text += "System user returned as: " + SystemInformation.UserName + "\n";
        }

        /// <summary>
        /// Opens the local SPSite object on the chosen URL using impersonated credentials.
        /// </summary>
        public void OpenSite()
        {
            // Replaces _spClass.m_spSite with a new SPSite for the URL in tbURL. A URL that does
            // not resolve throws from the constructor, and RunTest's catch looks for "could not be
            // found" in such messages.
            this.tbOperationStatus.Text += "Opening SPSite object from URL: " + this.tbURL.Text + " \n";
            this._spClass.m_spSite = new SPSite(this.tbURL.Text);
            if (this._spClass.m_spSite == null)
            {
                throw new Exception("SPSite creation failed, SPSite returned null.");

            }
            this.tbOperationStatus.Text += "SPSite object opened successfully. \n";
        }

        /// <summary>
        /// Attempts to open the SPWeb object in hopes of automatically intializing the SPRequest objects (or at least verifying they've 
        /// been preinitialized. This is also where the testing begins on the SPRequest object.
        /// </summary>
        public void OpenWeb()
        {
            this.tbOperationStatus.Text += "Opening SPWeb object from " + this.tbURL.Text + " SPSite object...\n";
            // OpenWeb with no arguments opens the web addressed by the URL given to SPSite. The
            // result overwrites m_spWeb for the calling test.
            this._spClass.m_spWeb = this._spClass.m_spSite.OpenWeb();
            if (this._spClass.m_spWeb == null)
            {
                throw new Exception("SPWeb creation failed, SPWeb returned null.");
            }
            this.tbOperationStatus.Text += "SPWeb object opened successfully. \n";

            // These messages only announce the property access; RunTest performs it after calling
            // this method.
            this.tbOperationStatus.Text += "Accessing SPWeb properties to flex and initialize SPRequest object... \n";
            this.tbOperationStatus.Text += "Exact call: \"string sURL = this.m_spWeb.Url\".\n";
        }

        /// <summary>
        /// Prepatory tests to verify initialization configuration of SPSite object and potential compatibility of the SPSite's
        /// underlying content database.
        /// </summary>
        public void RunTest()
        {
            // Checks the site's content database schema and the SPWeb's internal request object,
            // both reached through non-public members by reflection. Both flags are false at
            // start; each is set only when its step fully passes.
            try
            {
                if (!(this.tbURL.Text.Contains("http://")) && !(this.tbURL.Text.Contains("https://")))
                {
                    this.tbURL.Text = "http://" + this.tbURL.Text;
                }

                this.tbOperationStatus.Clear();
                this.bContentDatabaseSucceeded = false;
                this.bSPRequestSucceeded = false;

                this.ImpersonateUser();
                this.OpenSite();

                this.tbOperationStatus.Text += "Checking association to content database (Flexing Microsoft system.dll)... \n";
                this.tbOperationStatus.Text += "Exact call: \"SPContentDatabase db = this.m_spSite.ContentDatabase;\". \n";

                SPContentDatabase contentDB = this._spClass.m_spSite.ContentDatabase;

                if (contentDB == null)
                {
                    throw new Exception("SPSite object cannot find its content database");
                }

                this.tbOperationStatus.Text += "Content database found with name: " + contentDB.Name + "\n";

                this.tbOperationStatus.Text += "Using reflection to verify content database schema compatibility... \n";

                Type t = contentDB.GetType();
                this.tbOperationStatus.Text += "Type created successfully. \n";

                // The method is non-public, so Instance | NonPublic binding flags are required. If
                // no such method exists, GetMethod returns null and the Invoke call below throws;
                // the inner catch reports that as a schema failure.
                MethodInfo methodInfo = t.GetMethod("ValidateDatabaseSchemaCompatibility", BindingFlags.Instance | BindingFlags.NonPublic);
                this.tbOperationStatus.Text += "Method information retrieved successfully. \n";

                try
                {
                    methodInfo.Invoke(contentDB, null);
                    this.tbOperationStatus.Text += "Database schema compatibility verified. \n";
                    bContentDatabaseSucceeded = true;
                }
                catch (Exception ex)
                {
                    // An exception raised inside a reflected call arrives wrapped, with a message
                    // about the target of an invocation. In that case the inner exception's
                    // message is shown as the real cause; any other exception is shown as it is.
                    if (ex.Message.Contains("invocation"))
                    {
                        tbOperationStatus.Text += "Database schema compatibility verification FAILED with message: " + ex.InnerException.Message + " \n";
                    }
                    else
                    {
                        tbOperationStatus.Text += "Database schema compatibility verification FAILED with message: " + ex.Message + " \n";
                    }
                }

                // The web is opened only after the database check. Reading Url is the first
                // property access on it.
                this.OpenWeb();

                bool bFailSPWeb = false;
                string sURL = null;

                try
                {
                    sURL = this._spClass.m_spWeb.Url;
                }
                catch (Exception ex)
                {
                    tbOperationStatus.Text += "SPWeb property access FAILED with error: " + ex.Message + "\n";
                    bFailSPWeb = true;
                }
                if (!bFailSPWeb)
                {
                    tbOperationStatus.Text += "SPWeb property accessed, URL found with value: " + sURL + "\n";
                }

                this.tbOperationStatus.Text += "Using reflection to flex System dll internal calls and find SPRequest object...\n";
                
                Type webType = this._spClass.m_spWeb.GetType();
                this.tbOperationStatus.Text += "Type created successfully. \n";

                // Reads the private m_Request field; null means the web has not yet created its
                // request object.
                FieldInfo fi = webType.GetField("m_Request", BindingFlags.Instance | BindingFlags.NonPublic);
                this.tbOperationStatus.Text += "Field information retrieved successfully. \n";
                object spRequest = fi.GetValue(this._spClass.m_spWeb);
                if (spRequest == null)
                {
                    this.tbOperationStatus.Text += "SPRequest object has NOT been initialized successfully, returned null value. \n";

                    this.tbOperationStatus.Text += "Using reflection to create a new SPRequest object and preinitialize server...\n";
                    Type webType2 = this._spClass.m_spWeb.GetType();
                    this.tbOperationStatus.Text += "Type created successfully. \n";
                    
                    // When the field is null, the non-public InitializeSPRequest is called
                    // directly and the field is read again. Either outcome leaves
                    // bSPRequestSucceeded false, because it is set only when the first read finds
                    // a value.
                    MethodInfo methodInfo2 = webType2.GetMethod("InitializeSPRequest", BindingFlags.Instance | BindingFlags.NonPublic);
                    this.tbOperationStatus.Text += "Method information retrieved successfully. \n";

                    this.tbOperationStatus.Text += "Invoking internal method InitializeSPRequest on SPWeb object... \n";
                    try
                    {
                        methodInfo2.Invoke(this._spClass.m_spWeb, null);
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("invocation"))
                        {
                            tbOperationStatus.Text += "Invocation of the InitializeSPRequest method FAILED with message: " + ex.InnerException.Message + " \n";
                        }
                        else
                        {
                            tbOperationStatus.Text += "Invocation of the InitializeSPRequest method FAILED with message: " + ex.Message + " \n";
                        }
                    }
                    this.tbOperationStatus.Text += "Rechecking SPRequest object... \n";
                    spRequest = fi.GetValue(this._spClass.m_spWeb);

                    if (spRequest == null)
                    {
                        this.tbOperationStatus.Text += "SPRequest object is still null, this indicates a problem in the underlying SharePoint server.\n";
                    }
                    else
                    {
                        this.tbOperationStatus.Text += "SPRequest object has now been initialized successfully, but failed during the automatic initialize. This indicates a problem in the underlying server, but indicates a workaround may be available. \n";
                    }
                }
                else
                {
                    this.tbOperationStatus.Text += "SPRequest object has been initialized successfully! \n";
                    this.bSPRequestSucceeded = true;
                }
            }
            catch (Exception ex)
            {
                // Receives failures from impersonation logging, OpenSite, the content database
                // lookup and the reflection steps. Messages containing "could not be found" get an
                // extra hint that the object model must run on the server itself.
                if (ex.Message.Contains("could not be found"))
                {
                    this.tbOperationStatus.Text += "Operation failed with error message: " + ex.Message + "\n";
                    this.tbOperationStatus.Text += "\nThe SharePoint object model cannot be executed remotely, please consider running this application locally.\n";
                }
                else
                {
                    this.tbOperationStatus.Text += "Operation failed with error message: " + ex.Message + "\n";
                }
            }
        }

        /// <summary>
        /// undoes an impersonated user, noted for testing different impersonation privileges.
        /// </summary>
        private void UndoImpersonation()
        {
            // Reverts the thread to the process identity only when a context exists, and resets
            // the credential label. The stored credentials remain, so the next test impersonates
            // again.
            if (this.impersonationContext != null)
            {
                this.impersonationContext.Undo();
                lCredentials.Text = "Using credentials of user: " + SystemInformation.UserName;
            }
        }

        /// <summary>
        /// Compares the chooser's text to the test names; any unmatched text, including the user
        /// test name, runs RunUserTest. WrapUp always follows, so its summary matches the test just
        /// run.
        /// </summary>
        private void bRunTest_Click(object sender, EventArgs e)
        {
            if (cbTestChoice.Text == OMINITTEST)
                RunTest();
            else if (cbTestChoice.Text == OMWSPERMTEST)
                RunPermTest();
            else if (cbTestChoice.Text == SITECOLUMNTEST)
                RunSiteColumnTest();
            else if (cbTestChoice.Text == CONTENTTYPETEST)
                RunContentTypeTest();
            else
                RunUserTest();
            WrapUp();
        }

        /// <summary>
        /// Concurrent tasks run on a catch all completion of the testing application.
        /// </summary>
        public void WrapUp()
        {
            // Prints a summary keyed on the same chooser text as bRunTest_Click, disposing the
            // site and web only when both are set. The initialization, permission and user test
            // branches revert impersonation. The site column branch prints no results, and the
            // content type branch prints none and disposes nothing, so a web opened by Retrieve
            // site stays open for later content type runs.
            this.tbOperationStatus.Text += "\n\nTest results: \n";

            if (cbTestChoice.Text == OMINITTEST)
            {
                if (this.bContentDatabaseSucceeded)
                {
                    this.tbOperationStatus.Text += " - Content database test SUCCEEDED.\n";
                }
                else
                {
                    this.tbOperationStatus.Text += " - Content database test FAILED.\n";
                }
                if (this.bSPRequestSucceeded)
                {
                    this.tbOperationStatus.Text += " - SPRequest test SUCCEEDED.\n";
                }
                else
                {
                    this.tbOperationStatus.Text += " - SPRequest test FAILED.\n";
                }

                this.DisposeSiteAndWeb();
                this.UndoImpersonation();
            }
            else if (cbTestChoice.Text == OMWSPERMTEST)
            {
                if (this.bPermissionWebServiceSucceeded)
                {
                    this.tbOperationStatus.Text += " - Permission Web Services test SUCCEEDED.\n";
                }
                else
                {
                    this.tbOperationStatus.Text += " - Permission Web Services test FAILED.\n";
                }
                if (this.bPermissionObjectModelSucceeded)
                {
                    this.tbOperationStatus.Text += " - Permissions Object Model test SUCCEEDED.\n";
                }
                else
                {
                    this.tbOperationStatus.Text += " - Permissions Object Model test FAILED.\n";
                }
                this.DisposeSiteAndWeb();
                this.UndoImpersonation();
            }
            else if (cbTestChoice.Text == SITECOLUMNTEST)
            {
                this.DisposeSiteAndWeb();
            }
            else if (cbTestChoice.Text == CONTENTTYPETEST)
            {

            }
            else
            {
                if (this.bGranulatedUserObjectModelSucceeded)
                {
                    this.tbOperationStatus.Text += " - Object model granular user retrieval test SUCCEEDED.\n";
                }
                else
                {
                    this.tbOperationStatus.Text += " - Object model granular user retrieval test FAILED.\n";
                }
                if (this.bUserObjectModelSucceeded)
                {
                    this.tbOperationStatus.Text += " - Object model user retrieval test SUCCEEDED.\n";
                }
                else
                {
                    this.tbOperationStatus.Text += " - Object model user retrieval test FAILED.\n";
                }
                this.DisposeSiteAndWeb();
                this.UndoImpersonation();
            }
        }

        /// <summary>
        /// Disposes the site and the web held in _spClass, only when both are set.
        /// </summary>
        private void DisposeSiteAndWeb()
        {
            if (this._spClass.m_spSite != null && this._spClass.m_spWeb != null)
            {
                this._spClass.m_spSite.Dispose();
                this._spClass.m_spWeb.Dispose();
            }
        }

        /// <summary>
        /// Opens the typed URL as entered, without adding a scheme. The site and web are kept in
        /// _spClass for RunContentTypeTest, and the web's list titles are loaded. Errors such as an
        /// unknown URL are shown in a message box.
        /// </summary>
        private void w_bGetSite_Click(object sender, EventArgs e)
        {
            try
            {
                SPSite site = new SPSite(tbURL.Text);
                SPWeb web = site.OpenWeb();
                if (_spClass.m_spWeb != null)
                    _spClass.m_spWeb.Dispose();
                if (_spClass.m_spSite != null)
                    _spClass.m_spSite.Dispose();
                _spClass.m_spSite = site;
                _spClass.m_spWeb = web;

                GetLists();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Retrieves lists for the site chosen (for content type test)
        /// </summary>
        public void GetLists()
        {
            // Does nothing when no web is open. Otherwise it replaces the chooser's items with
            // every list title; RunContentTypeTest later uses the chosen title as the key into the
            // Lists collection.
            if (_spClass.m_spWeb != null)
            {
                cbListUrl.Items.Clear();
                foreach (SPList spList in _spClass.m_spWeb.Lists)
                {
                    cbListUrl.Items.Add(spList.Title);
                }
            }
        }

        /// <summary>
        /// Builds the URL chooser in three labelled sections. The headings and blank lines are
        /// ordinary items, so they can be selected like URLs.
        /// </summary>
        public void GetSiteCollections()
        {
            // Creating _spClass here makes it exist before any test, because the constructor calls
            // this method once the version check succeeds.
            if (_spClass == null)
            {
                _spClass = new SPClass();
            }
            try
            {
                // web apps
                // site collections
                // alternate access mappings

                ArrayList urls = new ArrayList();
                ArrayList webappUrls = new ArrayList();

                // The farm's web service supplies the web applications, and through its farm, the
                // alternate access mapping collections.
                SPWebService localServerResource = SPFarm.Local.Services.GetValue<SPWebService>("");

                SPAlternateUrlCollectionManager collectionManager = localServerResource.Farm.AlternateUrlCollections;

                tbURL.Items.Add("Site collections: ");
                foreach (SPWebApplication webApp in localServerResource.WebApplications)
                {
                    webappUrls.Add(webApp.Name);

                    // Each SPSite from a web application's Sites collection is disposed right
                    // after its URL is read. The urls list keeps the same URL from being added
                    // twice.
                    foreach (SPSite host in webApp.Sites)
                    {
                        

                        if (!urls.Contains(host.Url))
                        {
                            this.tbURL.Items.Add(host.Url);
                            urls.Add(host.Url);
                        }
                        host.Dispose();
                    }
                }

                tbURL.Items.Add("");
                tbURL.Items.Add("Web applications: (do not run test on these)");
                foreach (string item in webappUrls)
                {
                    this.tbURL.Items.Add(item);
                }

                tbURL.Items.Add("");
                tbURL.Items.Add("Alternate Access Mappings: (do not run test on these)");
                foreach (SPAlternateUrlCollection alternateUrlCollection in collectionManager)
                {
                    foreach (SPAlternateUrl alternateUrl in alternateUrlCollection)
                    {
                        string incomingURL = alternateUrl.IncomingUrl;
                        this.tbURL.Items.Add(incomingURL + " -> " + alternateUrlCollection.Name);
                    }
                }

                localServerResource = null;
            }
            catch (Exception ex)
            {
                // Any failure leaves the URL chooser partly filled and shows the error in a
                // message box.
                MessageBox.Show("Local object model failed to initialize, cannot populate site list. Error message: " + ex.Message);
            }
        }

        /// <summary>
        /// Attempts to impersonate a user using the user's username, domain and password to validate and obtain token for creation of windows
        /// impersonation context. This allows the application to run with the validated user, his rights and privileges.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="domain"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        private bool ImpersonateValidUser(string userName, string domain, string password)
        {
            // Logs the user on, duplicates the token and impersonates the resulting identity,
            // storing the context in impersonationContext for later Undo. It returns true on
            // success. Every failure is rethrown as a plain Exception carrying only the message,
            // which ImpersonateUser catches and reports.
            WindowsIdentity identityUser = null;
            IntPtr tokenHandle = IntPtr.Zero;
            IntPtr dupeTokenHandle = IntPtr.Zero;


            try
            {
                // A zero return from LogonUser means the credentials were rejected and is reported
                // as "Not a valid user" without an error code. A failed DuplicateToken carries the
                // last Win32 error instead.
                if (LogonUser(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref tokenHandle) != 0)
                {
                    if (DuplicateToken(tokenHandle, 2, ref dupeTokenHandle) != 0)
                    {
                        identityUser = new WindowsIdentity(dupeTokenHandle);
                        impersonationContext = identityUser.Impersonate();
                        return true;
                    }
                    else
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                else
                {
                    throw new Exception("Not a valid user");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (tokenHandle != IntPtr.Zero)
                    CloseHandle(tokenHandle);
                if (dupeTokenHandle != IntPtr.Zero)
                    CloseHandle(dupeTokenHandle);
            }
        }

        /// <summary>
        /// Formats the resulting xml for readability... for the most part.
        /// </summary>
        /// <param name="sUnformattedXml"></param>
        /// <returns></returns>
        private string FormatXml(string sUnformattedXml)
        {
            // Parses the whole string first, so malformed XML throws before any writer is created.
            // The writer then writes the document back out with indentation into sb, and closing
            // it in finally flushes that output before sb is read.
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(sUnformattedXml);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            StringWriter sw = new StringWriter(sb);
            XmlTextWriter xtw = null;
            try
            {
                xtw = new XmlTextWriter(sw);
                xtw.Formatting = System.Xml.Formatting.Indented;
                xd.WriteTo(xtw);
            }
            finally
            {
                if (xtw != null)
                    xtw.Close();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Chocie mechanism to change "choices"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbTestChoice_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the content type test needs a list. The list chooser and the Retrieve site
            // button are enabled for it and disabled for every other choice.
            if (cbTestChoice.Text == CONTENTTYPETEST)
            {
                this.cbListUrl.Enabled = true;
                this.w_bGetSite.Enabled = true;
            }
            else
            {
                this.cbListUrl.Enabled = false;
                this.w_bGetSite.Enabled = false;
            }
        }

        private void tbURL_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in the URL box runs the selected test exactly as the Run test button
            // does.
            if (e.KeyCode == Keys.Return)
            {
                bRunTest_Click(sender, e);
            }
        }

        private void bCred_Click(object sender, EventArgs e)
        {
            // Stored credentials change only when the dialog returns OK. The label shows element
            // 1, the value later passed as the user name.
            Login login = new Login();
            if (login.ShowDialog() == DialogResult.OK)
            {
                lCredential = login.Credentials;
                this.lCredentials.Text = "Using credentials of user: " + lCredential[1];
            }
        }

        /// <summary>
        /// Designer container, released by Dispose together with the form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button bRunTest;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RichTextBox tbOperationStatus;
        private System.Windows.Forms.ComboBox tbURL;
        private System.Windows.Forms.Button bCred;
        private System.Windows.Forms.Label lCredentials;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox cbTestChoice;
        private System.Windows.Forms.ComboBox cbListUrl;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button w_bGetSite;

        /// <summary>
        /// Releases the designer components on explicit disposal, then lets the base form release
        /// its controls.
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
        /// Creates and places the controls and wires their events: Run test and Retrieve site
        /// clicks, Enter in the URL box, test choice changes and the form's Shown event. The status
        /// box is read-only and anchored on all four sides, so it grows with the window.
        /// </summary>
        private void InitializeComponent()
        {
            this.bRunTest = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.tbOperationStatus = new System.Windows.Forms.RichTextBox();
            this.tbURL = new System.Windows.Forms.ComboBox();
            this.bCred = new System.Windows.Forms.Button();
            this.lCredentials = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.cbTestChoice = new System.Windows.Forms.ComboBox();
            this.cbListUrl = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.w_bGetSite = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // bRunTest
            // 
            this.bRunTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bRunTest.Location = new System.Drawing.Point(610, 91);
            this.bRunTest.Name = "bRunTest";
            this.bRunTest.Size = new System.Drawing.Size(107, 23);
            this.bRunTest.TabIndex = 2;
            this.bRunTest.Text = "Run test";
            this.bRunTest.UseVisualStyleBackColor = true;
            this.bRunTest.Click += new System.EventHandler(this.bRunTest_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(11, 68);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(97, 13);
            this.label1.TabIndex = 200;
            this.label1.Text = "Enter the site URL:";
            // 
            // tbOperationStatus
            // 
            this.tbOperationStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbOperationStatus.Location = new System.Drawing.Point(15, 117);
            this.tbOperationStatus.Name = "tbOperationStatus";
            this.tbOperationStatus.ReadOnly = true;
            this.tbOperationStatus.Size = new System.Drawing.Size(702, 566);
            this.tbOperationStatus.TabIndex = 3;
            this.tbOperationStatus.Text = "";
            // 
            // tbURL
            // 
            this.tbURL.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tbURL.FormattingEnabled = true;
            this.tbURL.Location = new System.Drawing.Point(126, 65);
            this.tbURL.Name = "tbURL";
            this.tbURL.Size = new System.Drawing.Size(478, 21);
            this.tbURL.TabIndex = 201;
            this.tbURL.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbURL_KeyDown);
            // 
            // bCred
            // 
            this.bCred.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bCred.Location = new System.Drawing.Point(610, 8);
            this.bCred.Name = "bCred";
            this.bCred.Size = new System.Drawing.Size(107, 23);
            this.bCred.TabIndex = 202;
            this.bCred.Text = "Change Credentials";
            this.bCred.UseVisualStyleBackColor = true;
            this.bCred.Click += new System.EventHandler(this.bCred_Click);
            // 
            // lCredentials
            // 
            this.lCredentials.AutoSize = true;
            this.lCredentials.Location = new System.Drawing.Point(11, 13);
            this.lCredentials.Name = "lCredentials";
            this.lCredentials.Size = new System.Drawing.Size(109, 13);
            this.lCredentials.TabIndex = 203;
            this.lCredentials.Text = "Using credentials for: ";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(61, 13);
            this.label2.TabIndex = 207;
            this.label2.Text = "Test to run:";
            // 
            // cbTestChoice
            // 
            this.cbTestChoice.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cbTestChoice.FormattingEnabled = true;
            this.cbTestChoice.Location = new System.Drawing.Point(126, 38);
            this.cbTestChoice.Name = "cbTestChoice";
            this.cbTestChoice.Size = new System.Drawing.Size(478, 21);
            this.cbTestChoice.TabIndex = 208;
            this.cbTestChoice.SelectedIndexChanged += new System.EventHandler(this.cbTestChoice_SelectedIndexChanged);
            // 
            // cbListUrl
            // 
            this.cbListUrl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.cbListUrl.FormattingEnabled = true;
            this.cbListUrl.Location = new System.Drawing.Point(126, 92);
            this.cbListUrl.Name = "cbListUrl";
            this.cbListUrl.Size = new System.Drawing.Size(478, 21);
            this.cbListUrl.TabIndex = 209;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 95);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(79, 13);
            this.label3.TabIndex = 210;
            this.label3.Text = "Choose the list:";
            // 
            // w_bGetSite
            // 
            this.w_bGetSite.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.w_bGetSite.Location = new System.Drawing.Point(610, 64);
            this.w_bGetSite.Name = "w_bGetSite";
            this.w_bGetSite.Size = new System.Drawing.Size(107, 23);
            this.w_bGetSite.TabIndex = 211;
            this.w_bGetSite.Text = "Retrieve site";
            this.w_bGetSite.UseVisualStyleBackColor = true;
            this.w_bGetSite.Click += new System.EventHandler(this.w_bGetSite_Click);
            // 
            // TestDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(729, 695);
            this.Controls.Add(this.w_bGetSite);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cbListUrl);
            this.Controls.Add(this.cbTestChoice);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lCredentials);
            this.Controls.Add(this.bCred);
            this.Controls.Add(this.tbURL);
            this.Controls.Add(this.tbOperationStatus);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.bRunTest);
            this.Name = "TestDialog";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Brabefen SharePoint object model testing application";
            this.Shown += new System.EventHandler(this.TestDialog_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
