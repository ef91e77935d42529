/*
 * Reads site-level information for a SharePoint content database directly through SQL. It covers
 * cached identity values (site and web IDs, locale, time zone, portal flag, SQL Server version), a
 * user and group map, and the content of web part pages. Site ID, web ID and locale all come from
 * one call to GetSiteAndWebIDsByUrl, so reading any of them first fills all three. GetWebPartPage
 * builds a WebPartPage XML element from the page's Docs row, embeds the output of
 * GetWebPartsOnPage, and wraps the result in an operation-reporting envelope. ExecuteCommand and
 * the web part methods report failures as OperationReporting XML instead of throwing them to the
 * caller.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using Brabefen.Core.OperationLog;
using Brabefen.SharePoint.Adapters.Expert;
using Brabefen.SharePoint.Adapters.Properties;
using Brabefen.SharePoint.Common;
using Brabefen.Utilities;

namespace Brabefen.SharePoint.Adapters.DB
{
	public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride, ISharePointAdapterCommand, IMigrationExpertReports
	{
		public override string ServerRelativeUrl
		{
			get
			{
				return this.m_sServerRelativeUrl;
			}
		}

		/// <summary>
		/// The map is built once and cached. Only SharePoint 2003 databases fill it, mapping
		/// non-deleted user IDs to login names and site group IDs to titles; other versions get an
		/// empty map. Dictionary.Add throws if a group ID repeats a user ID, so the two ID sets
		/// must not overlap.
		/// </summary>
		private Dictionary<string, string> UserMap
		{
			get
			{
				if (this.m_userMap == null)
				{
					lock (this.m_oLockUserMap)
					{
						// The second null check inside the lock ensures only the first waiting
						// thread queries the database; later threads see the finished map.
						if (this.m_userMap == null)
						{
							Dictionary<string, string> userMap = new Dictionary<string, string>();
							if (base.SharePointVersion.IsSharePoint2003)
							{
								DataTable usersTable = new DataTable("Users");
								DataTable groupsTable = new DataTable("Groups");
								using (SqlConnection sqlConnection = new SqlConnection(this.ConnectionString))
								{
									SqlCommand sqlCommand = this.GetSqlCommand("Select tp_ID as ID, tp_Login as LoginName from userinfo where  tp_SiteID = @SiteID and tp_Deleted = 0", sqlConnection);
									sqlCommand.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
									SqlCommand groupsCommand = this.GetSqlCommand("Select ID, Title from SiteGroups Where SiteID=@SiteID", sqlConnection);
									groupsCommand.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
									// Both commands share this single connection, and the two Fill
									// calls run one after the other on it.
									sqlConnection.Open();
									(new SqlDataAdapter(sqlCommand)).Fill(usersTable);
									(new SqlDataAdapter(groupsCommand)).Fill(groupsTable);
								}
								foreach (DataRow row in usersTable.Rows)
								{
									userMap.Add(row["ID"].ToString(), row["LoginName"].ToString());
								}
								foreach (DataRow dataRow in groupsTable.Rows)
								{
									userMap.Add(dataRow["ID"].ToString(), dataRow["Title"].ToString());
								}
							}
							// The field is assigned only after the dictionary is complete, so the
							// unlocked outer check sees either null or a full map.
							this.m_userMap = userMap;
						}
					}
				}
				return this.m_userMap;
			}
		}

		public override string WebID
		{
			get
			{
				// A null ID triggers the URL lookup, which also sets the site ID and locale.
				// Setting null through the setter makes the next read query again.
				if (this.m_sWebID == null)
				{
					this.GetSiteAndWebIDsByUrl(this.ServerRelativeUrl);
				}
				return this.m_sWebID;
			}
			set
			{
				this.m_sWebID = value;
			}
		}

		public string SiteID
		{
			get
			{
				if (this.m_sSiteID == null)
				{
					this.GetSiteAndWebIDsByUrl(this.ServerRelativeUrl);
				}
				return this.m_sSiteID;
			}
		}

		public int Locale
		{
			get
			{
				if (!this._locale.HasValue)
				{
					this.GetSiteAndWebIDsByUrl(this.ServerRelativeUrl);
				}
				// GetSiteAndWebIDsByUrl always assigns a locale, so the default of 0 appears only
				// if that call fails partway.
				return this._locale.GetValueOrDefault();
			}
		}

		public decimal UTCOffset
		{
			get
			{
				if (this.m_utcDateOffset == null)
				{
					// The offset is computed once per adapter and cached; the stored value is cast
					// to decimal on every read.
					this.m_utcDateOffset = this.GetUTCOffset();
				}
				return (decimal)this.m_utcDateOffset;
			}
		}

		public int TimeZoneID
		{
			get
			{
				if (!this.m_iTimeZoneID.HasValue)
				{
					this.m_iTimeZoneID = this.GetTimeZoneID();
				}
				return this.m_iTimeZoneID.Value;
			}
		}

		public TimeZoneInformation TimeZone
		{
			get
			{
				if (this.m_timeZone == null)
				{
					try
					{
						this.m_timeZone = TimeZoneInformation.GetTimeZone(this.TimeZoneID);
					}
					catch
					{
						// Any failure to resolve the stored time zone ID falls back to the local
						// machine's time zone rather than throwing.
						this.m_timeZone = TimeZoneInformation.GetLocalTimeZone();
					}
				}
				return this.m_timeZone;
			}
		}

		public bool IsPortal
		{
			get
			{
				if (!this.m_bIsPortal.HasValue)
				{
					this.m_bIsPortal = this.GetIsPortal();
				}
				return this.m_bIsPortal.Value;
			}
		}

		/// <summary>
		/// Reads the SiteID and WebID attributes of the first node returned by GetWebByUrl; a
		/// missing attribute throws. Locale is optional: if it is absent or empty, the current UI
		/// culture's LCID is used, for example 1033 for en-US. A non-numeric value makes int.Parse
		/// throw.
		/// </summary>
		public void GetSiteAndWebIDsByUrl(string sUrl)
		{
			string webByUrl = this.GetWebByUrl(sUrl);
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(webByUrl);
			this.m_sSiteID = xmlDocument.FirstChild.Attributes["SiteID"].Value;
			this.m_sWebID = xmlDocument.FirstChild.Attributes["WebID"].Value;
			XmlAttribute localeAttribute = xmlDocument.FirstChild.Attributes["Locale"];
			if (localeAttribute == null || string.IsNullOrEmpty(localeAttribute.Value))
			{
				this._locale = CultureInfo.CurrentUICulture.LCID;
			}
			else
			{
				this._locale = int.Parse(localeAttribute.Value);
			}
		}

		public override string GetServerVersion()
		{
			if (this.m_sqlServerVersion == null)
			{
				// A connection is opened only to read ServerVersion, and the result is cached for
				// later calls.
				using (SqlConnection sqlConnection = new SqlConnection(this.ConnectionString))
				{
					sqlConnection.Open();
					this.m_sqlServerVersion = sqlConnection.ServerVersion;
				}
			}
			return this.m_sqlServerVersion;
		}

		public string GetSharePointVersion()
		{
			string sVersion = null;
			DataTable dataTable = new DataTable("Version");
			using (SqlConnection sqlConnection = new SqlConnection(this.ConnectionString))
			{
				try
				{
					sqlConnection.Open();
					// col_length returns NULL when the Versions table or its Version column is
					// missing, so the comparison is not true and the query reads SystemVersion
					// instead. When the Versions table is present, the newest matching row comes
					// first because of ORDER BY Id DESC.
					string sSQL = "DECLARE @VersionsTable AS INTEGER SELECT @VersionsTable = col_length('Versions', 'Version') IF (@VersionsTable > 0) SELECT Version FROM Versions WHERE VersionId = '00000000-0000-0000-0000-000000000000' ORDER BY Id DESC ELSE SELECT Version FROM SystemVersion";
					SqlCommand sqlCommand = this.GetSqlCommand(sSQL, sqlConnection);
					(new SqlDataAdapter(sqlCommand)).Fill(dataTable);
					if (dataTable.Rows.Count <= 0 || dataTable.Rows[0]["Version"] is DBNull)
					{
						// This exception is caught by the handler below and rethrown with a
						// prefixed message, so callers see both texts.
						throw new Exception("SharePoint version does not exist in database, this may indicate database corruption.");
					}
					sVersion = dataTable.Rows[0]["Version"].ToString();
				}
				catch (Exception exception)
				{
					throw new Exception(string.Concat("Error trying to retrieve the SharePoint version from the database. Message: ", exception.Message), exception);
				}
			}
			return sVersion;
		}

		public string GetSystemInfo()
		{
			SystemInfo systemInfo = new SystemInfo();
			return systemInfo.ToXmlString();
		}

		public string ExecuteCommand(string commandName, string commandConfigurationXml)
		{
			OperationReporting operationReporting = new OperationReporting();
			operationReporting.Start();
			try
			{
				if (string.IsNullOrEmpty(commandName))
				{
					operationReporting.LogError(Resources.CommandNameIsNull, string.Empty, string.Empty, 0, 0);
				}
				else
				{
					// Names that do not parse to the enum map to Unknown. Only GetListByTitle is
					// dispatched; every other known command is logged as not implemented.
					SharePointAdapterCommands sharePointAdapterCommand = commandName.GetValueAsEnumValue<SharePointAdapterCommands>();
					if (sharePointAdapterCommand == SharePointAdapterCommands.Unknown)
					{
						operationReporting.LogError(string.Format(Resources.InvalidCommandName, commandName), string.Empty, string.Empty, 0, 0);
					}
					else if (sharePointAdapterCommand == SharePointAdapterCommands.GetListByTitle)
					{
						this.GetListByTitle(commandConfigurationXml, operationReporting);
					}
					else
					{
						operationReporting.LogError((Exception)null, string.Format(Resources.CommandNotImplemented, commandName, this.AdapterShortName));
					}
				}
			}
			catch (Exception exception)
			{
				operationReporting.LogError(exception, string.Format(Resources.ErrorInCommandExecution, commandName, this.AdapterShortName));
			}
			finally
			{
				// End runs in finally so ResultXml is complete even when an exception was logged.
				operationReporting.End();
			}
			return operationReporting.ResultXml;
		}

		private void GetListByTitle(string commandConfigurationXml, OperationReporting opResult)
		{
			// A malformed configuration makes Deserialize throw, and ExecuteCommand catches that
			// and logs it as a command error.
			GetListByNameConfiguration getListByNameConfiguration = commandConfigurationXml.Deserialize<GetListByNameConfiguration>();
			opResult.LogObjectXml(string.Empty);
		}

		public string GetWebPartPage(string sWebPartPageServerRelativeUrl)
		{
			string sDirName = "";
			string sLeafName = "";
			Utils.ParseUrlForLeafName(sWebPartPageServerRelativeUrl, out sDirName, out sLeafName);
			string sSQL = "";
			// Checks run from newest to oldest because IsSharePoint2013OrLater also implies 2010
			// or later. The 2013 query joins DocStreams on DocId, 2010 joins AllDocStreams on Id,
			// 2007 joins DocStreams on Id and Level, and 2003 reads Content from Docs itself.
			if (base.SharePointVersion.IsSharePoint2013OrLater)
			{
				sSQL = "SELECT D.Id AS UniqueId, D.DirName AS FileDirRef, D.LeafName AS FileLeafRef, D.MetaInfo AS MetaInfo, D.SetupPath AS TemplateFile, D.DocFlags AS DocFlags, S.Content AS Content FROM Docs D LEFT JOIN DocStreams S ON (D.Id = S.DocId) WHERE (D.SiteID = @SITE_ID) AND (D.DirName = @DIR_NAME) AND (D.LeafName = @LEAF_NAME)";
			}
			else if (!base.SharePointVersion.IsSharePoint2010OrLater)
			{
				sSQL = (!base.SharePointVersion.IsSharePoint2007OrLater ? "SELECT D.Id AS UniqueId, D.DirName AS FileDirRef, D.LeafName AS FileLeafRef, D.MetaInfo AS MetaInfo, D.SetupPath AS TemplateFile, D.DocFlags AS DocFlags, D.Content AS Content FROM Docs D WHERE (D.SiteID = @SITE_ID) AND (D.DirName = @DIR_NAME) AND (D.LeafName = @LEAF_NAME)" : "SELECT D.Id AS UniqueId, D.DirName AS FileDirRef, D.LeafName AS FileLeafRef, D.MetaInfo AS MetaInfo, D.SetupPath AS TemplateFile, D.DocFlags AS DocFlags, S.Content AS Content FROM Docs D LEFT JOIN DocStreams S ON (D.Id = S.Id) AND (D.Level = S.Level) WHERE (D.SiteID = @SITE_ID) AND (D.DirName = @DIR_NAME) AND (D.LeafName = @LEAF_NAME)");
			}
			else
			{
				sSQL = "SELECT D.Id AS UniqueId, D.DirName AS FileDirRef, D.LeafName AS FileLeafRef, D.MetaInfo AS MetaInfo, D.SetupPath AS TemplateFile, D.DocFlags AS DocFlags, S.Content AS Content FROM Docs D LEFT JOIN AllDocStreams S ON (D.Id = S.Id) WHERE (D.SiteID = @SITE_ID) AND (D.DirName = @DIR_NAME) AND (D.LeafName = @LEAF_NAME)";
			}
			DataTable dataTable = new DataTable("Web part page");
			using (SqlConnection sqlConnection = new SqlConnection(this.ConnectionString))
			{
				using (SqlCommand sqlCommand = this.GetSqlCommand(sSQL, sqlConnection))
				{
					sqlCommand.Parameters.Add(new SqlParameter("SITE_ID", this.SiteID));
					sqlCommand.Parameters.Add(new SqlParameter("DIR_NAME", sDirName));
					sqlCommand.Parameters.Add(new SqlParameter("LEAF_NAME", sLeafName));
					using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
					{
						sqlDataAdapter.Fill(dataTable);
					}
				}
			}
			if (dataTable.Rows.Count <= 0)
			{
				// A missing page returns null, not a reporting envelope, so callers must handle
				// both shapes.
				return null;
			}
			StringWriter stringWriter = new StringWriter(new StringBuilder());
			XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
			xmlTextWriter.WriteStartElement("WebPartPage");
			// Only the first matching row is used. All attributes are written before any child
			// content, because XmlTextWriter rejects attributes once element content has started.
			this.WriteDataRowColumn(dataTable.Rows[0], dataTable.Columns["UniqueId"], xmlTextWriter);
			this.WriteDataRowColumn(dataTable.Rows[0], dataTable.Columns["FileDirRef"], xmlTextWriter);
			this.WriteDataRowColumn(dataTable.Rows[0], dataTable.Columns["FileLeafRef"], xmlTextWriter);
			string sTemplateFile = dataTable.Rows[0]["TemplateFile"].ToString();
			if (base.SharePointVersion.IsSharePoint2003 && sTemplateFile.Contains("|"))
			{
				// For example, a 2003 SetupPath of "page.aspx|extra" becomes "page.aspx".
				sTemplateFile = sTemplateFile.Substring(0, sTemplateFile.IndexOf('|'));
			}
			if (this.CurrentWebTemplate.Equals("MPS", StringComparison.InvariantCultureIgnoreCase))
			{
				sTemplateFile = string.Empty;
			}
			xmlTextWriter.WriteAttributeString("TemplateFile", sTemplateFile);
			int docFlags = int.Parse(dataTable.Rows[0]["DocFlags"].ToString());
			// DocFlags bit 64 sets Unghosted and bit 128 sets HasPersonalizedView. For example,
			// 192 makes both true, and 64 makes only Unghosted true.
			if ((docFlags & 64) <= 0)
			{
				xmlTextWriter.WriteAttributeString("Unghosted", "false");
			}
			else
			{
				xmlTextWriter.WriteAttributeString("Unghosted", "true");
			}
			if ((docFlags & 128) <= 0)
			{
				xmlTextWriter.WriteAttributeString("HasPersonalizedView", "false");
			}
			else
			{
				xmlTextWriter.WriteAttributeString("HasPersonalizedView", "true");
			}
			// The binary content becomes a 0x-prefixed hex string and then text. A null or empty
			// result skips parsing, leaving the page element without parsed content.
			string sContent = this.ConvertDatabaseHexToString(dataTable.Rows[0], dataTable.Columns["Content"]);
			sContent = Utils.HexToText(sContent);
			if (!string.IsNullOrEmpty(sContent))
			{
				WebPartUtils.ParseWebPartPageToXml(xmlTextWriter, sContent);
			}
			// Web parts are read by a separate query. Their object XML is written raw inside
			// WebPartPage, and their errors are passed on to the result wrapper.
			OperationReportingResult operationReportingResult = new OperationReportingResult(this.GetWebPartsOnPage(sWebPartPageServerRelativeUrl));
			xmlTextWriter.WriteRaw(operationReportingResult.ObjectXml);
			xmlTextWriter.WriteEndElement();
			xmlTextWriter.Flush();
			xmlTextWriter.Close();
			return this.GetUpdatedOperationReportingResultObject(stringWriter.ToString(), operationReportingResult);
		}

		/// <summary>
		/// Rewraps the finished page XML in a new report. Any errors from the web part query become
		/// a single warning, so the page is still returned.
		/// </summary>
		private string GetUpdatedOperationReportingResultObject(string objectXml, OperationReportingResult opResult)
		{
			OperationReporting operationReporting = new OperationReporting();
			operationReporting.Start();
			operationReporting.LogObjectXml(objectXml);
			if (opResult.ErrorOccured)
			{
				operationReporting.LogWarning("Error:", opResult.GetAllErrorsAsString);
			}
			operationReporting.End();
			return operationReporting.ResultXml;
		}

		/// <summary>
		/// Produces the same textual form SQL Server shows for varbinary values. For example, bytes
		/// 3C 61 become "0x3C61". Returns null for DBNull and for columns that are not byte arrays.
		/// </summary>
		private string ConvertDatabaseHexToString(DataRow dr, DataColumn c)
		{
			string sHex = null;
			if (dr[c] is DBNull)
			{
				return null;
			}
			if (c.DataType == typeof(byte[]))
			{
				byte[] bytes = (byte[])dr[c];
				StringBuilder stringBuilder = new StringBuilder(100);
				stringBuilder.Append("0x");
				for (int i = 0; i < bytes.Length; i++)
				{
					byte b = bytes[i];
					stringBuilder.Append(string.Format("{0:X2}", b));
				}
				sHex = stringBuilder.ToString();
			}
			return sHex;
		}

		/// <summary>
		/// Reverses ConvertDatabaseHexToString: "0x3C61" becomes { 0x3C, 0x61 }. Only a lowercase
		/// "0x" prefix is stripped. An odd-length remainder throws when the last Substring reads
		/// past the end.
		/// </summary>
		public static byte[] ConvertStringToDatabaseHex(string hex)
		{
			if (hex.StartsWith("0x"))
			{
				hex = hex.Substring(2, hex.Length - 2);
			}
			int length = hex.Length;
			byte[] bytes = new byte[length / 2];
			for (int i = 0; i < length; i += 2)
			{
				bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
			}
			return bytes;
		}

		public string GetDocumentId(string sDocUrl)
		{
			// For example, "/sites/a/Docs/f.docx" becomes DirName "sites/a/Docs" and LeafName
			// "f.docx". A path with no separator makes Substring throw, because the index is -1.
			string sDocPath = (sDocUrl.StartsWith("/") || sDocUrl.StartsWith("\\") ? sDocUrl.Substring(1) : sDocUrl);
			int separatorIndex = sDocPath.LastIndexOfAny(new char[] { '\\', '/' });
			string sDirName = sDocPath.Substring(0, separatorIndex);
			string sLeafName = sDocPath.Substring(separatorIndex + 1);
			using (SqlConnection sqlConnection = new SqlConnection(this.ConnectionString))
			{
				DataTable dataTable = new DataTable("Doc ID");
				// Rows are matched by DirName and LeafName only; if several match, the first row
				// returned is used.
				using (SqlCommand sqlCommand = this.GetSqlCommand("SELECT Id AS DocID FROM docs WHERE DirName = @DIRNAME AND LeafName = @FILENAME", sqlConnection))
				{
					sqlCommand.Parameters.Add(new SqlParameter("DIRNAME", sDirName));
					sqlCommand.Parameters.Add(new SqlParameter("FILENAME", sLeafName));
					using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
					{
						sqlDataAdapter.Fill(dataTable);
					}
				}
				if (dataTable.Rows.Count == 0)
				{
					return null;
				}
				return dataTable.Rows[0]["DocID"].ToString();
			}
		}

		public string HasWebParts(string sWebPartPageServerRelativeUrl)
		{
			bool hasWebParts = false;
			OperationReportingResult operationReportingResult = new OperationReportingResult(this.GetWebPartsOnPage(sWebPartPageServerRelativeUrl));
			if (operationReportingResult.ErrorOccured)
			{
				// A failed lookup reports "True", so callers treat the page as possibly having web
				// parts. Otherwise the result is "True" or "False" as formatted by
				// Convert.ToString.
				return Convert.ToString(true);
			}
			string objectXml = operationReportingResult.ObjectXml;
			if (!string.IsNullOrEmpty(objectXml))
			{
				XmlNodeList webPartNodes = XmlUtility.StringToXmlNode(objectXml).SelectNodes(".//WebPart");
				if (webPartNodes.Count > 0)
				{
					hasWebParts = true;
				}
			}
			return Convert.ToString(hasWebParts);
		}

		public byte[] GetWebPartPageTemplate(int iTemplateId)
		{
			return this.WebPartPageTemplateManager.GetTemplate(iTemplateId);
		}

		public byte[] GetDashboardPageTemplate(int iTemplateId)
		{
			return this.WebPartPageTemplateManager.GetDashboardTemplate(iTemplateId);
		}

		public string GetWebPartsOnPage(string sWebPartPageServerRelativeUrl)
		{
			string sDirName = "";
			string sLeafName = "";
			Utils.ParseUrlForLeafName(sWebPartPageServerRelativeUrl, out sDirName, out sLeafName);
			string sSQL = "";
			if (base.SharePointVersion.IsSharePoint2013OrLater)
			{
				// On 2013 and later, only current, level-1 rows with page version 0 are read from
				// AllWebParts. Older versions read the WebParts table, adding the Level filters
				// from 2007 on. In both cases ListTitle comes from a subquery on Lists, and parts
				// are ordered by tp_PartOrder descending.
				sSQL = "Select *, (select tp_Title from Lists where tp_ID = w.tp_ListId) as ListTitle From AllWebParts as w Where (tp_PageVersion = 0) AND (tp_IsCurrentVersion = 1) And tp_PageUrlId = (select Id from docs where SiteID = @SiteID And DirName = @DirName And LeafName = @LeafName And Level=1) And tp_Level=1 Order by tp_PartOrder desc";
			}
			else
			{
				sSQL = string.Concat("Select *, (select tp_Title from Lists where tp_ID = webparts.tp_ListId) as ListTitle From WebParts Where tp_PageUrlId = (select Id from docs where SiteID = @SiteID And DirName = @DirName And LeafName = @LeafName ", (base.SharePointVersion.IsSharePoint2007OrLater ? " And Level=1" : ""), ")", (base.SharePointVersion.IsSharePoint2007OrLater ? " And tp_Level=1" : ""), " order by tp_PartOrder desc");
			}
			DataTable dataTable = new DataTable();
			using (SqlConnection sqlConnection = new SqlConnection(this.ConnectionString))
			{
				sqlConnection.Open();
				using (SqlCommand sqlCommand = this.GetSqlCommand(sSQL, sqlConnection))
				{
					using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
					{
						// Parameters are added before Fill runs; Fill opens nothing new because
						// the connection is already open.
						sqlCommand.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
						sqlCommand.Parameters.Add(new SqlParameter("DirName", sDirName));
						sqlCommand.Parameters.Add(new SqlParameter("LeafName", sLeafName));
						sqlDataAdapter.Fill(dataTable);
					}
				}
			}
			StringWriter stringWriter = new StringWriter(new StringBuilder(1024));
			XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
			xmlTextWriter.WriteStartElement("WebParts");
			OperationReporting operationReporting = new OperationReporting();
			operationReporting.Start();
			try
			{
				foreach (DataRow row in dataTable.Rows)
				{
					// Each web part is written to its own buffer and copied into the outer
					// document only after it serializes fully. A failing row is logged and skipped
					// without leaving a half-written element.
					StringWriter webPartStringWriter = new StringWriter(new StringBuilder(1024));
					XmlTextWriter webPartXmlWriter = new XmlTextWriter(webPartStringWriter);
					try
					{
						string sWebPartId = (row["tp_ID"] is DBNull ? null : row["tp_ID"].ToString());
						this.DeserializeWebPartDataRow(row, sWebPartId, webPartXmlWriter);
						webPartXmlWriter.Flush();
						webPartXmlWriter.Close();
						xmlTextWriter.WriteRaw(webPartStringWriter.ToString());
					}
					catch (Exception exception)
					{
						operationReporting.LogError(exception, string.Format("Error occurred while retrieving web parts from page '{0}'", sWebPartPageServerRelativeUrl));
					}
				}
				// Per-row errors are caught inside the loop, so the closing element and object XML
				// are still written when some rows fail.
				xmlTextWriter.WriteEndElement();
				xmlTextWriter.Flush();
				xmlTextWriter.Close();
				operationReporting.LogObjectXml(stringWriter.ToString());
			}
			finally
			{
				operationReporting.End();
			}
			return operationReporting.ResultXml;
		}
	}
}
