/*
 * Lets the user pick one list on the site, then fetches the person-field values of that list's
 * items. It locates the web services, or forces the typed address as the URL, reads the list
 * collection and shows a picker of list titles. It then loads the chosen list's schema, finds its
 * User and UserMulti fields with an XPath query, and builds ViewFields, Query and QueryOptions XML
 * for a single GetListItems call. Each piece of fetched XML is added to the report, and BuildQuery
 * supplies the CAML Where and OrderBy that the Query element wraps.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using WebServiceRequestManager;
using Web_Tester.Utilities;

namespace Web_Tester.Tests {
	public class GetReferencedPrincipalsTest : Test {
		public GetReferencedPrincipalsTest(string webAddress, ICredentials credentials) : base(webAddress, credentials) { }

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
				// If discovery fails, the typed address, minus one trailing slash, becomes the
				// service URL.
				AddReportEntry("Service Url forcibly set", webAddress); if (webAddress.EndsWith("/")) webAddress = webAddress.Substring(0, webAddress.Length - 1);
				services.Url = webAddress;
			}

			FireStatus("Locating lists");
			XmlNode lstColl = services.Lists.GetListCollection();
			AddReportEntry("List Collection Fetched", lstColl.OuterXml);

			List<string> lists = new List<string>();
			foreach(XmlNode node in lstColl.ChildNodes){
				// Only nodes that carry a Title attribute become picker entries.
				if(node.Attributes["Title"] != null) lists.Add(node.Attributes["Title"].Value);
			}

			ListPickerDialog d = new ListPickerDialog(lists.ToArray());

			d.Title = "List Picker";
			d.Instruction = "Select the list on which to perform the test. Note that this test will not work on document libraries.";

			// Any result other than OK ends the test early without raising an error.
			if(d.ShowDialog() != DialogResult.OK){
				FireStatus("Test Canceled");
				return;
			}

			string selectedList = d.SelectedValue;

			FireStatus("Fetching Field Data");
			XmlNode targetList = services.Lists.GetList(selectedList);
			AddReportEntry("Target List XML Fetched", targetList.OuterXml);

			FireStatus("Building Query");
			// The list's ID attribute, not its title, names the list in the GetListItems call.
			string listId = targetList.Attributes["ID"].Value;
			XmlNodeList userFields = RunXPathQuery(targetList, ".//sp:Fields/sp:Field[@Type=\"User\" or @Type=\"UserMulti\"]"); //discover which fields are user fields
			StringBuilder sb = new StringBuilder();
			XmlTextWriter xtw = new XmlTextWriter(new System.IO.StringWriter(sb));

			// Each user field becomes a raw FieldRef inside ViewFields, so only those columns are
			// requested; the text is then parsed into a document because GetListItems takes nodes.
			xtw.WriteStartElement("ViewFields");
			//build the fields bit of the query
			foreach(XmlNode field in userFields) xtw.WriteRaw("<FieldRef Name='" + field.Attributes["Name"].Value + "'/>");

			xtw.WriteEndElement();
			xtw.Flush();

			XmlDocument fields = new XmlDocument();
			fields.LoadXml(sb.ToString());

			sb = new StringBuilder();
			xtw = new XmlTextWriter(new System.IO.StringWriter(sb));
			xtw.WriteStartElement("Query");
			// With no IDs, an empty folder and no FSObjType, this writes a Where that matches ID
			// greater than 0, followed by an OrderBy on ID, so every item comes back sorted by ID.
			xtw.WriteRaw(BuildQuery(null, "", false, null, "ID"));
			xtw.WriteEndElement();
			xtw.Flush();

			XmlDocument query = new XmlDocument();
			query.LoadXml(sb.ToString());

			XmlDocument queryOptions = new XmlDocument();
			queryOptions.LoadXml("<QueryOptions><IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns><DateInUtc>FALSE</DateInUtc><ViewAttributes Scope='RecursiveAll' /><MeetingInstanceID>-2</MeetingInstanceID></QueryOptions>");

			FireStatus("Running Query");
			// The row limit of 5000 is passed as a string, and the view name and web ID are null.
			XmlNode results = services.Lists.GetListItems(listId, null, query.DocumentElement, fields.DocumentElement, "5000", queryOptions.DocumentElement, null);
			AddReportEntry("Query Results", results.OuterXml);
			FireStatus("Test Completed");
		}

		/// <summary>
		/// Runs an XPath query over a copy of the node, with prefixes bound so that queries can
		/// name namespaced elements.
		/// </summary>
		private XmlNodeList RunXPathQuery(XmlNode XmlNodeToQuery, string XPathQuery){
			//need to reload the node in a document because XmlNode has no SelectNodes method.
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(XmlNodeToQuery.OuterXml);

			XmlNamespaceManager nsmanager = new XmlNamespaceManager(doc.NameTable);
			// XPath 1.0 matches unprefixed names only in no namespace, so the sp prefix is what
			// lets the user-field query find the schema's Field elements.
			nsmanager.AddNamespace("sp", "http://schemas.microsoft.com/sharepoint/soap/");
			nsmanager.AddNamespace("z", "#RowsetSchema");
			nsmanager.AddNamespace("y", "http://schemas.microsoft.com/sharepoint/soap/ois/");
			nsmanager.AddNamespace("w", "http://schemas.microsoft.com/WebPart/v2");
			nsmanager.AddNamespace("d", "http://schemas.microsoft.com/sharepoint/soap/directory/");

			return doc.SelectNodes(XPathQuery, nsmanager);
		}

		/// <summary>
		/// Get a Where clause declaration from an array of IDs and optional parent folder
		/// </summary>
		/// <param name="sIDs">Comma separated list of IDs to include</param>
		/// <param name="sParentFolder">Parent folder to search recursively from</param>
		/// <param name="sFSObjType">FSObjType field equal-to value</param>
		/// <returns>Where clause declaration that can be used in a Query</returns>
		public static string BuildQuery(string sIDs, string sParentFolder, bool bRecursive, string sFSObjType, string sOrderByField)
		{
			// Leading slashes are trimmed from the folder; a folder that is empty after trimming
			// adds no folder clause.
			if(sParentFolder != null) sParentFolder = sParentFolder.TrimStart(new char[] { '/' });

			StringBuilder WhereBuilder = new StringBuilder();
			XmlTextWriter xtw = new XmlTextWriter(new System.IO.StringWriter(WhereBuilder));

			bool bIDs = (sIDs != null && sIDs.Length > 0)	? true : false;
			bool bParentFolder = (sParentFolder != null && sParentFolder.Length > 0)	? true : false;
			bool bFSOT = (sFSObjType != null && sFSObjType.Length > 0)	? true : false;;

			// Each optional filter opens an And before the ID part and closes it after writing its
			// own clause, so the folder And wraps the FSObjType And, which in turn wraps the ID
			// filter.
			xtw.WriteStartElement("Where");

			//And needed by both CAML and Folders
			if(bParentFolder)
				xtw.WriteStartElement("And");
			if (bFSOT)
				xtw.WriteStartElement("And");

			if(bIDs){
				string[] idParts = sIDs.Split(new char[]{','});

				// For n IDs, n-1 Or elements are opened first, and one is closed after each ID
				// from the second on, giving a left-nested tree: "1,2,3" yields Or(Or(Eq 1, Eq 2),
				// Eq 3).
				int numOrsInXml = idParts.Length - 1;
				for (int i=1;i<idParts.Length; i++ ) 
				{
					xtw.WriteStartElement("Or");
				}

				bool addedOne = false;
				foreach(string id in idParts)
				{
					xtw.WriteStartElement("Eq");
					xtw.WriteStartElement("FieldRef");
					xtw.WriteAttributeString("Name", "ID");
					xtw.WriteEndElement();
					xtw.WriteStartElement("Value");
					xtw.WriteAttributeString("Type", "Counter");
					xtw.WriteValue(id);
					xtw.WriteEndElement();
					xtw.WriteEndElement();
					if(addedOne && numOrsInXml > 0) 
					{
						xtw.WriteEndElement();
						numOrsInXml = numOrsInXml - 1;
					}
					addedOne = true;
				}
			}								
			else
			{ //No ID filter, so list all items (>0) 
				xtw.WriteStartElement("Gt");
				xtw.WriteStartElement("FieldRef");
				xtw.WriteAttributeString("Name", "ID");
				xtw.WriteEndElement();
				xtw.WriteStartElement("Value");
				xtw.WriteAttributeString("Type", "Counter");
				xtw.WriteValue("0");
				xtw.WriteEndElement();
				xtw.WriteEndElement();
			}							
			if(bFSOT)
			{
				xtw.WriteStartElement("Eq");
				xtw.WriteStartElement("FieldRef");
				xtw.WriteAttributeString("Name", "FSObjType");
				xtw.WriteEndElement();		
				xtw.WriteStartElement("Value");
				xtw.WriteAttributeString("Type", "Counter");
				xtw.WriteValue(sFSObjType);
				xtw.WriteEndElement();
				xtw.WriteEndElement();
				// This extra close ends the And that was opened for FSObjType.
				xtw.WriteEndElement();

			}

			//If we have a folder we append to CAML
			if(bParentFolder)
			{      
				// A recursive search matches FileDirRef by prefix with BeginsWith; otherwise the
				// folder must match exactly.
				if(bRecursive) 
				{
					xtw.WriteStartElement("BeginsWith");
				}
				else 
				{
					xtw.WriteStartElement("Eq");
				}
				xtw.WriteStartElement("FieldRef");
				xtw.WriteAttributeString("Name", "FileDirRef");
				xtw.WriteEndElement();		
				xtw.WriteStartElement("Value");
				xtw.WriteAttributeString("Type", "Text");
				xtw.WriteValue(sParentFolder);
				xtw.WriteEndElement();
				xtw.WriteEndElement();
				xtw.WriteEndElement();
			}
			
			xtw.WriteEndElement();

			// OrderBy is appended after the closed Where, so the result is two sibling elements
			// and needs a wrapping element, as the Query element in RunTest provides.
			if (sOrderByField != null && sOrderByField != "")
				WhereBuilder.Append("<OrderBy><FieldRef Ascending = 'TRUE' Name = '" + sOrderByField + "' /></OrderBy>");

			return WhereBuilder.ToString();
		}

		public override string Name {
			get { return "Get Referenced Principals Test"; }
		}
	}
}
