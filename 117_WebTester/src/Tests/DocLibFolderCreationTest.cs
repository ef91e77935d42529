/*
 * Checks that folders can be created and removed in a chosen document library by three separate
 * routes: the document workspace service, form-style RPC requests, and the imaging service
 * followed by a rename. RunTest first resolves the web services, lists the site's lists with their
 * site-relative URLs, and lets the user pick one; the derived library path and the folder name are
 * then shared by all three phases. Each phase sits in its own try block, so a failure is logged
 * and the next phase still runs. When a delete fails, "2" is appended to the folder name so later
 * phases do not collide with the leftover folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;
using System.Xml;
using WebServiceRequestManager;
using Web_Tester.Utilities;

namespace Web_Tester.Tests
{
    public class DocLibFolderCreationTest : Test
    {
        /// <summary>
        /// Title of the list chosen in the picker; the imaging service takes it as the list
        /// identifier.
        /// </summary>
        string sListName = "";
        /// <summary>
        /// Site-relative library path with no leading slash and ending in "/", so a folder name can
        /// be appended straight to it.
        /// </summary>
        string sListUrl = "";
        /// <summary>
        /// May be changed in ConfigureSettings, and grows by "2" after each failed delete; a value
        /// containing "/" is split into a location and a leaf name in the imaging phase.
        /// </summary>
        string sFolderName = "TestFolder";
        WebServiceManager services;

        public DocLibFolderCreationTest(string webAddress, ICredentials credentials)
            : base(webAddress, credentials)
        { }

        /// <summary>
        /// A failure before the three phases, such as in GetListCollection, is not caught here and
        /// reaches the base class wrapper, which reports "Test Failed".
        /// </summary>
        protected override void  RunTest(string webAddress, ICredentials credentials)
        {
            // The warning is shown on the worker thread; any answer but Yes ends the test before
            // anything is contacted.
            if (MessageBox.Show("This test will create and delete folders on a specified document library." +
                " Do you wish to continue?", "WARNING", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                FireStatus("Test Canceled");
                return;
            }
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

            #region get a list to work on
            FireStatus("Locating lists");
            XmlNode collectionNode = services.Lists.GetListCollection();
            AddReportEntry("List Collection Fetched", collectionNode.OuterXml);
            //Make a list of titles and urls to choose from
            List<string> strCollection = new List<string>();
            // Maps each list title to its view URL with the web's own path removed, so the chosen
            // title can be turned into a library path below.
            Hashtable urlsToNames = new Hashtable();
            foreach (XmlNode node in collectionNode.ChildNodes)
            {
                if (((XmlAttribute)node.Attributes["Title"]) != null)
                {
                    strCollection.Add(((XmlAttribute)node.Attributes["Title"]).Value);

                    //Cataloging the listurl as well
                    string sFullUrl = ((XmlAttribute)node.Attributes["DefaultViewUrl"]).Value;
                    // With a WebFullUrl of "/sites/a" and a DefaultViewUrl of
                    // "/sites/a/Docs/Forms/AllItems.aspx", the result is
                    // "/Docs/Forms/AllItems.aspx"; a root web of "/" is left alone, since
                    // replacing "/" would strip every slash.
                    if (node.Attributes["WebFullUrl"] != null)
                    {
                        if (((XmlAttribute)node.Attributes["WebFullUrl"]).Value != "/")
                            sFullUrl = sFullUrl.Replace(((XmlAttribute)node.Attributes["WebFullUrl"]).Value, "");
                    }
                    else
                    {
                        string webUrlStart = services.Url;
                        webUrlStart = webUrlStart.Substring(webUrlStart.IndexOf("://") + 3);
                        if (webUrlStart.IndexOf("/") >= 0)
                        {
                            webUrlStart = webUrlStart.Substring(webUrlStart.IndexOf("/") + 1);
                            sFullUrl = sFullUrl.Replace(webUrlStart, "");
                        }

                    }
                    // Hashtable.Add throws on a title that is already present, which would end the
                    // test through the base class error handler.
                    urlsToNames.Add(((XmlAttribute)node.Attributes["Title"]).Value, sFullUrl);
                }
            }
            #endregion
            #region Select the list
            ListPickerDialog picker = new ListPickerDialog(strCollection.ToArray());
            picker.Title = "Library Picker";
            picker.Instruction = "Select the document library on which to perform the test";
            // Cancelling ends the test before any folder is touched.
            if (picker.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                FireStatus("Test Canceled");
                return;
            }
            sListName = picker.SelectedValue;
            FireStatus("Using List: " + sListName);
            // The view URL is cut back to the library folder: "/Docs/Forms/AllItems.aspx" keeps
            // everything up to and including the slash before "Forms" ("/Docs/"), and a URL with
            // no Forms segment is cut after its last slash; the loop below then removes leading
            // slashes, giving "Docs/".
            sListUrl = urlsToNames[sListName].ToString();

            //Truncate the url to work in the dws service:
            if (sListUrl.IndexOf("/Forms/") >= 0)
                sListUrl = sListUrl.Substring(0, sListUrl.LastIndexOf("/Forms/") + 1);
            else if (sListUrl.IndexOf("/forms/") >= 0)
                sListUrl = sListUrl.Substring(0, sListUrl.LastIndexOf("/forms/") + 1);
            else
                sListUrl = sListUrl.Substring(0, sListUrl.LastIndexOf("/") + 1);
            while(sListUrl.StartsWith("/"))
            {
                sListUrl = sListUrl.Substring( 1 );
            }
            FireStatus("Site Relavtive Url: " + sListUrl);
            #endregion
            #region run the DWS test
            try
            {
                FireStatus("Creating folder with Document Workspace service: " + sListUrl + sFolderName);
                AddReportEntry("Document Workspace service test", sListUrl + sFolderName);
                // The folder path is the library path plus the folder name, for example
                // "Docs/TestFolder".
                string result = services.Dws.CreateFolder(sListUrl + sFolderName);
                
                // A null result and a result containing the text "Error" both count as failure,
                // and neither triggers a delete.
                if (result == null)
                {
                    AddReportEntry("Document Workspace Service Result", "NULL");
                    FireStatus("Folder Creation Failed");
                }
                else
                {
                    AddReportEntry("Document Workspace Service Result", result);
                    if (result.IndexOf("Error") >= 0)
                        FireStatus("Folder Creation Failed");
                    else
                    {
                        FireStatus("Folder Created Successfully");

                        //Deleting the folder that was created
                        FireStatus("Deleting Folder");
                        AddReportEntry("Deleting Folder with Document Workspace service", sListUrl + sFolderName);
                        result = services.Dws.DeleteFolder(sListUrl + sFolderName);
                        if (result == null)
                        {
                            AddReportEntry("Delete Folder with Document Workspace result", "NULL");
                            FireStatus("Failed to delete folder");
                            // The folder may still exist, so later phases switch to a new name,
                            // for example "TestFolder" becomes "TestFolder2".
                            sFolderName += "2";
                            FireStatus("Futher tests will use folder name: " + sFolderName);
                        }
                        else
                        {
                            AddReportEntry("Delete Folder with Document Workspace result", result);
                            if (result.IndexOf("Error") >= 0)
                            {
                                FireStatus("Failed to delete folder");
                                sFolderName += "2";
                                FireStatus("Futher tests will use folder name: " + sFolderName);
                            }
                            else
                            {
                                FireStatus("Folder deleted successfully");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string exMess = GetErrorMessage(ex);
                FireStatus("Document Workspace test failed");
                AddReportEntry("Document Workspace test failed", ex.Message);
            }
            #endregion
            #region Run the RPC test
            try
            {
                FireStatus("Creating Folder with RPC calls: " + sListUrl + sFolderName);
                // The folder path is embedded in the urldirs part of the request, and the request
                // is posted to services.Url with the same credentials as the web service calls.
                string request = "method=create+url%2ddirectories&service_name=&urldirs=[[url=" + sListUrl + sFolderName + ";meta_info=[]]]";
                AddReportEntry("Creating folder with RPC calls", sListUrl + sFolderName);
                string response = RPCRequester.SendRequest(services.Url, request, services.Credentials);
                AddReportEntry("RPC folder creation response", response);
                // A non-null error message from the response is treated as failure; null means
                // success.
                string errorMessage = RPCRequester.GetErrorMessage(response);
                if (errorMessage != null)
                {
                    FireStatus("Folder creation failed");
                }
                else
                {
                    FireStatus("Folder created successfully");

                    FireStatus("Deleting Folder");
                    AddReportEntry("Deleting Folder with RPC calls", sListUrl + sFolderName);
                    // Deletion uses a second request that names the same path in url_list.
                    request = "method=remove+documents&service_name=&url_list=[" + sListUrl + sFolderName + "]";
                    response = RPCRequester.SendRequest(services.Url, request, services.Credentials);
                    AddReportEntry("RPC folder deletion response", response);
                    errorMessage = RPCRequester.GetErrorMessage(response);
                    if (errorMessage != null)
                    {
                        FireStatus("Failed to delete folder");
                        sFolderName += "2";
                        FireStatus("Futher tests will use folder name: " + sFolderName);
                    }
                    else
                    {
                        FireStatus("Folder deleted successfully");
                    }
                }
            }
            catch (Exception ex)
            {
                string exMess = GetErrorMessage(ex);
                FireStatus("RPC Test failed");
                AddReportEntry("RPC Test failed", exMess);
            }
            #endregion
            #region Run the Imaging Service test
            try
            {
                FireStatus("Running Imaging Service Test");

                // Splits the folder name at its last slash: "Sub/TestFolder" gives location "Sub/"
                // and leaf "TestFolder", while "TestFolder" gives location "" and leaf
                // "TestFolder".
                string folderLocation = "";
                string folderTemp = sFolderName;

                //Take off the trailing folder name for the actual location string
                if (folderTemp.LastIndexOf("/") >= 0)
                {
                    folderLocation = folderTemp.Substring(0, folderTemp.LastIndexOf("/") + 1);
                    folderTemp = folderTemp.Substring((folderTemp.LastIndexOf("/") + 1));
                }

                FireStatus("Creating Folder at: " + folderLocation);
                AddReportEntry("Creating Folder using Imaging Service", folderLocation);
                // The imaging service creates the folder under the location with a name of its
                // own, which is why a rename step follows.
                XmlNode newFolderNode = services.Imaging.CreateNewFolder(sListName, folderLocation);
                AddReportEntry("Imaging Service Folder Creation Response", newFolderNode == null?"NULL":newFolderNode.OuterXml);

                // "//@title" searches the whole response, so creation counts as successful only if
                // a title attribute exists anywhere in it.
                if (newFolderNode == null || newFolderNode.SelectSingleNode("//@title") == null)
                {
                    FireStatus("Folder creation failed");
                }
                else
                {
                    FireStatus("Folder created successfully");

                    FireStatus("Renaming folder to correct name");
                    //Get the temp folder name:
                    //This is easier than submitting this as an http request through the web service
                    string newFolderName = "New Folder";
                    XmlNode titleAttNode = newFolderNode.SelectSingleNode("//@title");
                    if (titleAttNode != null) newFolderName = ((XmlAttribute)titleAttNode).Value;
                    //Create the request for response
                    XmlDocument reqDoc = newFolderNode.OwnerDocument;
                    XmlElement request = reqDoc.CreateElement("Request");
                    XmlElement files = reqDoc.CreateElement("files");
                    XmlElement file = reqDoc.CreateElement("file");
                    XmlAttribute oldName = reqDoc.CreateAttribute("filename");
                    oldName.Value = newFolderName;
                    XmlAttribute newName = reqDoc.CreateAttribute("newbasename");
                    newName.Value = folderTemp;
                    file.Attributes.Append(oldName);
                    file.Attributes.Append(newName);
                    files.AppendChild(file);
                    request.AppendChild(files);
                    AddReportEntry("Renaming folder to correct name", folderLocation + "; " + folderTemp + "\n\n" + request.OuterXml);
                    // The request has the shape Request/files/file with filename set to the
                    // server-chosen name and newbasename set to the leaf name.
                    newFolderNode = services.Imaging.Rename(sListName, folderLocation, request);
                    AddReportEntry("Renaming folder result", newFolderNode == null ? "NULL" : newFolderNode.OuterXml);
                    // On a failed rename the folder still carries its server-chosen name, so that
                    // name is used to build the path to remove.
                    if (newFolderNode == null || newFolderNode.OuterXml.IndexOf("Error") >= 0)
                    {
                        FireStatus("Folder renaming failed");
                        string newFolderUrl = sListUrl + folderLocation + newFolderName;
                        FireStatus("Removing Folder using RPC calls: " + newFolderUrl);
                        AddReportEntry("Removing Folder from Imaging Service Test with RPC calls", newFolderUrl);
                        string request2 = "method=remove+documents&service_name=&url_list=[" + newFolderUrl + "]";
                        string response2 = RPCRequester.SendRequest(services.Url, request2, services.Credentials);
                        AddReportEntry("RPC folder deletion response", response2);
                        string error = RPCRequester.GetErrorMessage(response2);
                        if (error != null)
                        {
                            FireStatus("Failed to delete folder");
                            sFolderName += "2";
                            FireStatus("Futher tests will use folder name: " + sFolderName);
                        }
                        else
                        {
                            FireStatus("Folder removed successfully");
                        }
                    }
                    else
                    {
                        FireStatus("Folder renamed successfully");
                        // A location of "/" is dropped so the path does not get a doubled slash:
                        // "Docs/" plus "TestFolder" gives "Docs/TestFolder".
                        string newFolderUrl = sListUrl + (folderLocation == "/"?"":folderLocation) + folderTemp;
                        FireStatus("Removing Folder using RPC calls: " + newFolderUrl);
                        AddReportEntry("Removing Folder from Imaging Service Test with RPC calls", newFolderUrl);
                        string request2 = "method=remove+documents&service_name=&url_list=[" + newFolderUrl + "]";
                        string response2 = RPCRequester.SendRequest(services.Url, request2, services.Credentials);
                        AddReportEntry("RPC folder deletion response", response2);
                        string error = RPCRequester.GetErrorMessage(response2);
                        if (error != null)
                        {
                            FireStatus("Failed to delete folder");
                            sFolderName += "2";
                            FireStatus("Futher tests will use folder name: " + sFolderName);
                        }
                        else
                        {
                            FireStatus("Folder removed successfully");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string exMess = GetErrorMessage(ex);
                FireStatus("Imaging Service test failed");
                AddReportEntry("Imaging Service test failed", exMess);
            }
            #endregion
        }

        /// <summary>
        /// The entered name replaces sFolderName only when the dialog returns OK; the current name
        /// is shown as the starting value.
        /// </summary>
        public override void ConfigureSettings()
        {
            ValueGetterDialog dlg = new ValueGetterDialog();
            dlg.Title = "Doc Lib Folder Test Settings";
            dlg.Instruction = "Enter the folder name that will be used during the test.";
            dlg.Value = sFolderName;
            if (dlg.ShowDialog() == DialogResult.OK)
                sFolderName = dlg.Value;
        }

        public override string Name
        {
            get { return "DocLib Folder Test"; }
        }
    }
}
