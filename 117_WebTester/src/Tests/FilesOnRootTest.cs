/*
 * Checks that the site root can be listed. It locates the web services for the address, or falls
 * back to the address itself as the service URL. It then sends one RPC request that lists the
 * documents at the root, records the raw response in the report, and throws if the response
 * carries an error.
 */
using System;
using System.Net;

namespace Web_Tester.Tests {
	class FilesOnRootTest : Test {
		public FilesOnRootTest(string sWebAddress, ICredentials credentials) : base(sWebAddress, credentials) {
		}

		WebServiceRequestManager.WebServiceManager services;

		protected override void RunTest(string webAddress, ICredentials credentials) {
			FireStatus("Finding Web Services");
			try {
				services = new WebServiceRequestManager.WebServiceManager();
				services.Credentials = credentials;
				services.FindWebServices(webAddress);
				FireStatus("Found Web Services at: " + services.Url);
			} catch (Exception ex) {
				FireStatus("Failed to find web services: " + GetErrorMessage(ex));
				AddReportEntry("Failed to find web services", GetErrorMessage(ex));
				FireStatus("Forcibly setting web service url to: " + webAddress);
				AddReportEntry("Service Url forcibly set", webAddress); if (webAddress.EndsWith("/")) webAddress = webAddress.Substring(0, webAddress.Length - 1);
				services.Url = webAddress;
			}

			FireStatus("Fetching list of files on site root...");
			// Hidden documents are requested and every other listing option is switched off, with
			// an empty initialUrl.
			string target = "method=list+documents&service_name=&listHiddenDocs=true&listExplorerDocs=false&listRecurse=false&listFiles=false&listFolders=false&listLinkInfo=false&listIncludeParent=false&listDerived=false&listBorders=false&listChildWebs=false&listThickets=false&initialUrl=";
			string response = WebServiceRequestManager.RPCRequester.SendRequest(services, target);
			// The response is recorded before the error check so that a failed response still
			// reaches the report.
			AddReportEntry("File On Site Root Fetch", response);
			string err = WebServiceRequestManager.RPCRequester.GetErrorMessage(response);
			if (err != null) throw new Exception(err);

			FireStatus("Files fetched successfully");
		}

		public override string Name {
			get { return "Files On Root Test"; }
		}
	}
}
