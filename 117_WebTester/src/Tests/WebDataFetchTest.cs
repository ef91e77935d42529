/*
 * Probes a site by running a fixed series of fetches against its web services and its form-encoded
 * RPC endpoint, reporting progress through FireStatus and results through AddReportEntry. RunTest
 * first locates the services through WebServiceManager; if that throws, it falls back to the given
 * address with one trailing slash removed. Each later step runs inside its own try/catch, so an
 * exception is reported with its source and stack trace and the next step still runs.
 * TestGetMetaData fills the shared metadata fields, which the template, access-right and
 * content-type steps then read, so the call order in RunTest matters.
 */
using System;
using System.Net;
using WebServiceRequestManager;

namespace Web_Tester.Tests
{
	/// <summary>
	/// One test run; the base Test class gets the address and credentials through the constructor
	/// and later hands them to RunTest.
	/// </summary>
	public class WebDataFetchTest : Test
	{			
		/// <summary>
		/// Created in RunTest and then used by every sub-test for its Url, its Credentials and the
		/// typed service proxies.
		/// </summary>
		private WebServiceManager services;

		/// <summary>
		/// Written by TestGetMetaData as an out argument and read afterwards by TestGetTemplates,
		/// TestGetAccessTypes and TestGetContentTypes.
		/// </summary>
		private WebServiceRequestManager.SiteDataService._sWebMetadata metadata;
		/// <summary>
		/// These out results of GetWeb are only checked for null when the metadata report is built.
		/// </summary>
		private WebServiceRequestManager.SiteDataService._sWebWithTime[] timedata;
		private WebServiceRequestManager.SiteDataService._sListWithTime[] listtime;
		private WebServiceRequestManager.SiteDataService._sFPUrl[] fpurl;
		private string roles;
		private string[] roleUsers;
		private string[] roleGroups;

		/// <summary>
		/// No work of its own; all setup happens in RunTest.
		/// </summary>
		public WebDataFetchTest(string sWebAddress, ICredentials credentials):base(sWebAddress, credentials)
		{

		}

		/// <summary>
		/// Steps run in a fixed order, each wrapped so that a thrown exception becomes a status
		/// line plus a report entry, and the run goes on to the next step.
		/// </summary>
		protected override void RunTest(string webAddress, ICredentials credentials)
		{
			////////////////////////////////
			//Identify Web Services
			////////////////////////////////
			FireStatus("Finding Web Services");
			try
			{
				// Credentials are set before FindWebServices so that the discovery requests
				// already carry them.
				services = new WebServiceManager();
				services.Credentials = credentials;
				services.FindWebServices(webAddress);
				FireStatus("Found Web Services at: " + services.Url);
			}
			catch(Exception ex)
			{
				// A discovery failure does not end the run; it is reported, and the raw address is
				// used in place of a found URL.
				FireStatus("Failed to find web services: " + GetErrorMessage(ex));

				//Report error
				AddReportEntry("Failed to find web services", GetErrorMessage(ex));

				//Forcibly set the web service URL - We can then use un-supported webservices
				FireStatus("Forcibly setting web service url to: " + webAddress);
				AddReportEntry("Service Url forcibly set", webAddress);

				if(webAddress.EndsWith("/"))
					webAddress = webAddress.Substring(0, webAddress.Length-1);

				services.Url = webAddress;
			}


			////////////////////////////////
			//Fetch nav bar
			////////////////////////////////			
			//Must not cause error, catch and wait
			try
			{
				// The wrapper here and below makes the step's failure non-fatal; the error text,
				// Source and StackTrace go into one report entry, separated by blank lines.
				NavBarFetchTest();
			}
			catch(Exception ex)
			{
				string error = GetErrorMessage(ex);
				FireStatus("Error: " + error);
				AddReportEntry("An Error Occured", error + "\n\n" + ex.Source + "\n\n" + ex.StackTrace);
			}


			////////////////////////////////
			//Fetch Properties
			////////////////////////////////	
			//Must not cause error, catch and wait
			try
			{
				TestPropertyFetch();
			}
			catch(Exception ex)
			{
				string error = GetErrorMessage(ex);
				FireStatus("Error: " + error);
				AddReportEntry("An Error Occured", error + "\n\n" + ex.Source + "\n\n" + ex.StackTrace);
			}


			////////////////////////////////
			//Check Publishing folder
			////////////////////////////////	
			//Must not cause error, catch and wait
			try
			{
				TestPublishingFolderCheck();
			}
			catch(Exception ex)
			{
				string error = GetErrorMessage(ex);
				FireStatus("Error: " + error);
				AddReportEntry("An Error Occured", error + "\n\n" + ex.Source + "\n\n" + ex.StackTrace);
			}


			////////////////////////////////
			//Get MetaData
			////////////////////////////////	
			//Must not cause error, catch and wait
			try
			{
				// This step has to come before the template, access-right and content-type steps,
				// because they read the metadata it stores.
				TestGetMetaData();
			}
			catch(Exception ex)
			{
				string error = GetErrorMessage(ex);
				FireStatus("Error: " + error);
				AddReportEntry("An Error Occured", error + "\n\n" + ex.Source + "\n\n" + ex.StackTrace);
			}


			////////////////////////////////
			//Get Templates
			////////////////////////////////	
			//Must not cause error, catch and wait
			try
			{
				TestGetTemplates();
			}
			catch(Exception ex)
			{
				string error = GetErrorMessage(ex);
				FireStatus("Error: " + error);
				AddReportEntry("An Error Occured", error + "\n\n" + ex.Source + "\n\n" + ex.StackTrace);
			}


			////////////////////////////////
			//Get Lists
			////////////////////////////////	
			//Must not cause error, catch and wait
			try
			{
				TestFetchLists();
			}
			catch(Exception ex)
			{
				string error = GetErrorMessage(ex);
				FireStatus("Error: " + error);
				AddReportEntry("An Error Occured", error + "\n\n" + ex.Source + "\n\n" + ex.StackTrace);
			}


			////////////////////////////////
			//Get List Templates
			////////////////////////////////	
			//Must not cause error, catch and wait
			try
			{
				TestFetchListTemplates();
			}
			catch(Exception ex)
			{
				string error = GetErrorMessage(ex);
				FireStatus("Error: " + error);
				AddReportEntry("An Error Occured", error + "\n\n" + ex.Source + "\n\n" + ex.StackTrace);
			}


			////////////////////////////////
			//Get SubWebs
			////////////////////////////////	
			//Must not cause error, catch and wait
			try
			{
				TestFetchSubWebs();
			}
			catch(Exception ex)
			{
				string error = GetErrorMessage(ex);
				FireStatus("Error: " + error);
				AddReportEntry("An Error Occured", error + "\n\n" + ex.Source + "\n\n" + ex.StackTrace);
			}


			////////////////////////////////
			//Get Access Rights
			////////////////////////////////	
			//Must not cause error, catch and wait
			try
			{
				TestGetAccessTypes();
			}
			catch(Exception ex)
			{
				string error = GetErrorMessage(ex);
				FireStatus("Error: " + error);
				AddReportEntry("An Error Occured", error + "\n\n" + ex.Source + "\n\n" + ex.StackTrace);
			}


			////////////////////////////////
			//Get Content Types
			////////////////////////////////	
			//Must not cause error, catch and wait
			try
			{
				TestGetContentTypes();
			}
			catch(Exception ex)
			{
				string error = GetErrorMessage(ex);
				FireStatus("Error: " + error);
				AddReportEntry("An Error Occured", error + "\n\n" + ex.Source + "\n\n" + ex.StackTrace);
			}


			////////////////////////////////
			//Check Default Page
			////////////////////////////////	
			//Must not cause error, catch and wait
			try
			{
				TestDetectDefaultPage();
			}
			catch(Exception ex)
			{
				string error = GetErrorMessage(ex);
				FireStatus("Error: " + error);
				AddReportEntry("An Error Occured", error + "\n\n" + ex.Source + "\n\n" + ex.StackTrace);
			}
		}

		private void NavBarFetchTest()
		{
			// Form-encoded request body where "+" stands for a space; levels=-1 and
			// includeHead=true are passed through as is to the RPC call.
			string data = "method=get+web+struct&service_name=&eidHead=0&levels=-1&includeHead=true";
			FireStatus("Fetching Nav Bar");
			AddReportEntry("Testing Nav Bar (Fetching Web Struct)", services.Url);
			// The raw response text is written to the report before it is checked, so a failed
			// call still leaves its body in the report.
			string result = RPCRequester.SendRequest(services.Url, data, services.Credentials);	
			AddReportEntry("Response", result);

			// A non-null message from GetErrorMessage is treated as failure: the step reports it
			// through FireStatus and returns without the success status.
			string errMsg = RPCRequester.GetErrorMessage(result);
			if(errMsg != null)
			{
				FireStatus("Failed to fetch Nav Bar: " + errMsg);
				return;
			}
			FireStatus("Nav Bar fetched successfully");
		}

		private void TestPropertyFetch()
		{
			// Carries only the method name, with no extra parameters; the result is handled the
			// same way as the nav bar request.
			string data = "method=open+service";
			FireStatus("Fetching Properties");
			AddReportEntry("Testing Property Fetching (Opening Service)", "");
			string result = RPCRequester.SendRequest(services.Url, data, services.Credentials);	
			AddReportEntry("Response", result);

			string errMsg = RPCRequester.GetErrorMessage(result);
			if(errMsg != null)
			{
				FireStatus("Failed to fetch Properties: " + errMsg);
				return;
			}
			FireStatus("Properties fetched successfully");
		}

		private void TestPublishingFolderCheck()
		{
			// Asks only for folders (listFolders=true, every other list flag false), with an empty
			// initialUrl, and without recursion.
			string data = "method=list+documents&service_name=&listHiddenDocs=false&listExplorerDocs=false&listRecurse=false"+
				"&listFiles=false&listFolders=true&listLinkInfo=false&listIncludeParent=false&listDerived=false&listBorders=false&listChildWebs=false&listThickets=false&initialUrl=";
			FireStatus("Checking publishing folder fetch");
			AddReportEntry("Checking publishing folder fetch (Listing Documents)", services.Url);
			string result = RPCRequester.SendRequest(services.Url, data, services.Credentials);	
			AddReportEntry("Response", result);

			string errMsg = RPCRequester.GetErrorMessage(result);
			if(errMsg != null)
			{
				FireStatus("Failed to check publishing folder: " + errMsg);
				return;
			}
			FireStatus("Publishing folder checked successfully");
		}

		private void TestGetMetaData()
		{
			FireStatus("Fetching Meta-Data");
			AddReportEntry("Fetching Meta-Data", "");
			// All seven results come back through out parameters and are stored in fields, so the
			// steps that run after this one can read them.
			services.SiteData.GetWeb(out metadata, out timedata, out listtime, out fpurl,
				out roles, out roleUsers, out roleGroups);
			FireStatus("Meta-Data fetched successfully");

			// The report lists only the outputs that came back null, one per line; if all are set,
			// the entry's text is empty.
			string args = "";
			if(metadata == null)
				args += "_sWebMetadata: null\n";
			if(timedata == null)
				args += "_sWebWithTime[]: null\n";
			if(listtime == null)
				args += "_sListWithTime[]: null\n";
			if(fpurl == null)
				args += "_sFPUrl[]: null\n";
			if(roles == null)
				args += "roles: null\n";
			if(roleUsers == null)
				args += "roleUsers: null\n";
			if(roleGroups == null)
				args += "roleGroups: null\n";

			AddReportEntry("Meta-Data fetch succeeded", args);
		}

		private void TestGetTemplates()
		{
			FireStatus("Fetching Templates");
			// Reads metadata.Language from the earlier GetWeb call; an exception here is caught
			// and reported by RunTest.
			AddReportEntry("Fetching Templates", metadata.Language.ToString());
			WebServiceRequestManager.SitesService.Template[] templates;
			services.Sites.GetSiteTemplates(metadata.Language, out templates);
			FireStatus("Templates fetched successfully");

			string args = "";
			// Each template becomes one line of ID, Title and IsCustom separated by "|", e.g.
			// "1|Team Site|False".
			for(int i=0; i<templates.Length; i++)
				args += templates[i].ID + "|" + templates[i].Title + "|" + templates[i].IsCustom + "\n";
			AddReportEntry("Template fetch succeeded", args);
		}

		private void TestFetchLists()
		{
			FireStatus("Fetching Lists");
			AddReportEntry("Fetching Lists", "");
			// The XML node returned is written to the report whole through OuterXml, with no
			// parsing.
			System.Xml.XmlNode result = services.Lists.GetListCollection();
			FireStatus("Lists fetched successfully");
			AddReportEntry("Lists fetch succeeded", result.OuterXml);
		}

		private void TestFetchListTemplates()
		{
			FireStatus("Fetching List Templates");
			AddReportEntry("Fetching List Templates", "");
			System.Xml.XmlNode result = services.Webs.GetListTemplates();
			FireStatus("List Templates fetched successfully");
			AddReportEntry("List template fetch succeeded", result.OuterXml);
		}

		private void TestFetchSubWebs()
		{
			FireStatus("Fetching SubWebs");
			AddReportEntry("Fetching SubWebs", "");
			System.Xml.XmlNode result = services.Webs.GetWebCollection();
			FireStatus("SubWebs fetched successfully");
			AddReportEntry("SubWeb fetch succeeded", result.OuterXml);
		}

		private void TestGetAccessTypes()
		{
			FireStatus("Fetching Access Rights");
			AddReportEntry("Fetching Access Rights", metadata.Title);
			// Queries permissions for the web by its metadata Title with the type "Web", so it
			// depends on TestGetMetaData having run.
			System.Xml.XmlNode result = services.Permissions.GetPermissionCollection(metadata.Title, "Web");
			FireStatus("Access Rights fetched successfully");
			AddReportEntry("Access Right fetch succeeded", result.OuterXml);
		}

		private void TestGetContentTypes()
		{
			FireStatus("Fetching Content Types");
			// Unlike the other metadata readers, this step checks for null and writes an empty
			// string, because the Title is used here only as report text.
			AddReportEntry("Fetching Content Types", (metadata == null) ? "" : metadata.Title);
			System.Xml.XmlNode result = services.Webs.GetContentTypes();
			FireStatus("Content Types fetched successfully");
			AddReportEntry("Content Type fetch succeeded", result.OuterXml);
		}

		private void TestDetectDefaultPage()
		{
			FireStatus("Detecting if default.aspx is on the site root");
			string url = services.Url;
			url = url + ((url.EndsWith("/"))?"":"/") + "default.aspx"; 

			// The page URL is placed inside square brackets as the single entry of url_list, while
			// the request itself still goes to services.Url.
			string data = "method=getDocsMetaInfo&url_list=["+url+"]";
			AddReportEntry("Default.aspx fetch url", url);
			string result = RPCRequester.SendRequest(services.Url, data, services.Credentials);	
			AddReportEntry("Default.aspx fetching results", result);

			string errMsg = RPCRequester.GetErrorMessage(result);
			if(errMsg != null)
			{
				FireStatus("Failed to detect default page: " + errMsg);
				return;
			}
			FireStatus("Default.aspx detected successfully");
		}

		/// <summary>
		/// Display name that identifies this test.
		/// </summary>
		public override string Name
		{
			get { return "Web Data Fetch"; }
		}
	}
}
