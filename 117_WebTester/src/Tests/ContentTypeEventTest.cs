/*
 * Finds the site's web services, asks the user to pick a list, then fetches that list's content
 * types and reports each event receiver declared in them as status messages. RunTest runs on the
 * worker thread started by Test.RunTestThreaded, and each raw XML response is stored with
 * AddReportEntry so the saved report keeps it. Receivers are found by two XPath queries whose
 * results PrintEvents formats one receiver at a time. If discovery fails, the services object is
 * pointed straight at the given address instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using WebServiceRequestManager;
using Web_Tester.Utilities;

namespace Web_Tester.Tests
{
    public class ContentTypeEventTest :Test
    {
        /// <summary>
        /// Set by RunTest and used only during that run.
        /// </summary>
        WebServiceManager services;

        public ContentTypeEventTest(string sWebAddress, ICredentials credentials)
            : base(sWebAddress, credentials) { }

        protected override void RunTest(string webAddress, ICredentials credentials)
        {
            #region Finding Web Services
            FireStatus("Finding Web Services");
            try
            {
                // The manager is created before FindWebServices so that the catch branch still has
                // an object whose Url it can set by hand.
                services = new WebServiceManager();
                services.Credentials = credentials;
                services.FindWebServices(webAddress);
                FireStatus("Found Web Services at: " + services.Url);
            }
            catch (Exception ex)
            {
                FireStatus("Failed to find web services: " + GetErrorMessage(ex));
                AddReportEntry("Failed to find web services", GetErrorMessage(ex));
                //Force the URL
                FireStatus("Forcibly setting web service url to: " + webAddress);
                AddReportEntry("Service Url forcibly set", webAddress);
                // A trailing slash is dropped before the address is used as the service URL, so
                // "a/site/" becomes "a/site".
                if (webAddress.EndsWith("/")) webAddress = webAddress.Substring(0, webAddress.Length - 1);
                services.Url = webAddress;
            }
            #endregion

            #region get a list to work on
            FireStatus("Locating lists");
            XmlNode collectionNode = services.Lists.GetListCollection();
            AddReportEntry("List Collection Fetched", collectionNode.OuterXml);
            //Make a list of titles to choose from
            List<string> strCollection = new List<string>();
            Hashtable idsToNames = new Hashtable();
            foreach (XmlNode node in collectionNode.ChildNodes)
            {
                // List nodes without a Title attribute are skipped, so only titled lists reach the
                // picker.
                if (((XmlAttribute)node.Attributes["Title"]) != null)
                {
                    string title = ((XmlAttribute)node.Attributes["Title"]).Value;
                    strCollection.Add(title);
                }
            }
            #endregion

            #region Select the list
            ListPickerDialog picker = new ListPickerDialog(strCollection.ToArray());
            picker.Title = "List Picker";
            picker.Instruction = "Select the list on which to perform the test.";
            // Cancelling returns early; the base class wrapper still raises ThreadEnded
            // afterwards.
            if (picker.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                FireStatus("Test Canceled");
                return;
            }
            string sListName = picker.SelectedValue;
            AddReportEntry("Selected List Name", sListName);
            #endregion

            #region Fetching Content types
            FireStatus("Fetching Content Types for " + sListName);
            XmlNode contentTypes = services.Lists.GetListContentTypes(sListName, null);
            AddReportEntry("List Content Types", contentTypes.OuterXml);
            #endregion

            #region Extracting Event Receivers
            FireStatus("Checking for Event Receivers in Content Types");
            // The manager is built on the response document's name table so the prefixes resolve
            // in the queries below; "sp" and "spe" are two distinct namespaces.
            XmlNamespaceManager names = new XmlNamespaceManager(contentTypes.OwnerDocument.NameTable);
            names.AddNamespace("sp", "http://schemas.microsoft.com/sharepoint/soap/");
            names.AddNamespace("spe", "http://schemas.microsoft.com/sharepoint/events");
            //Top level content types
            XmlNodeList topLevelNodes = contentTypes.SelectNodes(".//sp:ContentType/sp:XmlDocuments/sp:XmlDocument/spe:Receivers/sp:Receiver", names);
            //List level content types
            XmlNodeList listLevelNodes = contentTypes.SelectNodes(".//sp:ContentType/sp:XmlDocuments/sp:XmlDocument/sp:Receivers/sp:Receiver", names);
            // The two queries differ only in the namespace of the Receivers element, so the total
            // counts both forms; 2 matches from the first and 1 from the second report 3.
            FireStatus("Number of Event Receivers Found: " + (topLevelNodes.Count + listLevelNodes.Count).ToString());
            // Receivers matched by the first query are printed before those matched by the second.
            PrintEvents(topLevelNodes, names);
            PrintEvents(listLevelNodes, names);
            #endregion
        }

        /// <summary>
        /// Reads the Name, Synchronization, Assembly and Class children of each receiver node and
        /// fires one multi-line status per receiver; a missing child gives a placeholder such as
        /// "&lt;NO NAME&gt;" instead of failing.
        /// </summary>
        private  void PrintEvents(XmlNodeList nodes, XmlNamespaceManager nameSpaces)
        {
            foreach (XmlNode node in nodes)
            {
                XmlNode nameNode = node.SelectSingleNode( "./sp:Name", nameSpaces );
                XmlNode syncNode = node.SelectSingleNode( "./sp:Synchronization", nameSpaces );
                XmlNode assemblyNode = node.SelectSingleNode("./sp:Assembly", nameSpaces);
                XmlNode classNode = node.SelectSingleNode("./sp:Class", nameSpaces);

                string eventName = (nameNode == null) ? "<NO NAME>" : nameNode.InnerText;
                string eventSync = (syncNode == null) ? "<NO SYNC TYPE>" : syncNode.InnerText;
                string eventAssembly = (assemblyNode == null) ? "<NO ASSEMBLY>" : assemblyNode.InnerText;
                string eventClass = (classNode == null) ? "<NO CLASS>" : classNode.InnerText;

                FireStatus("\r\n" +
                    "Name: " + eventName + "\r\n" +
                    "Sync Type: " + eventSync + "\r\n" +
                    "Assembly: " + eventAssembly + "\r\n" +
                    "Class: " + eventClass + "\r\n");
            }
        }

        /// <summary>
        /// Shown to the user when the test is selected and written first in the saved report.
        /// </summary>
        public override string Name
        {
            get { return "Content Type Event Test"; }
        }
    }
}
