/*
 * Answers the migration-expert report requests by querying the SharePoint content database
 * directly with ADO.NET and returning each result as an XML string. Each public method opens its
 * own SqlConnection from ConnectionString and builds SQL, using parameters for values and string
 * concatenation for optional clauses. It fills DataTables and writes one element per row with an
 * XmlTextWriter over a StringWriter. The scope comes from SiteID, WebID and ServerRelativeUrl. The
 * external content type methods return empty collection elements without touching the database.
 * SearchForDocument escapes the search term, picks one of three search routines by SharePoint
 * version and portal flag, and opens and closes the root element around whatever that routine
 * writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using Brabefen;
using Brabefen.Actions;
using Brabefen.DataStructures.Generic;
using Brabefen.ListUtils;
using Brabefen.Rules;
using Brabefen.Utilities;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Adapters.Compare;
using Brabefen.SharePoint.Adapters.Databound;
using Brabefen.SharePoint.Adapters.Ex;
using Brabefen.SharePoint.Adapters.Expert;
using Brabefen.SharePoint.Adapters.Expert.Queries;
using Brabefen.SharePoint.Adapters.Expert.Reports;
using Brabefen.SharePoint.Adapters.Expert.Reports.ActionInfo;
using Brabefen.SharePoint.Adapters.Expert.Reports.DataContainers;
using Brabefen.SharePoint.Adapters.Metabase;
using Brabefen.SharePoint.Adapters.Metabase.Essentials;
using Brabefen.SharePoint.Adapters.Metabase.SPServices.GetListItems;
using Brabefen.SharePoint.Adapters.Transformers;
using Brabefen.SharePoint.Adapters.Rights;
using Brabefen.SharePoint.Adapters.Search;
using Brabefen.SharePoint.Adapters.VS;
using Brabefen.SharePoint.Adapters.VS.SPObjectModelWrappers;



namespace Brabefen.SharePoint.Adapters.DB
{
	/// <summary>
	/// Represents an adapter to a SharePoint 2003 or 2007 database.
	/// </summary>

	[AdapterSupports(
		AdapterSupportedFlags.ReadData |
		AdapterSupportedFlags.Copy |
		AdapterSupportedFlags.Delete
		)]
	[AdapterShortName("DB")]
	[AdapterDisplayName("SharePoint Database")]
	public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader,
		Brabefen.SharePoint.Adapters.IDB2013CheckOverride, ISharePointAdapterCommand, Brabefen.SharePoint.Adapters.Expert.IMigrationExpertReports
	{

		#region Constants

		private const int SHAREPOINT_VERSION_ID_INCREMENT_VALUE = 512;
		/// <summary>
		/// Format template for a correlated subquery against alias u, where {0} is the column to
		/// read and {1} the row ordinal. It reads the value from the sibling AllUserData row with
		/// the same list, item, version and current flag but a different ordinal.
		/// </summary>
		private const string ROW_ORDINAL_SELECTION = "(SELECT {0} FROM AllUserData u2 WHERE u2.tp_RowOrdinal='{1}' AND u.tp_Version = u2.tp_Version AND u.tp_ListID=u2.tp_ListId AND u.tp_ID=u2.tp_ID AND u.tp_IsCurrent = u2.tp_IsCurrent)";
		private const string RECENT_QUICK_LAUNCH_ID = "1033";

		public const string BASE_TEMPLATE_FILE_LOCATION = "Brabefen.SharePoint.Adapters.DB.Template";

		private const string METAINFO_OWNERKEY = "vti_associateownergroup:SW|";
		private const string METAINFO_MEMBERKEY = "vti_associatemembergroup:SW|";
		private const string METAINFO_VISITORKEY = "vti_associatevisitorgroup:SW|";
		private const string METAINFO_AGROUPSKEY = "vti_associategroups:SW|";

		#endregion

		#region Fields

		private string m_sCustomTemplateLocation;
		private Boolean m_bFindTemplatesLocally = false;

		private string m_sServer;
		private string m_sDatabase;

		private string m_sWebID;
		private string m_sSiteID;

		private string m_sServerRelativeUrl;
	    private string m_sAdapterIdentity;
		private string m_sConnectionString = null;
		private IEnumerable m_visitedServers;
		private string m_sHostHeader;

		private string m_sLinkName;
		private Boolean m_bConnectedToSPS2003DB;
		private bool m_bConnectedToSPS2003DBChecked = false;
		private string m_sqlServerVersion = null;
	  
		private int? _locale;

		private TimeZoneInformation m_timeZone;
		private Dictionary <string, string> m_userMap = null;

		private XmlNode m_webPartTypes;

		private XmlNode m_WebPartTypesInGallery;

		private string m_sCurrentWebTemplate = null;

		private object m_utcDateOffset = null;
		private object m_iDatabaseVersion = null;
		#endregion

#region IMigrationExpertReports Members
		/// <summary>
		/// Always returns an empty SPExternalContentTypeCollection element without any database
		/// query.
		/// </summary>
		public string GetExternalContentTypes()
		{
            System.IO.StringWriter oStringWriter = new System.IO.StringWriter();

            System.Xml.XmlTextWriter oXmlTextWriter = new System.Xml.XmlTextWriter(oStringWriter);
            oXmlTextWriter.WriteStartElement("SPExternalContentTypeCollection");
            oXmlTextWriter.WriteEndElement();

			return oStringWriter.ToString();
		}

		/// <summary>
		/// The arguments are ignored, and the result is always an empty SPExternalItemCollection
		/// element.
		/// </summary>
		public string GetExternalItems(string sExtContentTypeNamespace, string sExtContentTypeName, string sExternalContentTypeOperationName, string listID)
		{
            System.IO.StringWriter oStringWriter = new System.IO.StringWriter();

            System.Xml.XmlTextWriter oXmlTextWriter = new System.Xml.XmlTextWriter(oStringWriter);
			oXmlTextWriter.WriteStartElement("SPExternalItemCollection");
			oXmlTextWriter.WriteEndElement();

			return oStringWriter.ToString();
		}

		/// <summary>
		/// The arguments are ignored, and the result is always an empty
		/// SPExternalContentTypeOperationCollection element.
		/// </summary>
		public string GetExternalContentTypeOperations(string sExternalContentTypeNamespace, string sExternalContentTypeName)
		{
            System.IO.StringWriter oStringWriter = new System.IO.StringWriter();

            System.Xml.XmlTextWriter oXmlTextWriter = new System.Xml.XmlTextWriter(oStringWriter);
			oXmlTextWriter.WriteStartElement("SPExternalContentTypeOperationCollection");
			oXmlTextWriter.WriteEndElement();

			return oStringWriter.ToString();
		}

		/// <summary>
		/// Lists the URLs that alerts in the current web and its subwebs point at, as
		/// UniqueValueLocation elements. Rows from both immediate and scheduled subscriptions are
		/// included, and duplicate URLs are not merged.
		/// </summary>
		public string FindAlerts()
		{
            StringBuilder oSB = new StringBuilder();
            XmlTextWriter oXmlTextWriter = new XmlTextWriter(new StringWriter(oSB));

			using (SqlConnection oSqlConnection = new SqlConnection(ConnectionString))
			{
				oSqlConnection.Open();
				oXmlTextWriter.WriteStartElement("UniqueValueLocations");

                // setting Last Change attribute
                oXmlTextWriter.WriteAttributeString("LastChange", Utils.FormatDate(DateTime.Now));

                // The {0} placeholder takes the subscription table name. An alert without ItemId
                // is resolved to the URL of its list's root folder; one with ItemId is resolved to
                // the current version of that document-library row. Webs are matched by FullUrl
                // prefix, so every subweb of the current web is included. Alerts with UserId 0 are
                // excluded.
                string sQuery = "Select (case when A.ItemId is null\n        then (Select (d.DirName + '/' + d.LeafName) from Docs d join Lists l on (d.WebId = l.tp_WebId and d.ListId = l.tp_Id and d.Id=l.tp_RootFolder) where (d.SiteId = A.SiteId and d.WebId=A.WebId and d.ListId=A.ListID and d.DocLibRowId is null))\n        else (Select (d.DirName + '/' + d.LeafName) from Docs d where (d.SiteId = A.SiteId and d.WebId=A.WebId and d.ListId=a.ListID and d.DoclibRowId=A.ItemId and d.IsCurrentVersion=1)) end) " +
                        "        as [ScopeUrl] " +
                        "from {0} A where A.SiteId=@SiteId and A.UserId <> 0 " +
						"and A.WebId in (select Id from Webs where FullUrl like ((Select FullUrl from Webs where Id=@WebId and SiteId=@SiteId) + '%'))";

                // Both Fill calls load into this one table, and with no primary key the second
                // call appends its rows rather than merging them. If the scope subquery finds no
                // Docs row, ScopeUrl is DBNull, and that yields an empty Url attribute.
                DataTable dt = new DataTable();
                using (SqlCommand sqlCommand = GetSqlCommand(string.Format(sQuery, "ImmedSubscriptions"), oSqlConnection))
                {
                    sqlCommand.Parameters.Add(new SqlParameter("SiteId", SiteID));
					sqlCommand.Parameters.Add(new SqlParameter("WebId", WebID));
                    using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                        sqlDataAdapter.Fill(dt);
                }

                using (SqlCommand sqlCommand = GetSqlCommand(string.Format(sQuery, "SchedSubscriptions"), oSqlConnection))
                {
                    sqlCommand.Parameters.Add(new SqlParameter("SiteId", SiteID));
					sqlCommand.Parameters.Add(new SqlParameter("WebId", WebID));
                    using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                        sqlDataAdapter.Fill(dt);
                }

                foreach (DataRow dr in dt.Rows)
                {
                    oXmlTextWriter.WriteStartElement("UniqueValueLocation");
                    oXmlTextWriter.WriteAttributeString("Url", dr["ScopeUrl"].ToString());
                    oXmlTextWriter.WriteEndElement();
                }
				oXmlTextWriter.WriteEndElement();

				oSqlConnection.Close();
			}

			return oSB.ToString();
		}

        /// <summary>
        /// Returns the scope URLs of permission entries under this adapter's URL, stamped with the
        /// site's last security change. For SharePoint 2003 it returns an empty string before
        /// opening any connection.
        /// </summary>
        public string FindUniquePermissions()
        {
            StringBuilder oSB = new StringBuilder();
            XmlTextWriter oXmlTextWriter = new XmlTextWriter(new StringWriter(oSB));
			if(this.SharePointVersion.IsSharePoint2003)
				return "";
			using (SqlConnection oSqlConnection = new SqlConnection(ConnectionString))
			{
				oSqlConnection.Open();
				oXmlTextWriter.WriteStartElement("UniqueValueLocations");

				// setting Last Change attribute
				string sLQuery = "Select LastSecurityChange from Sites where Id=@SiteId";
				using(SqlCommand sqlCommand = GetSqlCommand(sLQuery, oSqlConnection))
				{
					sqlCommand.Parameters.Add(new SqlParameter("SiteId", SiteID));
					// The value is cast straight to DateTime and converted with
					// MakeTrueUTCDateTime before formatting.
					object lastChange = sqlCommand.ExecuteScalar();
					oXmlTextWriter.WriteAttributeString("LastChange", Utils.FormatDate(Utils.MakeTrueUTCDateTime((DateTime)lastChange)));
				}


				string sQuery = "Select ScopeUrl from Perms where SiteId=@SiteId and ScopeUrl LIKE @DirName";

				DataTable dt = new DataTable();
				using (SqlCommand sqlCommand = GetSqlCommand(sQuery, oSqlConnection))
				{
					sqlCommand.Parameters.Add(new SqlParameter("SiteId", SiteID));
					// Prefix match on the URL without its leading slash. For example, /sites/hr
					// becomes sites/hr%, which matches sites/hr and sites/hr/team.
					sqlCommand.Parameters.Add(new SqlParameter("DirName", ServerRelativeUrl.TrimStart(new char[] { '/' }) + "%"));
					using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
						sqlDataAdapter.Fill(dt);
				}

				foreach (DataRow dr in dt.Rows)
				{
					oXmlTextWriter.WriteStartElement("UniqueValueLocation");
					oXmlTextWriter.WriteAttributeString("Url", dr["ScopeUrl"].ToString());
					oXmlTextWriter.WriteEndElement();
				}

				oXmlTextWriter.WriteEndElement();

				oSqlConnection.Close();

				return oSB.ToString();
			}
        }

        /// <summary>
        /// Counts documents modified after pivotDate within the scope, and sums their sizes. The
        /// scope can be narrowed to one list (sListId) and one item (iItemID greater than 0). The
        /// counts are returned as the attributes of a single ChurnAnalysis element.
        /// </summary>
        public string AnalyzeChurn(DateTime pivotDate, string sListId, int iItemID, Boolean bRecursive)
        {
            StringBuilder oSB = new StringBuilder();
            XmlTextWriter oXmlTextWriter = new XmlTextWriter(new StringWriter(oSB));

            // The connection is never opened explicitly; SqlDataAdapter.Fill opens a closed
            // connection and closes it again afterwards.
            using (SqlConnection oSqlConnection = new SqlConnection(ConnectionString))
            {
				string sWhereClause = "";
				// By default there is a single directory pattern, the web URL without its leading
				// slash, bound as @DirName0.
				List<string> dirNames = new System.Collections.Generic.List<string>() { ServerRelativeUrl.TrimStart(new char[] { '/' })};

				
				// A recursive request on a 2003 portal follows the area hierarchy, not URL
				// nesting. The current web's category IDPath is looked up, and then every web
				// whose category path starts with it is taken.
				if( SharePointVersion.IsSharePoint2003 && IsPortal && bRecursive)
				{
					using(DataTable dtPath = new DataTable("Path"))
					using(SqlCommand sqlCommand = GetSqlCommand(
										"Declare @IDPath nvarchar(1254)\n" +
										"Select @IDPath = IDPath from ((Webs w JOIN CatDef cd ON  ('*' + w.FullUrl) = cd.webUrl) JOIN CatPath cp ON (cd.CatID = cp.CatID)) where w.Id=@WebId\n" +
										"Select cp.IDPath, cp.Path, cd.WebUrl, w.Id, w.FullUrl from  ((Webs w JOIN CatDef cd ON  ('*' + w.FullUrl) = cd.webUrl) JOIN CatPath cp ON (cd.CatID = cp.CatID)) where cp.IDPath Like (@IDPath + '%') order by cp.IDPath", 
										oSqlConnection))
					using(SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
					{
						sqlCommand.Parameters.Add(new SqlParameter("WebId", WebID));
						sqlDataAdapter.Fill(dtPath);

						if (dtPath.Rows.Count > 0)
						{
							StringBuilder oPaths = new StringBuilder();
							dirNames = new List<string>();
							foreach (DataRow row in dtPath.Rows)
							{
								if (oPaths.Length > 0)
									oPaths.Append(" OR ");
								// The parameter index is dirNames.Count before the Add, so clause
								// N and list entry N stay paired. With three rows this gives
								// "d.DirName LIKE @DirName0 OR ... @DirName2", with three values
								// each ending in /%.
								oPaths.Append("d.DirName LIKE @DirName" + dirNames.Count);

								dirNames.Add(row["FullUrl"].ToString()+ "/%");
							}
							sWhereClause = " and (" + oPaths.ToString() + ")\n";
						}
						else
							sWhereClause = "and d.DirName LIKE @DirName0\n";

					}
				}
				else
					sWhereClause = "and d.DirName like @DirName0 + '%'\n" + (bRecursive?"":"and d.WebId = @WebID\n");

                // With no GROUP BY, the aggregates always return exactly one row. When nothing
                // matches, ItemsChanged is 0 and BytesChanged is NULL, which is written as an
                // empty attribute. Sizes are cast to bigint so that SUM does not overflow int.
                // Rows with a null DoclibRowId are skipped.
                string sQuery = "Select @DirName0 as ServerRelativeUrl, Count(*) as ItemsChanged, SUM(CAST(d.Size as bigint)) as BytesChanged, min(d.TimeLastModified) As LastModified\n" +
                        "from Docs d\n" +
                        "where d.SiteId = @SiteID\n" +
                        "and not d.DoclibRowId is null\n" +
                        "and d.TimeLastModified > @pivotDate\n" +
						sWhereClause +
                        (String.IsNullOrEmpty(sListId) ? "" : "and d.ListId = @ListID\n") +
						(iItemID > 0 ? " and d.DocLibRowId = @ItemID\n" : "") +
                        "order by BytesChanged Desc\n";

                DataTable dt = new DataTable("ChurnAnalysis");
                using (SqlCommand sqlCommand = GetSqlCommand(sQuery, oSqlConnection))
                {
					sqlCommand.Parameters.Add(new SqlParameter("pivotDate", pivotDate));
					int i = 0;
					// Binds DirName0, DirName1, and so on in list order, matching the names used
					// in sWhereClause.
					foreach (string dir in dirNames)
					{
						sqlCommand.Parameters.Add(new SqlParameter("DirName" + i.ToString(), dir));
						i++;
					}
                    sqlCommand.Parameters.Add(new SqlParameter("SiteID", SiteID));
					// WebID is bound only when the non-recursive clause refers to it. The portal
					// branch is reached only when bRecursive is true, so it never needs it.
					if (!bRecursive)
						sqlCommand.Parameters.Add(new SqlParameter("WebID", WebID));
                    if (!String.IsNullOrEmpty(sListId))
                        sqlCommand.Parameters.Add(new SqlParameter("ListID", sListId));
					if (iItemID > 0)
						sqlCommand.Parameters.Add(new SqlParameter("ItemID", iItemID));

                    using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                        sqlDataAdapter.Fill(dt);
                }

                if (dt.Rows.Count == 1)
                {
                    oXmlTextWriter.WriteStartElement("ChurnAnalysis");
                    oXmlTextWriter.WriteAttributeString("ItemsChanged", dt.Rows[0]["ItemsChanged"].ToString());
                    oXmlTextWriter.WriteAttributeString("BytesChanged", dt.Rows[0]["BytesChanged"].ToString());
                    oXmlTextWriter.WriteEndElement();
                }
                else
                    throw new Exception("Failed to get churn data. Query failed to produce a single data row");
            }

            return oSB.ToString();
        }

		/// <summary>
		/// Searches this adapter's <see cref="ServerRelativeUrl"/> for documents matching the supplied search term.
		/// </summary>
		/// <param name="sSearchTerm">The search term to use.</param>
		/// <param name="sXmlOptions">Options to be used when searching for documents.</param>
		/// <returns>Xml describing the documents that were found.</returns>
		public string SearchForDocument(string sSearchTerm, string sXmlOptions)
		{
			StringWriter stringWriter = new StringWriter(new StringBuilder(1024));
			XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
			xmlWriter.WriteStartElement("ResultsCollection");

			XmlDocument xmlOptionsDocument = new XmlDocument();
			xmlOptionsDocument.LoadXml(sXmlOptions);
			SPSearchParameters searchParameters = new SPSearchParameters(xmlOptionsDocument);
            // The backslash is doubled before % and _ are escaped. Doing it afterwards would
            // double the escape characters just added. For example, 50%_a\b becomes 50\%\_a\\b,
            // which suits the ESCAPE '\' clauses in the queries.
            sSearchTerm = sSearchTerm.Replace("\\", "\\\\");
            sSearchTerm = sSearchTerm.Replace("%", @"\%");
            sSearchTerm = sSearchTerm.Replace("_", @"\_");
            // Without MatchExactly the term is wrapped in % so that LIKE matches it anywhere in
            // the value.
            sSearchTerm = searchParameters.MatchExactly? sSearchTerm : "%" + sSearchTerm + "%";

			if (this.SharePointVersion.IsSharePoint2003 && this.IsPortal)
			{
				SearchPortalV2(sSearchTerm, searchParameters, xmlWriter);
			}
			else if (this.SharePointVersion.IsSharePoint2003)
			{
				SearchWSS2(sSearchTerm, searchParameters, xmlWriter);
			}
			else
			{
				Search07(sSearchTerm, searchParameters, xmlWriter);
			}

			xmlWriter.WriteEndElement();
			return stringWriter.ToString();
		}

		/// <summary>
		/// Searches a 2003 (non-portal) database. Documents, folders, lists and sites come from one
		/// query over Docs, and plain list items from a second query. Each row is written as a
		/// Result element into xmlWriter, with one child per column.
		/// </summary>
		private void SearchWSS2(string sSearchTerm, SPSearchParameters parameters, XmlTextWriter xmlWriter)
		{
			DataTable dr = new DataTable("Results");
			SqlCommand sqlCommand = null;
			SqlDataAdapter sqlDataAdapter = null;

			DataTable dr2 = null;
			SqlCommand cmd2 = null;
			SqlDataAdapter sqlDataAdapter2 = null;

			using (SqlConnection sqlConnection = new SqlConnection(ConnectionString))
			{
				try
				{
					StringBuilder sb = new StringBuilder();
					string sQuery2 = "";

					// When CreatedBy or ModifiedBy is set, the matching row's author (I) or editor
					// (I2) must also match that value, by AND.
					string modifier2 =
						(parameters.CreatedBy != null ? " and (I.tp_Title LIKE @CreatedBy ESCAPE '\\' or I.tp_Login LIKE @CreatedBy ESCAPE '\\')" : "") +
						(parameters.ModifiedBy != null ? " and (I2.tp_Title LIKE @ModifiedBy ESCAPE '\\' or I2.tp_Login LIKE @ModifiedBy ESCAPE '\\')" : "");
					// When CreatedBy or ModifiedBy is unset, the search term may match the author
					// or editor name instead, by OR. modifier3 and modifier4 do the same for a
					// list's author (I3).
					string modifier =
						(parameters.CreatedBy == null ? " or (I.tp_Title LIKE @SearchTerm ESCAPE '\\' or I.tp_Login=@SearchTerm)" : "") +
						(parameters.ModifiedBy == null ? " or (I2.tp_Title LIKE @SearchTerm ESCAPE '\\' or I2.tp_Login=@SearchTerm)" : "");
					string modifier3 =
						(parameters.CreatedBy != null ? " and (I3.tp_Title LIKE @CreatedBy ESCAPE '\\' or I3.tp_Login LIKE @CreatedBy ESCAPE '\\')" : "");
					string modifier4 =
						(parameters.CreatedBy == null ? " or (I3.tp_Title LIKE @SearchTerm ESCAPE '\\' or I3.tp_Login=@SearchTerm)" : "");

					if (parameters.IncludeDocuments)
					{
						// Each included kind adds one predicate. The first opens " and (" and
						// later ones are joined with " or ", so all kinds share a single group
						// that is closed once the predicates are built.
						sb.Append(sb.Length == 0 ? " and (" : " or ");
						// Documents are document-library rows of Type 0 that have a size and a
						// current UserData version. They match on file name, on nvarchar7, or on
						// the author or editor clause.
						sb.Append("(d.DocLibRowId is not null and d.Type='0' and d.Size is not null and U.tp_IsCurrent='1' and " +
						          "(d.LeafName LIKE @SearchTerm ESCAPE '\\' or U.nvarchar7 LIKE @SearchTerm ESCAPE '\\'" + modifier + ")" + modifier2 + ")");
					}

					if (parameters.IncludeItems)
					{
						sb.Append(sb.Length == 0 ? " and (" : " or ");
						sb.Append("(d.SiteId is null)");

						// Plain list items have no Docs row of their own, so the second query
						// takes their path from the list's root folder. It keeps only items where
						// the left-joined D2 found nothing.
						string sFrom = "Userdata U Join Lists L on L.tp_ID=U.tp_ListId " +
										"join Docs D on L.tp_RootFolder=D.Id and " +
										"L.tp_Id=D.ListId join UserInfo I on U.tp_Author=I.tp_Id and " +
										"U.tp_SiteId=I.tp_SiteId join UserInfo I2 on U.tp_Editor=I2.tp_Id and " +
										"U.tp_SiteId=I2.tp_SiteId left join Docs D2 on d2.SiteId=U.tp_SiteId and " +
										"d2.ListId=U.tp_ListId and d2.DocLibRowId=U.tp_Id";

						string sSELECT =
							"(D.DirName + '/' + D.LeafName )as Path, " +
							"('ItemID=''' + CAST(U.tp_Id as nvarchar(8)) + '''') as FileName, " +
							"U.nvarchar1 as Title, U.tp_Id as Id, U.tp_GUID as GUID, " +
							"I.tp_Title as Author, I2.tp_Title as Editor, U.tp_Created as Created, " +
							"U.tp_Modified as Modified, " +
							" L.tp_Title as ListTitle, L.tp_ServerTemplate as ListTemplate, " +
							"(Select Title from Webs where Id=D.WebId) as WebTitle, " +
							"(Select FullUrl from Webs where Id=D.WebId) as WebPath, '0' as Type, " +
							"U.tp_ListId as ListId, d.WebId as WebId, U.tp_SiteId as SiteId";

						string WHERE = "(d2.SiteId is null and " +
							"(U.tp_Id LIKE @SearchTerm ESCAPE '\\' or U.nvarchar1 LIKE @SearchTerm ESCAPE '\\'" + modifier + ")" +
									   modifier2 + ") ";
						sQuery2 = "Select " + sSELECT + " from " + sFrom +
								 " where d.DirName LIKE @DirName and d.SiteId=@SiteId and " + WHERE;
					}

					if (parameters.IncludeFolders)
					{
						sb.Append(sb.Length == 0 ? " and (" : " or ");
						sb.Append("(d.DocLibRowId is not null and d.Type='1' and " +
							"(d.LeafName LIKE @SearchTerm ESCAPE '\\' or U.nvarchar7 LIKE @SearchTerm ESCAPE '\\'" + modifier + ")" +
							modifier2 + ")");
					}

					if (parameters.IncludeLists)
					{
						sb.Append(sb.Length == 0 ? " and (" : " or ");
						sb.Append(
							"(d.DocLibRowId is null and d.ListID is not null and d.Type='1' and D.Id=L.tp_RootFolder and " +
							"(d.LeafName LIKE @SearchTerm ESCAPE '\\' or L.tp_Title LIKE @SearchTerm ESCAPE '\\'" + modifier4 + ")" +
							modifier3 + ")");
					}

					if (parameters.IncludeSites)
					{
						sb.Append(sb.Length == 0 ? " and (" : " or ");
						sb.Append(
							"(d.Type='2' and d.LeafName LIKE @SearchTerm ESCAPE '\\')");
					}

					// If no kind is included, no query runs and nothing is written inside the
					// results element.
					if (sb.Length > 0)
					{
					    sb.Append(")");

						StringBuilder sbDateModifiers = new StringBuilder();
						// DateTime.MinValue means that bound is not set, and the bound is then
						// left out of the query.
						if (parameters.CreatedBefore != DateTime.MinValue)
							sbDateModifiers.Append(" and d.TimeCreated<=@CreatedBefore");
						if (parameters.CreatedAfter != DateTime.MinValue)
							sbDateModifiers.Append(" and d.TimeCreated>=@CreatedAfter");
						if (parameters.ModifiedBefore != DateTime.MinValue)
							sbDateModifiers.Append(" and d.TimeLastModified<=@ModifiedBefore");
						if (parameters.ModifiedAfter != DateTime.MinValue)
							sbDateModifiers.Append(" and d.TimeLastModified>=@ModifiedAfter");
						string inClause = sb.ToString();

						// A full outer join keeps UserData rows with no matching Docs row when
						// items are requested; otherwise a left join keeps every Docs row.
						string fromClause =
							" Docs d " +
							(parameters.IncludeItems ? "full outer" : "left") +
							" join ((UserData U join UserInfo I on U.tp_SiteId=I.tp_SiteId and U.tp_Author=I.tp_Id) " +
							"join UserInfo I2 on U.tp_SiteId=I2.tp_SiteId and U.tp_Editor=I2.tp_Id) " +
							"on d.SiteId=U.tp_SiteId and d.ListId=U.tp_ListId and d.DocLibRowId=U.tp_Id ";

						if (parameters.IncludeLists)
						{
							fromClause += "left join Lists L on D.Id=L.tp_RootFolder left join UserInfo I3 " +
								"on D.SiteId=I3.tp_SiteId and L.tp_Author=I3.tp_Id";
						}

						// The title is chosen per row type. Sites take the web title, documents
						// take nvarchar7, and list root folders take the list title (only when
						// lists are joined in). Everything else takes nvarchar1.
						string titleColumn = "CASE WHEN d.Type='2' THEN " +
											"(Select Title from Webs where d.WebId=Id) " +
											"WHEN d.DocLibRowId is not null and d.Type='0' and d.Size is not null THEN " +
											"U.nvarchar7" +
										    (parameters.IncludeLists ? " WHEN d.DocLibRowId is null and d.ListID is not null and d.Type='1' "+
											"and D.Id=L.tp_RootFolder THEN L.tp_Title" : "") +
											" ELSE U.nvarchar1 END as Title, ";
						string authorColumn = (parameters.IncludeLists ? "CASE WHEN d.DocLibRowId is null and d.ListID is not null "+
                            "and d.Type='1' and D.Id=L.tp_RootFolder THEN I3.tp_Title ELSE I.tp_Title END" : "I.tp_Title") +
											  " as Author";

						// @DirName is computed in SQL as the current web's FullUrl followed by %,
						// so both queries cover that web and everything below it.
						string sDeclaration =
							"Declare @DirName as nvarchar(255)\n" +
							"Select @DirName = (FullUrl+'%') from Webs w where Id=@WebId\n";

						string m_sSelectClause =
							"d.DirName as Path, d.LeafName as FileName, "+
							titleColumn +
							"d.DocLibRowId as Id, " +
							authorColumn + ", I2.tp_Title as Editor, d.TimeCreated as Created, " +
							"d.TimeLastModified as Modified, d.Id as GUID, d.Type as Type, " +
							"(Select tp_Title from Lists where d.ListId=tp_ID) as ListTitle, " +
							"(Select tp_ServerTemplate from Lists where d.ListId=tp_ID) as ListTemplate, " +
							"(Select Title from Webs where d.WebId=Id) as WebTitle, " +
							" (Select FullUrl from Webs where d.WebId=Id) as WebPath, d.ListId, d.WebId, d.SiteId";

						// The date filters, and the WebId restriction for non-recursive searches,
						// are shared by both queries.
						string sFilters = sbDateModifiers.ToString() + (parameters.Recursive ? "" : " and d.WebId=@WebId");

						string sQuery =
							sDeclaration +
							"Select " + m_sSelectClause + " from " + fromClause +
							" where d.DirName LIKE @DirName and d.SiteId=@SiteId" +
							inClause + sFilters;

						// The item query gets the same declaration and filters so that it is
						// scoped like the main query.
						sQuery2 = sDeclaration + sQuery2 + sFilters;

						if (parameters.ListID != null)
						{
							sQuery += " and ListId=@ListId";
							sQuery2 += " and D.ListId=@ListId";
						}

						// The main query's parameters come from AddSearchParameters. The item
						// query later copies them by name and value.
						sqlCommand = GetSqlCommand(sQuery, sqlConnection);

						AddSearchParameters(sqlCommand, sSearchTerm, parameters);

						sqlDataAdapter = new SqlDataAdapter(sqlCommand);
						sqlDataAdapter.Fill(dr);

						foreach (DataRow row in dr.Rows)
						{
							xmlWriter.WriteStartElement("Result");
							foreach (DataColumn column in dr.Columns)
							{
								WriteDataRowColumn(row, column, column.ColumnName, xmlWriter);
							}

							xmlWriter.WriteEndElement();
						}

						if (parameters.IncludeItems)
						{
							dr2 = new DataTable("Results");
							cmd2 = GetSqlCommand(sQuery2, sqlConnection);
							// Each SqlParameter is recreated because one parameter object cannot
							// belong to two SqlParameterCollections.
							foreach (SqlParameter p in sqlCommand.Parameters)
							{
								cmd2.Parameters.Add(new SqlParameter(p.ParameterName, p.Value));
							}

							sqlDataAdapter2 = new SqlDataAdapter(cmd2);
							sqlDataAdapter2.Fill(dr2);

							foreach (DataRow row in dr2.Rows)
							{
								xmlWriter.WriteStartElement("Result");
								foreach (DataColumn column in dr2.Columns)
								{
									WriteDataRowColumn(row, column, column.ColumnName, xmlWriter);
								}
								xmlWriter.WriteEndElement();
							}
						}
					}
				}
				finally
				{
					// The tables, adapters and commands are created only on some paths, so they
					// are held in nullable locals and disposed here, and the connection is closed
					// even when a query throws.
					if (dr != null) dr.Dispose();
					if (sqlDataAdapter != null) sqlDataAdapter.Dispose();
					if (sqlCommand != null) sqlCommand.Dispose();

					if (dr2 != null) dr2.Dispose();
					if (sqlDataAdapter2 != null) sqlDataAdapter2.Dispose();
					if (cmd2 != null) cmd2.Dispose();

					sqlConnection.Close();
				}
			}
		}

		#endregion
	}
}
