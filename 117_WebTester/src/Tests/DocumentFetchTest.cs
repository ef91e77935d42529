/*
 * Fetches each stored version of one document and checks that every version can be downloaded.
 * RunTest resolves the web services, asks the versions service for the document at the configured
 * URL or, failing that, at the test's web address, and then reads the version and url attributes
 * of each result node. Each url is downloaded with DownloadData and only the success of the call
 * is reported. Errors are reported as status messages and end the test inside RunTest rather than
 * reaching the base class handler.
 */
using System;
using System.Net;
using System.Xml;
using System.Windows.Forms;
using System.Web.Services.Protocols;
using WebServiceRequestManager;
using Web_Tester.Utilities;
using Brabefen.Website.Browser.InternetExplorer;

namespace Web_Tester.Tests
{
    public class DocumentFetchTest : Test
    {
        /// <summary>
        /// Set by ConfigureSettings; when null or empty the test's web address is used as the
        /// document URL.
        /// </summary>
        string sDocUrl;
        WebServiceManager services;

        public DocumentFetchTest(string webAddress, ICredentials credentials)
            : base(webAddress, credentials)
        {
        }

        protected override void RunTest(string webAddress, ICredentials credentials)
        {
            // The client takes the same credentials as the web service calls and downloads every
            // version.
            CookieAwareWebClient webClient = new CookieAwareWebClient();
            webClient.Credentials = credentials;
            try
            {
                FireStatus("Finding Web Services");
                services = new WebServiceManager();
                services.Credentials = credentials;
                try
                {
                    services.FindWebServices(webAddress);
                    FireStatus("Web Services found at: " + services.Url);
                }
                catch
                {
                    FireStatus("Failed to find web services. Forcing URL to: " + webAddress);
                    services.Url = webAddress;
                }

                FireStatus("Locating Item");
                XmlNode versions = null;
                // Only the fallback call catches SoapException itself; a failure with the
                // configured URL goes straight to the outer catch.
                if (sDocUrl != null && sDocUrl != "")
                {
                    FireStatus("Configuration dialog set, using string: " + sDocUrl);
                    versions = services.Versions.GetVersions(sDocUrl);
                }
                else
                {
                    FireStatus("Configuration dialog not set, defaulting to web address string: " + webAddress);
                    try
                    {
                        versions = services.Versions.GetVersions(webAddress);
                    }
                    catch (SoapException se)
                    {
                        FireStatus((se.Detail != null ? se.Detail.InnerText + "\n" : "") + se.Message);
                        FireStatus("Consider entering the web address field differently, as web services are failing on retrieving data from the given URL.");
                    }

                }
                // Reached with null when the fallback call's SoapException was caught above, so
                // the test ends with a message.
                if (null == versions)
                {
                    FireStatus("The given URL has no versions associated with it.");
                    return;
                }

                FireStatus("Deserializing versions Xml response..");
                //VERSIONS
                string versionsXml = versions.OuterXml;

                XmlNamespaceManager xmlns = new XmlNamespaceManager(versions.OwnerDocument.NameTable);
                xmlns.AddNamespace("SP", "http://schemas.microsoft.com/sharepoint/soap/");

                // "//SP:result" searches the whole response, so result nodes at any depth are
                // included.
                XmlNodeList versionsList = versions.SelectNodes("//SP:result", xmlns);
                foreach (XmlNode versionResult in versionsList)
                {
                    XmlAttribute version = null;
                    XmlAttribute url = null;
                    try
                    {
                        if (null == versionResult)
                        {
                            FireStatus("Null version found. Continuing iteration.");
                            continue;
                        }

                        // A result without a version or url attribute leaves the variable null,
                        // and the following .Value access throws; the catch below rethrows with
                        // the message only, ending the loop through the outer catch.
                        version = (XmlAttribute)versionResult.Attributes["version"];
                        FireStatus("Found version: " + version.Value);
                        url = (XmlAttribute)versionResult.Attributes["url"];
                        FireStatus("Url: " + url.Value);
                    }
                    catch (Exception e)
                    {
                        throw new Exception(e.Message);
                    }
                    FireStatus("Attempting to download version " + version.Value + " into a byte array using the DownloadData call..");
                    // The returned bytes are discarded; a failed download throws and stops the
                    // remaining versions.
                    webClient.DownloadData(url.Value);
                    FireStatus("Downloading into a byte array using the DownloadData call succeeded.");
                }

            }
            catch (Exception e)
            {
                // Returning here means the base class wrapper does not report "Test Failed" and
                // adds no report entry; the status message is the only record.
                FireStatus("Retrieving file failed with message: " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Leaving the dialog with anything but OK keeps the previous URL.
        /// </summary>
        public override void ConfigureSettings()
        {
            ValueGetterDialog dlg = new ValueGetterDialog();
            dlg.Title = "Set document URL";
            dlg.Instruction = "Enter the URL of the file to retrieve:";
            if (dlg.ShowDialog() == DialogResult.OK)
                sDocUrl = dlg.Value;
        }

        public override string Name
        {
            get { return "Document item fetching test"; }
        }
    }
}
