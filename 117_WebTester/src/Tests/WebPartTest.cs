/*
 * Runs one of three web part checks against a SharePoint site, chosen in ConfigureSettings, and
 * reports progress through FireStatus and raw service responses through AddReportEntry. RunTest
 * first locates the web services for the address and then branches on m_testType. The publishing
 * path finds a library by its list server template over RPC, the library path lets the user pick a
 * list, and the page path asks for a single URL. All three paths end in TestPage, which fetches a
 * page's web part properties and then its document, and follows a publishing page layout when the
 * document names one. PagesInLibrary turns a library's items into absolute .aspx URLs, and every
 * step reads the services field that RunTest sets up.
 */
using System;
using System.Collections.Generic;
using System.Net;
using WebServiceRequestManager;
using System.Xml;
using Web_Tester.Utilities;
using System.Windows.Forms;

namespace Web_Tester.Tests
{
    /// <summary>
    /// For any choice other than the default PublishingTest to take effect, ConfigureSettings must
    /// run before RunTest.
    /// </summary>
    public class WebPartTest : Test
    {
        enum TestType { PublishingTest, LibraryTest, PageTest }

        /// <summary>
        /// RunTest creates this anew on each call, and every private method below reads its Url,
        /// Credentials and service proxies, so they can only run after RunTest has set it.
        /// </summary>
        WebServiceManager services;

        /// <summary>
        /// Holds PublishingTest, the first enum value, until ConfigureSettings records a choice;
        /// cancelling the dialog keeps whatever value was there before.
        /// </summary>
        private TestType m_testType;

        public WebPartTest(string webAddress, ICredentials credentials)
            : base(webAddress, credentials)
        {
        }

        public override void ConfigureSettings ()
        {
            // The options are the enum names, so the switch below can match the selected string
            // against them directly.
            ListPickerDialog dialog = new ListPickerDialog (
                new string[] { TestType.PublishingTest.ToString (),
                               TestType.LibraryTest.ToString (),
                               TestType.PageTest.ToString () });
            dialog.Title = "Configure Web Part Test";
            dialog.Instruction = "Select the type of web part test to run:";
            if (dialog.ShowDialog () == DialogResult.OK) {
                switch (dialog.SelectedValue) {
                    case "PublishingTest": m_testType = TestType.PublishingTest; break;
                    case "LibraryTest": m_testType = TestType.LibraryTest; break;
                    case "PageTest": m_testType = TestType.PageTest; break;
                    // Any other selected string falls back to the publishing test.
                    default: m_testType = TestType.PublishingTest; break;
                }
            }
        }

        protected override void RunTest (string webAddress, ICredentials credentials)
        {
            FireStatus ("Finding Web Services");
            services = new WebServiceManager ();
            services.Credentials = credentials;
            // If discovery throws, the given address is used as the service URL so the chosen test
            // still runs against it.
            try {
                services.FindWebServices (webAddress);
                FireStatus ("Web Services found at: " + services.Url);
            } catch {
                FireStatus ("Failed to find web services. Forcing URL to: " + webAddress);
                services.Url = webAddress;
            }

            if (m_testType == TestType.PublishingTest) {
                PublishingSiteTest ();
            } else if (m_testType == TestType.LibraryTest) {
                TestLibrary ();
            } else {
                PageTest ();
            }
        }

        private void PageTest ()
        {
            ValueGetterDialog dialog = new ValueGetterDialog ();
            dialog.Title = "Page URL";
            dialog.Instruction = "Enter the full URL of the page you want to test:";
            // Cancelling ends this test path without testing any page.
            if (dialog.ShowDialog () != DialogResult.OK) {
                FireStatus ("Operation Canceled");
                return;
            }
            TestPage (dialog.Value);
        }

        private void TestLibrary ()
        {
            FireStatus ("Running library test");
            FireStatus ("Fetching available lists");
            string returnedValues;
            string error;
            string[] lists = Detector.GetListsInSite (services, out returnedValues, out error);
            // The raw list collection is logged before the error check, so a failed fetch still
            // leaves its response in the report.
            AddReportEntry ("Retrieved lists", returnedValues == null ? "null" : returnedValues);
            if (error != null) {
                // Nothing in TestLibrary or RunTest catches this, so a list fetch error leaves the
                // test.
                throw new Exception (error);
            }

            // The picker shows list titles, and the chosen title is then passed to PagesInLibrary
            // as the list name for GetListItems.
            ListPickerDialog dialog = new ListPickerDialog (lists);
            dialog.Title = "Web Part Page URL";
            dialog.Instruction = "Enter the URL of the web part page you want to test:";
            if (dialog.ShowDialog () != DialogResult.OK) {
                FireStatus ("Operation Canceled");
                return;
            }
            string pageUrl = dialog.SelectedValue;
            FireStatus ("Testing list: " + pageUrl);
            FireStatus ("Fetching pages in list");
            List<string> pages = PagesInLibrary (pageUrl);
            if (pages.Count == 0) {
                FireStatus ("No pages found in library");
                return;
            }
            // Each page is tested on its own, so an exception from one page is reported and the
            // loop moves on to the next.
            foreach (string page in pages) {
                try {
                    TestPage (page);
                } catch (Exception err) {
                    FireStatus ("An error occured while testing '" + page + "'");
                    AddReportEntry ("Error while testing '" + page + "'", err.Message);
                }
            }
            
        }

        private void PublishingSiteTest ()
        {
            FireStatus ("Running publishing site test");
            FireStatus ("Detecting if 'default.aspx' page is on site root");

            try {
                // Asks for metadata of default.aspx relative to the service URL; a response
                // containing vti_timecreated is taken to mean the file is present there.
                string request = "method=getDocsMetaInfo&url_list=[default.aspx]";
                string response = RPCRequester.SendRequest (services.Url, request, services.Credentials);
                // A null response ends the whole publishing test, not just this detection step.
                if (response == null) {
                    AddReportEntry ("Default Page Detection Result", "null");
                    return;
                }
                AddReportEntry ("Default Page Detection Result", response);
                string error = RPCRequester.GetErrorMessage (response);
                if (error != null) {
                    throw new Exception (error);
                }
                if (response.Contains ("vti_timecreated")) {
                    FireStatus ("'default.aspx' page is on site root");
                } else {
                    FireStatus ("'default.aspx' page is not on the site root");
                }
            } catch (Exception err) {
                FireStatus ("An error occured");
                AddReportEntry ("Error during default page location detection", err.Message);
            }

            FireStatus ("Finding 'Pages' library");
            string publishingPageContentType = null;
            try {
                // Lists only the top-level folders of the site, with no recursion, files or child
                // webs, so each folder's url and metadata appear in one listing.
                string request = "method=list+documents&service_name=&listHiddenDocs=false&listExplorerDocs=false&listRecurse=false&listFiles=false&listFolders=true&listLinkInfo=false&listIncludeParent=false&listDerived=false&listBorders=false&listChildWebs=false&listThickets=false&initialUrl=";
                string response = RPCRequester.SendRequest (services.Url, request, services.Credentials);
                if (response == null) {
                    AddReportEntry ("Pages Library Fetch Result", "null");
                    return;
                }
                AddReportEntry ("Pages Library Fetch Result", response);
                string error = RPCRequester.GetErrorMessage (response);
                if (error != null) {
                    throw new Exception (error);
                }
                // remove new lines for indexOf to work
                response = response.Replace ("\n", "");
                // The first folder whose metadata carries list server template 850 is taken as the
                // library; its own url= is the last one that comes before this marker.
                int index = response.IndexOf ("<li>vti_listservertemplate<li>IR|850");
                if (index == -1) {
                    AddReportEntry ("Pages library not found", "Folder with list server template 850 not detected");
                    return;
                }
                // Walks forward through the url= occurrences until the next one is missing or lies
                // at or past the marker, which leaves nextIndex at the last url= before it. For
                // example, with url= at 10 and 60 and the marker at 100, nextIndex moves through
                // 0, 10 and 60, then stops when the following url= is found at 150 or not found at
                // all.
                int prevIndex = 0;
                int nextIndex = -1;
                while (prevIndex > nextIndex && prevIndex < index) {
                    nextIndex = prevIndex;
                    prevIndex = response.IndexOf ("url=", prevIndex + 1);
                }
                // '+4' for 'url='
                publishingPageContentType = response.Substring (nextIndex + 4, response.IndexOf ("<li>", nextIndex) - (nextIndex + 4));
                // The value runs from just after url= to the next <li>; for example, url= at 60
                // and <li> at 75 give the eleven characters from 64 to 74.
                FireStatus ("'Pages' library detected:" + publishingPageContentType);
            } catch (Exception err) {
                FireStatus ("An error occured");
                AddReportEntry ("Error during pages libary fetch", err.Message);
                // Without a library url there is nothing to list, so the test stops here.
                return;
            }

            FireStatus ("Fetching 'Pages' Library content");
            // Unlike TestLibrary, an empty result here simply tests nothing and posts no status
            // message.
            List<string> pages = PagesInLibrary (publishingPageContentType);
            foreach (string page in pages) {
                try {
                    TestPage (page);
                } catch (Exception err) {
                    FireStatus ("An error occured testing page : " + page);
                    AddReportEntry ("Error testing '" + page + "'", err.Message);
                }
            }
        }

        private List<string> PagesInLibrary (string libraryName)
        {
            // Selects every item with an ID greater than zero and fetches only ServerUrl; the
            // Recursive scope takes in items inside subfolders, and the row limit passed below is
            // 100000.
            string queryText = "<Query><Where><Gt><FieldRef Name=\"ID\" /><Value Type=\"Counter\">0</Value></Gt></Where></Query>";
            string viewFieldsText = "<ViewFields><FieldRef Name=\"ServerUrl\" /></ViewFields>";
            string queryOptionText = "<QueryOptions><IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns><DateInUtc>FALSE</DateInUtc><ViewAttributes Scope=\"Recursive\" /></QueryOptions>";
            XmlDocument queryDocument = new XmlDocument ();
            queryDocument.LoadXml (queryText);
            XmlDocument queryOptionDocument = new XmlDocument ();
            queryOptionDocument.LoadXml (queryOptionText);
            XmlDocument viewFieldsDocument = new XmlDocument ();
            viewFieldsDocument.LoadXml (viewFieldsText);

            XmlNode queryNode = queryDocument.DocumentElement;
            XmlNode viewFieldsNode = viewFieldsDocument.DocumentElement;
            XmlNode queryOptionNode = queryOptionDocument.DocumentElement;

            XmlNode items = services.Lists.GetListItems (libraryName, null, queryNode, viewFieldsNode, "100000", queryOptionNode, null);
            if (items == null) {
                AddReportEntry ("Library data fetch resul", "null");
                return new List<string> ();
            }
            AddReportEntry ("Libary data fetch result", items.OuterXml);
            // Rows come back in the #RowsetSchema namespace, so a prefix has to be bound to it for
            // the z:row XPath to match them.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager (items.OwnerDocument.NameTable);
            nsmgr.AddNamespace ("z", "#RowsetSchema");

            XmlNodeList rows = items.SelectNodes ("//z:row", nsmgr);
            List<string> pages = new List<string> ();
            // Keeps only the scheme and host of the service URL: a URL with a path is cut at the
            // first slash after ://, and a URL with no :// or no such slash is used whole.
            string s = services.Url;
            int j = s.IndexOf ("://");
            if (j >= 0) {
                j = s.IndexOf ("/", j + 3);
                if (j >= 0) {
                    s = s.Substring (0, j);
                }
            }
            foreach (XmlNode row in rows) {
                // ServerUrl is server-relative, so only .aspx entries are joined to that host,
                // with a slash added when the value lacks one; other files and folders are
                // skipped.
                string val = row.Attributes["ows_ServerUrl"].Value;
                if (val.EndsWith (".aspx")) {
                    pages.Add (s + (val.StartsWith ("/") ? "" : "/") + val);
                }
            }
            return pages;
        }

        private void TestPage (string page)
        {
            FireStatus ("Testing: " + page);

            // check whether the site is a 2003 site
            string sErrors;
            string returnedValues;
            // precheck is true when the site is not detected as version 12, and it blocks the
            // Version2 fallbacks below; this detection runs again for every page tested.
            bool precheck = !Detector.GetIs2007 (services, out returnedValues, out sErrors);
            if (sErrors != null) {
                // Unlike the fetch errors below, a detection error leaves TestPage entirely and
                // goes to its caller.
                throw new Exception ("Failed to check if 2003: " + sErrors);
            }

            FireStatus ("Fetching web parts");
            try {
                XmlNode node = services.WebPartPagesWebService.GetWebPartProperties (page,
                    WebPartPagesService.Storage.PersonalAndShared);
                AddReportEntry ("GetWebPartProperties from '" + page + "'", node == null ? "null" : node.OuterXml);
                // The service reports a problem as an XML comment in the last child. When precheck
                // is false, the call is repeated as GetWebPartProperties2 with Version2 behavior.
                if (node.LastChild is XmlComment) {
                    if (precheck) {
                        throw new Exception (((XmlComment)node.LastChild).Value);
                    } else {
                        node = services.WebPartPagesWebService.GetWebPartProperties2 (page,
                            WebPartPagesService.Storage.PersonalAndShared,
                            WebPartPagesService.SPWebServiceBehavior.Version2);
                        AddReportEntry ("GetWebPartProperties2 result for '" + page + "'", node == null ? "null" : node.OuterXml);
                    }
                }
                // Checks whichever result is now held, so a comment from the Version2 call also
                // counts as a failure.
                if (node.LastChild is XmlComment) {
                    throw new Exception (((XmlComment)node.LastChild).Value);
                }
                FireStatus ("WebParts fetched successfully");
            } catch (Exception err) {
                FireStatus ("An error occured");
                AddReportEntry ("Web Part Fetch for '" + page + "' failed", err.Message);
            }
            // Property fetch failures are only reported, so the zone fetch always runs as well.
            FireStatus ("Fetching web part zones");
            try {
                string document = "";

                try {
                    document = services.WebPartPagesWebService.GetWebPartPageDocument (page);
                    AddReportEntry ("GetWebPartPageDocument for '" + page + "'", document == null ? "null" : document);
                } catch (Exception err) {
                    // Falls back to GetWebPartPage only when the message names the SharePoint SOAP
                    // server exception and precheck is false; any other error is rethrown to the
                    // outer catch.
                    if (err.Message.Contains ("Microsoft.SharePoint.SoapServer.SoapServerException") && !precheck) {
                        document = services.WebPartPagesWebService.GetWebPartPage (page,
                            WebPartPagesService.SPWebServiceBehavior.Version2);
                        AddReportEntry ("GetWebPartPage for '" + page + "'", document == null ? "null" : document);
                    } else {
                        throw err;
                    }
                }


                // page layout content type: SPFileLevel=Published|CustomizedPageStatus=Uncustomized|NextUsedFileId=0x00000002|FileDirRef=solutions/uploads|WorkflowVersion=1|PublishingPageLayout=http://portal.example/_catalogs/masterpage/PageLayouts/MainPageLayout.aspx, PageLayouts/MainPageLayout.aspx
                int n = document.IndexOf ("<li>PublishingPageLayout");
                // The page document lists its metadata as <li> lines. A PublishingPageLayout entry
                // means the web parts live in the layout, so the layout is fetched in place of the
                // page.
                if (n >= 0) {
                    FireStatus ("Publishing Page Layout must be fetched instead of web part page");
                    // Moves to the value line after the property name, past its first | and up to
                    // the first comma. If that line holds 'X|L, M' starting at 200, n becomes 204
                    // and then 206, m is 207, and newPath is the single character L.
                    n = document.IndexOf ("<li>", n + 1) + "<li>".Length;
                    n = document.IndexOf ("|", n) + 1;
                    int m = document.IndexOf (",", n);
                    string newPath = document.Substring (n, m - n);
                    FireStatus ("Page Layout URL found: " + newPath);
                    // A layout path starting with the fixed disconnected-page marker is not
                    // fetched, and the step reports success without a second document.
                    if (!newPath.StartsWith ("http://www.microsoft.com/publishing?DisconnectedPublishingPage")) {

                        // get the url of this site
                        string prefix = null;
                        // The layout URL may name another host, so its scheme and host are swapped
                        // for those of the service URL and its path is kept; a service URL without
                        // :// fails the zone step.
                        int tmp = services.Url.IndexOf ("://");
                        if (tmp < 0) {
                            throw new Exception ("Url provided to services is not valid");
                        } else {
                            tmp = services.Url.IndexOf ("/", tmp + 3);
                            if (tmp < 0) {
                                prefix = services.Url;
                            } else {
                                prefix = services.Url.Substring (0, tmp);
                            }
                        }

                        // get the path of the new page on this site
                        tmp = newPath.IndexOf ("://");
                        // A layout path with no :// or no slash after the host is fetched
                        // unchanged.
                        if (tmp >= 0) {
                            tmp = newPath.IndexOf ("/", tmp + 3);
                            if (tmp >= 0) {
                                AddReportEntry ("Page Layour URL adjusted",
                                    "From " + newPath + " to " + prefix + newPath.Substring (tmp));
                                newPath = prefix + newPath.Substring (tmp);
                            }
                        }
                        // assigned path of new page

                        try {
                            // The same fallback rule as for the page itself, now applied to the
                            // layout path.
                            document = services.WebPartPagesWebService.GetWebPartPageDocument (newPath);
                            AddReportEntry ("GetWebPartPageDocument for '" + newPath + "' page layout fetch", document == null ? "null" : document);
                        } catch (Exception err) {
                            if (err.Message.Contains ("Microsoft.SharePoint.SoapServer.SoapServerException") && !precheck) {
                                document = services.WebPartPagesWebService.GetWebPartPage (newPath,
                                    WebPartPagesService.SPWebServiceBehavior.Version2);
                                AddReportEntry ("GetWebPartPage for '" + newPath + "' page layout fetch", document == null ? "null" : document);
                            } else {
                                throw err;
                            }
                        }
                    }
                }
                FireStatus ("Page Layout fetched successfully");
            } catch (Exception err) {
                FireStatus ("An error occured");
                AddReportEntry ("Zone Fetch for '" + page + "' failed", err.Message);
            }
        }

        public override string Name
        {
            get { return "Web Part Test"; }
        }
    }
}
