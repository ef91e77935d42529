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

		private Dictionary<string, string> UserMap
		{
			get
			{
				if (this.m_userMap == null)
				{
					object mOLockUserMap = this.m_oLockUserMap;
					Monitor.Enter(mOLockUserMap);
					try
					{
						if (this.m_userMap == null)
						{
							Dictionary<string, string> strs = new Dictionary<string, string>();
							if (base.SharePointVersion.IsSharePoint2003)
							{
								DataTable dataTable = new DataTable("Users");
								DataTable dataTable1 = new DataTable("Groups");
								using (SqlConnection sqlConnection = new SqlConnection(this.ConnectionString))
								{
									SqlCommand sqlCommand = this.GetSqlCommand("Select tp_ID as ID, tp_Login as LoginName from userinfo where  tp_SiteID = @SiteID and tp_Deleted = 0", sqlConnection);
									sqlCommand.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
									SqlCommand sqlCommand1 = this.GetSqlCommand("Select ID, Title from SiteGroups Where SiteID=@SiteID", sqlConnection);
									sqlCommand1.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
									sqlConnection.Open();
									(new SqlDataAdapter(sqlCommand)).Fill(dataTable);
									(new SqlDataAdapter(sqlCommand1)).Fill(dataTable1);
								}
								foreach (DataRow row in dataTable.Rows)
								{
									strs.Add(row["ID"].ToString(), row["LoginName"].ToString());
								}
								foreach (DataRow dataRow in dataTable1.Rows)
								{
									strs.Add(dataRow["ID"].ToString(), dataRow["Title"].ToString());
								}
							}
							this.m_userMap = strs;
						}
					}
					finally
					{
						Monitor.Exit(mOLockUserMap);
					}
				}
				return this.m_userMap;
			}
		}

		public override string WebID
		{
			get
			{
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
				Nullable<int> locale = this._locale;
				if (!locale.HasValue)
				{
					this.GetSiteAndWebIDsByUrl(this.ServerRelativeUrl);
				}
				locale = this._locale;
				return locale.GetValueOrDefault();
			}
		}

		public decimal UTCOffset
		{
			get
			{
				if (this.m_utcDateOffset == null)
				{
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
					this.m_iTimeZoneID = new Nullable<int>(this.GetTimeZoneID());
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
					this.m_bIsPortal = new Nullable<bool>(this.GetIsPortal());
				}
				return this.m_bIsPortal.Value;
			}
		}

		public void GetSiteAndWebIDsByUrl(string sUrl)
		{
			string webByUrl = this.GetWebByUrl(sUrl);
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(webByUrl);
			this.m_sSiteID = xmlDocument.FirstChild.Attributes["SiteID"].Value;
			this.m_sWebID = xmlDocument.FirstChild.Attributes["WebID"].Value;
			XmlAttribute item = xmlDocument.FirstChild.Attributes["Locale"];
			if (item == null || string.IsNullOrEmpty(item.Value))
			{
				this._locale = new Nullable<int>(CultureInfo.CurrentUICulture.LCID);
			}
			else
			{
				this._locale = new Nullable<int>(int.Parse(item.Value));
			}
		}

		public override string GetServerVersion()
		{
			if (this.m_sqlServerVersion == null)
			{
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
			string str = null;
			DataTable dataTable = new DataTable("Version");
			using (SqlConnection sqlConnection = new SqlConnection(this.ConnectionString))
			{
				try
				{
					sqlConnection.Open();
					string str1 = "DECLARE @VersionsTable AS INTEGER SELECT @VersionsTable = col_length('Versions', 'Version') IF (@VersionsTable > 0) SELECT Version FROM Versions WHERE VersionId = '00000000-0000-0000-0000-000000000000' ORDER BY Id DESC ELSE SELECT Version FROM SystemVersion";
					SqlCommand sqlCommand = this.GetSqlCommand(str1, sqlConnection);
					(new SqlDataAdapter(sqlCommand)).Fill(dataTable);
					if (dataTable.Rows.Count <= 0 || dataTable.Rows[0]["Version"] is DBNull)
					{
						throw new Exception("SharePoint version does not exist in database, this may indicate database corruption.");
					}
					str = dataTable.Rows[0]["Version"].ToString();
				}
				catch (Exception exception1)
				{
					Exception exception = exception1;
					throw new Exception(string.Concat("Error trying to retrieve the SharePoint version from the database. Message: ", exception.Message), exception);
				}
			}
			return str;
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
					SharePointAdapterCommands valueAsEnumValue = commandName.GetValueAsEnumValue<SharePointAdapterCommands>();
					SharePointAdapterCommands sharePointAdapterCommand = valueAsEnumValue;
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
				operationReporting.End();
			}
			return operationReporting.ResultXml;
		}

		private void GetListByTitle(string commandConfigurationXml, OperationReporting opResult)
		{
			GetListByNameConfiguration getListByNameConfiguration = commandConfigurationXml.Deserialize<GetListByNameConfiguration>();
			opResult.LogObjectXml(string.Empty);
		}

		public string GetWebPartPage(string sWebPartPageServerRelativeUrl)
		{
			string str = "";
			string str1 = "";
			Utils.ParseUrlForLeafName(sWebPartPageServerRelativeUrl, out str, out str1);
			string str2 = "";
			if (base.SharePointVersion.IsSharePoint2013OrLater)
			{
				str2 = "SELECT D.Id AS UniqueId, D.DirName AS FileDirRef, D.LeafName AS FileLeafRef, D.MetaInfo AS MetaInfo, D.SetupPath AS TemplateFile, D.DocFlags AS DocFlags, S.Content AS Content FROM Docs D LEFT JOIN DocStreams S ON (D.Id = S.DocId) WHERE (D.SiteID = @SITE_ID) AND (D.DirName = @DIR_NAME) AND (D.LeafName = @LEAF_NAME)";
			}
			else if (!base.SharePointVersion.IsSharePoint2010OrLater)
			{
				str2 = (!base.SharePointVersion.IsSharePoint2007OrLater ? "SELECT D.Id AS UniqueId, D.DirName AS FileDirRef, D.LeafName AS FileLeafRef, D.MetaInfo AS MetaInfo, D.SetupPath AS TemplateFile, D.DocFlags AS DocFlags, D.Content AS Content FROM Docs D WHERE (D.SiteID = @SITE_ID) AND (D.DirName = @DIR_NAME) AND (D.LeafName = @LEAF_NAME)" : "SELECT D.Id AS UniqueId, D.DirName AS FileDirRef, D.LeafName AS FileLeafRef, D.MetaInfo AS MetaInfo, D.SetupPath AS TemplateFile, D.DocFlags AS DocFlags, S.Content AS Content FROM Docs D LEFT JOIN DocStreams S ON (D.Id = S.Id) AND (D.Level = S.Level) WHERE (D.SiteID = @SITE_ID) AND (D.DirName = @DIR_NAME) AND (D.LeafName = @LEAF_NAME)");
			}
			else
			{
				str2 = "SELECT D.Id AS UniqueId, D.DirName AS FileDirRef, D.LeafName AS FileLeafRef, D.MetaInfo AS MetaInfo, D.SetupPath AS TemplateFile, D.DocFlags AS DocFlags, S.Content AS Content FROM Docs D LEFT JOIN AllDocStreams S ON (D.Id = S.Id) WHERE (D.SiteID = @SITE_ID) AND (D.DirName = @DIR_NAME) AND (D.LeafName = @LEAF_NAME)";
			}
			DataTable dataTable = new DataTable("Web part page");
			using (SqlConnection sqlConnection = new SqlConnection(this.ConnectionString))
			{
				using (SqlCommand sqlCommand = this.GetSqlCommand(str2, sqlConnection))
				{
					sqlCommand.Parameters.Add(new SqlParameter("SITE_ID", this.SiteID));
					sqlCommand.Parameters.Add(new SqlParameter("DIR_NAME", str));
					sqlCommand.Parameters.Add(new SqlParameter("LEAF_NAME", str1));
					using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
					{
						sqlDataAdapter.Fill(dataTable);
					}
				}
			}
			if (dataTable.Rows.Count <= 0)
			{
				return null;
			}
			StringWriter stringWriter = new StringWriter(new StringBuilder());
			XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
			xmlTextWriter.WriteStartElement("WebPartPage");
			this.WriteDataRowColumn(dataTable.Rows[0], dataTable.Columns["UniqueId"], xmlTextWriter);
			this.WriteDataRowColumn(dataTable.Rows[0], dataTable.Columns["FileDirRef"], xmlTextWriter);
			this.WriteDataRowColumn(dataTable.Rows[0], dataTable.Columns["FileLeafRef"], xmlTextWriter);
			string str3 = dataTable.Rows[0]["TemplateFile"].ToString();
			if (base.SharePointVersion.IsSharePoint2003 && str3.Contains("|"))
			{
				str3 = str3.Substring(0, str3.IndexOf('|'));
			}
			if (this.CurrentWebTemplate.Equals("MPS", StringComparison.InvariantCultureIgnoreCase))
			{
				str3 = string.Empty;
			}
			xmlTextWriter.WriteAttributeString("TemplateFile", str3);
			int num = int.Parse(dataTable.Rows[0]["DocFlags"].ToString());
			if ((num & 64) <= 0)
			{
				xmlTextWriter.WriteAttributeString("Unghosted", "false");
			}
			else
			{
				xmlTextWriter.WriteAttributeString("Unghosted", "true");
			}
			if ((num & 128) <= 0)
			{
				xmlTextWriter.WriteAttributeString("HasPersonalizedView", "false");
			}
			else
			{
				xmlTextWriter.WriteAttributeString("HasPersonalizedView", "true");
			}
			string str4 = this.ConvertDatabaseHexToString(dataTable.Rows[0], dataTable.Columns["Content"]);
			str4 = Utils.HexToText(str4);
			if (!string.IsNullOrEmpty(str4))
			{
				WebPartUtils.ParseWebPartPageToXml(xmlTextWriter, str4);
			}
			OperationReportingResult operationReportingResult = new OperationReportingResult(this.GetWebPartsOnPage(sWebPartPageServerRelativeUrl));
			xmlTextWriter.WriteRaw(operationReportingResult.ObjectXml);
			xmlTextWriter.WriteEndElement();
			xmlTextWriter.Flush();
			xmlTextWriter.Close();
			return this.GetUpdatedOperationReportingResultObject(stringWriter.ToString(), operationReportingResult);
		}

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

		private string ConvertDatabaseHexToString(DataRow dr, DataColumn c)
		{
			string str = null;
			if (dr[c] is DBNull)
			{
				return null;
			}
			if (c.DataType == typeof(byte[]))
			{
				object obj = dr[c];
				StringBuilder stringBuilder = new StringBuilder(100);
				stringBuilder.Append("0x");
				byte[] objArray = (byte[])obj;
				for (int i = 0; i < (int)objArray.Length; i++)
				{
					byte num = objArray[i];
					stringBuilder.Append(string.Format("{0:X2}", num));
				}
				str = stringBuilder.ToString();
			}
			return str;
		}

		public static byte[] ConvertStringToDatabaseHex(string hex)
		{
			if (hex.StartsWith("0x"))
			{
				hex = hex.Substring(2, hex.Length - 2);
			}
			int length = hex.Length;
			byte[] num = new byte[length / 2];
			for (int i = 0; i < length; i += 2)
			{
				num[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
			}
			return num;
		}

		public string GetDocumentId(string sDocUrl)
		{
			string str = (sDocUrl.StartsWith("/") || sDocUrl.StartsWith("\\") ? sDocUrl.Substring(1) : sDocUrl);
			int num = str.LastIndexOfAny(new char[] { '\\', '/' });
			string str1 = str.Substring(0, num);
			string str2 = str.Substring(num + 1);
			using (SqlConnection sqlConnection = new SqlConnection(this.ConnectionString))
			{
				DataTable dataTable = new DataTable("Doc ID");
				using (SqlCommand sqlCommand = this.GetSqlCommand("SELECT Id AS DocID FROM docs WHERE DirName = @DIRNAME AND LeafName = @FILENAME", sqlConnection))
				{
					sqlCommand.Parameters.Add(new SqlParameter("DIRNAME", str1));
					sqlCommand.Parameters.Add(new SqlParameter("FILENAME", str2));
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
			bool flag = false;
			OperationReportingResult operationReportingResult = new OperationReportingResult(this.GetWebPartsOnPage(sWebPartPageServerRelativeUrl));
			if (operationReportingResult.ErrorOccured)
			{
				return Convert.ToString(true);
			}
			string objectXml = operationReportingResult.ObjectXml;
			if (!string.IsNullOrEmpty(objectXml))
			{
				XmlNodeList xmlNodeLists = XmlUtility.StringToXmlNode(objectXml).SelectNodes(".//WebPart");
				if (xmlNodeLists.Count > 0)
				{
					flag = true;
				}
			}
			return Convert.ToString(flag);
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
			string str = "";
			string str1 = "";
			Utils.ParseUrlForLeafName(sWebPartPageServerRelativeUrl, out str, out str1);
			string str2 = "";
			if (base.SharePointVersion.IsSharePoint2013OrLater)
			{
				str2 = "Select *, (select tp_Title from Lists where tp_ID = w.tp_ListId) as ListTitle From AllWebParts as w Where (tp_PageVersion = 0) AND (tp_IsCurrentVersion = 1) And tp_PageUrlId = (select Id from docs where SiteID = @SiteID And DirName = @DirName And LeafName = @LeafName And Level=1) And tp_Level=1 Order by tp_PartOrder desc";
			}
			else
			{
				str2 = string.Concat("Select *, (select tp_Title from Lists where tp_ID = webparts.tp_ListId) as ListTitle From WebParts Where tp_PageUrlId = (select Id from docs where SiteID = @SiteID And DirName = @DirName And LeafName = @LeafName ", (base.SharePointVersion.IsSharePoint2007OrLater ? " And Level=1" : ""), ")", (base.SharePointVersion.IsSharePoint2007OrLater ? " And tp_Level=1" : ""), " order by tp_PartOrder desc");
			}
			DataTable dataTable = new DataTable();
			using (SqlConnection sqlConnection = new SqlConnection(this.ConnectionString))
			{
				sqlConnection.Open();
				using (SqlCommand sqlCommand = this.GetSqlCommand(str2, sqlConnection))
				{
					using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
					{
						sqlCommand.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
						sqlCommand.Parameters.Add(new SqlParameter("DirName", str));
						sqlCommand.Parameters.Add(new SqlParameter("LeafName", str1));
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
					StringWriter stringWriter1 = new StringWriter(new StringBuilder(1024));
					XmlTextWriter xmlTextWriter1 = new XmlTextWriter(stringWriter1);
					try
					{
						string str3 = (row["tp_ID"] is DBNull ? null : row["tp_ID"].ToString());
						this.DeserializeWebPartDataRow(row, str3, xmlTextWriter1);
						xmlTextWriter1.Flush();
						xmlTextWriter1.Close();
						xmlTextWriter.WriteRaw(stringWriter1.ToString());
					}
					catch (Exception exception)
					{
						operationReporting.LogError(exception, string.Format("Error occurred while retrieving web parts from page '{0}'", sWebPartPageServerRelativeUrl));
					}
				}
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
