using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using Brabefen.Connectivity;
using Brabefen.Core.OperationLog;
using Brabefen.SharePoint.Adapters.Expert;
using Brabefen.SharePoint.Adapters.Properties;
using Brabefen.SharePoint.Adapters.Reports;
using Brabefen.SharePoint.Adapters.Security;
using Brabefen.SharePoint.Adapters.WSS;
using Brabefen.SharePoint.Common.Security;
using Brabefen.Utilities;
using Guid = System.Guid;

namespace Brabefen.SharePoint.Adapters.DB
{
	/// <summary>
	/// The SharePoint Database adapter for database reading operations on a SharePoint 2003/2007/2010/2013 server
	/// </summary>
	public partial class DBAdapter : SharePointAdapter, ISharePointReader, IDBReader, IDBWriter, IDB2013CheckOverride, ISharePointAdapterCommand, IMigrationExpertReports
	{
		private static List<string> SharePoint2003VersionedTemplateFields;

		private static string EscapeSqlLiteral(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		private static string GetFieldQueryForMultiValueUserField(string sFieldID, SharePointVersion spVersion)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("(SELECT " + string.Format("COALESCE((Select tp_Login from UserInfo Where tp_SiteID=@SiteID And tp_ID = j.tp_Id), (Select Title from {0} Where SiteID=@SiteID and ID = j.tp_Id)) ", spVersion.IsSharePoint2007OrLater ? "Groups" : "SiteGroups") + " + ',' ");
			sb.Append("FROM AllUserDataJunctions j ");
			if (spVersion.IsSharePoint2010OrLater)
			{
				sb.Append("WHERE u.tp_DocId = j.tp_DocId ");
				sb.Append("and u.tp_ListId = j.tp_SourceListId ");
			}
			else
			{
				sb.Append("WHERE u.tp_DirName = j.tp_DirName ");
				sb.Append("and u.tp_LeafName = j.tp_LeafName ");
			}
			sb.Append("and j.tp_DeleteTransactionId = 0 ");
			sb.Append("and j.tp_UIVersion = u.tp_UIVersion ");
			sb.Append("and j.tp_Level = u.tp_Level ");
			sb.Append("and j.tp_SiteId = @SiteID ");
			sb.Append("and j.tp_FieldId = '" + EscapeSqlLiteral(sFieldID) + "' ");
			sb.Append("ORDER BY j.tp_Id ");
			sb.Append("FOR XML PATH(''))");

			return sb.ToString();
		}

		private static string GetFieldQueryForMultiValueLookupField(string sFieldID, SharePointVersion spVersion)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("(SELECT CAST(tp_Id as varchar(max)) + ';#' ");
			sb.Append("FROM AllUserDataJunctions j ");
			if (spVersion.IsSharePoint2010OrLater)
			{
				sb.Append("WHERE u.tp_DocId = j.tp_DocId ");
				sb.Append("and u.tp_ListId = j.tp_SourceListId ");
			}
			else
			{
				sb.Append("WHERE u.tp_DirName = j.tp_DirName ");
				sb.Append("and u.tp_LeafName = j.tp_LeafName ");
			}
			sb.Append("and j.tp_DeleteTransactionId = 0 ");
			sb.Append("and j.tp_UIVersion = u.tp_UIVersion ");
			sb.Append("and j.tp_Level = u.tp_Level ");
			sb.Append("and j.tp_SiteId = @SiteID ");
			sb.Append("and j.tp_FieldId = '" + EscapeSqlLiteral(sFieldID) + "' ");
			sb.Append("ORDER BY j.tp_Id ");
			sb.Append("FOR XML PATH(''))");

			return sb.ToString();
		}

		#region AttachmentReader
		/// <summary>
		/// Gets the attachments.
		/// </summary>
		/// <param name="sListID">The List ID.</param>
		/// <param name="iItemID">The Item ID.</param>
		/// <returns></returns>
		public String GetAttachments(String sListID, Int32 iItemID)
		{
			DataTable results = new DataTable("Attachments");
			Hashtable externalizationData = null;
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				conn.Open();
				SqlCommand cmd = GetSqlCommand("proc_GetAllAttachmentsInfo", conn);
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.Add(new SqlParameter("SiteID", SiteID));
				cmd.Parameters.Add(new SqlParameter("WebID", WebID));
				cmd.Parameters.Add(new SqlParameter("ListID", sListID));
				cmd.Parameters.Add(new SqlParameter("ItemID", iItemID));

				SqlDataAdapter dAdapter = new SqlDataAdapter(cmd);
				dAdapter.Fill(results);

				if (SharePointVersion.IsSharePoint2007OrLater && results.Rows.Count > 0)
				{
					string[] sAllUrls = new string[results.Rows.Count];
					int i = 0;
					foreach (DataRow dr in results.Rows)
					{
						sAllUrls[i] = dr["Id"].ToString();
						i++;
					}

					externalizationData = GetExternalizationMetadata(sAllUrls, null, false, conn);
				}
			}
			StringWriter sw = new StringWriter(new StringBuilder(1024));
			XmlTextWriter xtw = new XmlTextWriter(sw);

			xtw.WriteStartElement("Attachments");

			foreach (DataRow dr in results.Rows)
			{
				xtw.WriteStartElement("Attachment");
				xtw.WriteAttributeString("DocID", dr["Id"].ToString());
				xtw.WriteAttributeString("LeafName", dr["LeafName"].ToString());

				if (externalizationData == null)
				{
					xtw.WriteAttributeString("IsExternalized", false.ToString());
				}
				else
				{
					DataRow drExtData = null;
					foreach (DataRow dataRow in externalizationData.Values)
					{
						if (dataRow["Id"].ToString() == dr["Id"].ToString())
						{
							drExtData = dataRow;
							break;
						}
					}
					if (drExtData != null)
					{
						ExternalizationUtils.WriteExternalizationData(drExtData, xtw);
						xtw.WriteAttributeString("_DocFlags", drExtData["_DocFlags"].ToString());
						xtw.WriteAttributeString("_FileSize", drExtData["_FileSize"].ToString());
					}
				}
				xtw.WriteEndElement();
			}
			xtw.WriteEndElement();

			return sw.ToString();
		}
		#endregion

		/// <summary>
		/// Gets the document version.
		/// </summary>
		/// <param name="docId">The doc id.</param>
		/// <param name="fileDirRef">The file dir ref.</param>
		/// <param name="fileLeafRef">The file leaf ref.</param>
		/// <param name="version">The version.</param>
		/// <returns></returns>
		public byte[] GetDocumentVersion(string docId, string fileDirRef, string fileLeafRef, int version)
		{
			if (DocumentVersionIsExternalized(docId, version))
			{
				return null;
			}

			if (SharePointVersion.IsSharePoint2013OrLater)
			{
				return UnshredDocuments(docId, Convert.ToInt16(FileLevel.Published), version);
			}

			string sqlSelectCommand = GetSqlQueryToRetrieveFileContents(docId, 0, version);

			return GetDocumentBinary(sqlSelectCommand);
		}

		/// <summary>
		/// Gets the document.
		/// </summary>
		/// <param name="docId">The doc id.</param>
		/// <param name="fileDirRef">The file dir ref.</param>
		/// <param name="fileLeafRef">The file leaf ref.</param>
		/// <param name="level">The level.</param>
		/// <returns></returns>
		public byte[] GetDocument(string docId, string fileDirRef, string fileLeafRef, int level)
		{
			if (DocumentIsExternalized(docId, level))
			{
				return null;
			}

			if(SharePointVersion.IsSharePoint2013OrLater)
			{
				return UnshredDocuments(docId, level, 0);
			}

			string sqlSelectCommand = GetSqlQueryToRetrieveFileContents(docId, level);

			return GetDocumentBinary(sqlSelectCommand);
		}

		/// <summary>
		/// Gets chunk size for Latest version of the document by reading the stream of bytes from a particular location in file content of the file
		/// </summary>
		/// <param name="docId">The document identifier.</param>
		/// <param name="fileDirRef">The file dir reference.</param>
		/// <param name="fileLeafRef">The file leaf reference.</param>
		/// <param name="level">The level.</param>
		/// <param name="chunkSizeInBytes">The chunk size in bytes.</param>
		/// <param name="seekValue">The seek value.</param>
		/// <returns></returns>
		public byte[] GetDocumentInChunks(string docId, string fileDirRef, string fileLeafRef, int level, long chunkSizeInBytes, long seekValue)
		{
			if (DocumentIsExternalized(docId, level))
			{
				return null;
			}

			var sqlSelectCommand = GetSqlQueryToRetrieveFileContents(docId, level);

			return GetDocumentChunk(sqlSelectCommand, chunkSizeInBytes, seekValue);
		}

		/// <summary>
		/// Gets chunk size for given version of the document by reading the stream of bytes from a particular location in file content of the file
		/// </summary>
		/// <param name="docId">The document identifier.</param>
		/// <param name="version">The version.</param>
		/// <param name="chunkSizeInBytes">The chunk size in bytes.</param>
		/// <param name="seekValue">The seek value.</param>
		/// <returns></returns>
		public byte[] GetDocumentVersionInChunks(string docId, int version, long chunkSizeInBytes, long seekValue)
		{
			if (DocumentVersionIsExternalized(docId, version))
			{
				return null;
			}

			string sqlSelectCommand = GetSqlQueryToRetrieveFileContents(docId, 0, version);

			return GetDocumentChunk(sqlSelectCommand, chunkSizeInBytes, seekValue);
		}

		/// <summary>
		/// Gets the path of the SharePoint 2013 unshreded blob in the temp directory.
		/// </summary>
		/// <param name="docId">The document id.</param>
		/// <param name="encryptionKey">The encryption key.</param>
		/// <param name="encryptionIV">The encryption iv.</param>
		/// <param name="level">The level.</param>
		/// <param name="version">The version.</param>
		/// <returns>The file path of the file created.</returns>
		public string GetSP2013FilePath(string docId, int level, int version, string encryptionKey, string encryptionIV)
		{
			OperationReporting reporting = new OperationReporting();
			reporting.Start();
			int sourceLevel = level;

			try
			{
				if (DocumentVersionIsExternalized(docId, version))
				{
					return null;
				}

				if (version > 0)
				{
					sourceLevel = Convert.ToInt16(FileLevel.Published);
				}

				var xmlResult = UnshredLargeDocuments(docId, sourceLevel, version, encryptionKey, encryptionIV);
				reporting.LogObjectXml(xmlResult);
			}
			catch (Exception ex)
			{
				reporting.LogError(ex, "GetSP2013FilePath Main");
			}
			finally
			{
				reporting.End();
			}

			return reporting.ResultXml;
		}

		private string GetSqlQueryToRetrieveFileContents(string docId, int level, int version = -1)
		{
			string sqlSelectCommand;

			if (version == -1)
			{
				if (SharePointVersion.IsSharePoint2010OrLater)
				{
					sqlSelectCommand = string.Format("SELECT Content, RbsId " +
						"FROM AllDocStreams s JOIN AllDocs d ON s.InternalVersion=d.InternalVersion AND s.Id=d.Id " +
						"WHERE d.ID = '{0}' AND d.Level = '{1}'",
						EscapeSqlLiteral(docId),
						level);
				}
				else if (SharePointVersion.IsSharePoint2007)
				{
					sqlSelectCommand = string.Format("SELECT Content FROM DocStreams WHERE ID = '{0}' AND LEVEL = '{1}'",
						EscapeSqlLiteral(docId),
						level);
				}
				else
				{
					sqlSelectCommand = string.Format("SELECT Content FROM Docs WHERE ID = '{0}'",
						EscapeSqlLiteral(docId));
				}
			}
			else
			{
				sqlSelectCommand = SharePointVersion.IsSharePoint2010OrLater ?
					string.Format("SELECT Content, RbsId \n" +
					" FROM AllDocStreams s JOIN AllDocVersions v ON s.Id=v.Id AND s.InternalVersion = v.InternalVersion \n" +
					" WHERE s.ID = '{0}' AND v.UIVersion='{1}'",
					EscapeSqlLiteral(docId),
					version) :
					"SELECT Content FROM DocVersions WHERE ID = '" + EscapeSqlLiteral(docId) + "' AND Version='" + version + "'";
			}

			return sqlSelectCommand;
		}

		private byte[] GetDocumentChunk(string query, long chunkSizeInBytes, long seekValue)
		{
			byte[] chunk = new byte[chunkSizeInBytes];

			using (var conn = new SqlConnection(ConnectionString))
			{
				conn.Open();
				using (var cmd = new SqlCommand(query, conn))
				{
					using (SqlDataReader sqlReader = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
					{
						if (sqlReader.Read())
						{
							int colIndex = sqlReader.GetOrdinal("Content");
							var bytesRead = sqlReader.GetBytes(colIndex, seekValue, chunk, 0, Convert.ToInt32(chunkSizeInBytes));

							if (bytesRead != chunk.Length)
							{
								throw new Exception("Data retreived is less than expected size. Please make sure correct chunk size is passed.");
							}
						}
					}
				}
			}

			return chunk;
		}

		private byte[] UnshredDocuments(string documentId, int fileLevel, int uiVersion)
		{
			//Gets the required information for calling the asr libraries.
			var encryptionKey = Utils.GetSymmetricAlgoEncryptionKey();
			var encryptionIV = Utils.GetSymmetricAlgoEncryptionIV();
			var argsParameters = BuildBlobUnshredderArguments(documentId, fileLevel, uiVersion, encryptionKey, encryptionIV, false);

			return UtilityLauncher.LaunchBlobUnshredder(argsParameters);
		}

		private string UnshredLargeDocuments(string documentId, int fileLevel, int uiVersion, string encryptionKey, string encryptionIV)
		{
			var argsParameters = BuildBlobUnshredderArguments(documentId, fileLevel, uiVersion, encryptionKey, encryptionIV, true);
			return UtilityLauncher.LaunchBlobUnshredderForLargeFiles(argsParameters);
		}

		private BlobUnshredderArgsBuilder BuildBlobUnshredderArguments(string documentId, int fileLevel, int uiVersion,
			string encryptionKey, string encryptionIV, bool isLargeFile)
		{
			return new BlobUnshredderArgsBuilder
			{
				ConnectionString = ConnectionString,
				DocumentId = new Guid(documentId),
				Level = (FileLevel)fileLevel,
				UIVersion = uiVersion,

				// for large files, users will pass directory path which contains all the chunks of data related to a file
				SaveFileName = isLargeFile ? GetChunkDirectoryForFile(documentId) : Path.GetTempFileName(),

				ChunkSize = AdapterConfigurationVariables.ChunkSizeForLargeFilesInMb,
				EncryptionKey = encryptionKey,
				EncryptionIV = encryptionIV,
				IsLargeFile = isLargeFile.ToString(),
				SharePointVersion = SharePointVersion.MajorVersion.ToString()
			};
		}

		private string GetChunkDirectoryForFile(string documentId)
		{
			var tempDir = Path.GetTempPath();
			var fileDirectory = Path.Combine(tempDir, documentId);

			if (!Directory.Exists(fileDirectory))
			{
				Directory.CreateDirectory(fileDirectory);
			}

			return fileDirectory;
		}

		private byte[] GetDocumentBinary(string query)
		{
			var results = new DataTable("Document");
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				conn.Open();
				using (SqlCommand cmd = GetSqlCommand(query, conn))
				using (SqlDataAdapter dAdapter = new SqlDataAdapter(cmd))
				{
					dAdapter.Fill(results);
				}
			}
			if (results.Rows.Count == 0)
			{
				return new byte[0];
			}
			if (results.Rows[0]["Content"] is DBNull)
			{
				if (results.Columns.Contains("RbsId") && !(results.Rows[0]["RbsId"] is DBNull))
				{
					return GetRbsBlobReference(results.Rows[0]["RbsId"] as byte[]);
				}
				return new byte[0];
			}
			return (byte[])results.Rows[0]["Content"];
		}

		#region IDBWriter Members

		/// <summary>
		/// Gets the document BLOB ref.
		/// </summary>
		/// <param name="sDocID">The S doc ID.</param>
		/// <param name="sFileDirRef">The S file dir ref.</param>
		/// <param name="sFileLeafRef">The S file leaf ref.</param>
		/// <param name="iLevel">The level.</param>
		/// <returns></returns>
		public byte[] GetDocumentBlobRef(string sDocID, string sFileDirRef, string sFileLeafRef, int iLevel)
		{
			if (DocumentIsExternalized(sDocID, iLevel))
			{
				if (SharePointVersion.IsSharePoint2013OrLater)
				{
					throw new NotSupportedException("Cannot retrieve binary of externalized dcocuments.");
				}

				string sqlSelectCommand;
				if (SharePointVersion.IsSharePoint2010OrLater)
				{
					sqlSelectCommand = "Select Content, RbsId From AllDocStreams s join AllDocs d on s.InternalVersion=d.InternalVersion and s.Id=d.Id where d.ID = '" + EscapeSqlLiteral(sDocID) + "' and d.Level=" + iLevel;
				}
				else if (SharePointVersion.IsSharePoint2007)
				{
					sqlSelectCommand = "Select Content From DocStreams where ID = '" + EscapeSqlLiteral(sDocID) + "' and Level = " + iLevel;
				}
				else
				{
					sqlSelectCommand = "Select Content From Docs where ID = '" + EscapeSqlLiteral(sDocID) + "'";
				}

				return GetDocumentBinary(sqlSelectCommand);
			}

			return null;
		}

		/// <summary>
		/// Gets the document version BLOB ref.
		/// </summary>
		/// <param name="sDocID">The S doc ID.</param>
		/// <param name="sFileDirRef">The S file dir ref.</param>
		/// <param name="sFileLeafRef">The S file leaf ref.</param>
		/// <param name="iVersion">The version.</param>
		/// <returns></returns>
		public byte[] GetDocumentVersionBlobRef(string sDocID, string sFileDirRef, string sFileLeafRef, int iVersion)
		{
			if (DocumentVersionIsExternalized(sDocID, iVersion))
			{
				if (SharePointVersion.IsSharePoint2013OrLater)
				{
					throw new NotSupportedException("Cannot retrieve binary of externalized dcocuments.");
				}

				String sqlSelectCommand;
				if (SharePointVersion.IsSharePoint2010OrLater)
				{
					sqlSelectCommand = "Select Content, RbsId From AllDocStreams s join AllDocVersions v on s.Id=v.Id and s.InternalVersion = v.InternalVersion where s.ID = '" + EscapeSqlLiteral(sDocID) + "' And v.UIVersion='" + iVersion + "'";
				}
				else
				{
					sqlSelectCommand = "Select Content From DocVersions where ID = '" + EscapeSqlLiteral(sDocID) + "' And Version='" + iVersion + "'";
				}

				return GetDocumentBinary(sqlSelectCommand);
			}

			return null;
		}

		private byte[] GetRbsBlobReference(byte[] rbsBlobId)
		{
			byte[] buffer = null;
			if ((rbsBlobId != null) && (rbsBlobId.Length == 14))
			{
				long blobNumber;
				int collectionId;
				DecodeRbsBlobReference(rbsBlobId, out blobNumber, out collectionId);
				EncodeRbsBlobReference(blobNumber, collectionId);
				using (SqlConnection conn = new SqlConnection(ConnectionString))
				{
					conn.Open();
					using (SqlCommand cmd = GetSqlCommand("SELECT store_blob_id FROM mssqlrbs_resources.rbs_internal_blobs WHERE blob_number = @blob_number AND collection_id = @collection_id", conn))
					{
						SqlParameter param = cmd.Parameters.Add("@blob_number", SqlDbType.BigInt);
						param.Value = blobNumber;
						param = cmd.Parameters.Add("@collection_id", SqlDbType.Int);
						param.Value = collectionId;
						using (SqlDataReader dataReader = cmd.ExecuteReader())
						{
							if (dataReader.Read())
							{
								buffer = dataReader.GetSqlBytes(0).Buffer;
							}
						}
					}
				}
			}
			return buffer ?? new byte[0];
		}

		private void DecodeRbsBlobReference(byte[] rbsBlobId, out long blobNumber, out int collectionId)
		{
			blobNumber = 0;
			for (int i = 0; i < 8; i++)
			{
				blobNumber += (long)rbsBlobId[i] << (8 * (7 - i));
			}
			collectionId = 0;
			for (int i = 0; i < 4; i++)
			{
				collectionId += rbsBlobId[i + 8] << (8 * (7 - i));
			}
		}

		private byte[] EncodeRbsBlobReference(long blobNumber, int collectionId)
		{
			// the reference consists of 14 bytes
			var buffer = new byte[14];
			buffer[13] = 0x02;
			for (int i = 0; i < 8; i++)
			{
				buffer[i] = (byte)(blobNumber / Math.Pow(256, 7 - i));
			}
			// the next part is the collection number
			for (int i = 0; i < 4; i++)
			{
				buffer[i + 8] = (byte)(collectionId / Math.Pow(256, 3 - i));
			}
			return buffer;
		}

		/// <summary>
		/// Determines whether the specified document exists.
		/// </summary>
		/// <param name="sDocumentServerRelativeUrl">The server relative url of the document</param>
		/// <returns></returns>
		public string HasDocument(string sDocumentServerRelativeUrl)
		{
			String sDirName, sLeafName;

			Utils.ParseUrlForLeafName(sDocumentServerRelativeUrl, out sDirName, out sLeafName);

			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				SqlCommand cmd = GetSqlCommand("SELECT * FROM docs WHERE DirName = @DIRNAME AND LeafName = @FILENAME", conn);
				cmd.Parameters.Add(new SqlParameter("DIRNAME", sDirName));
				cmd.Parameters.Add(new SqlParameter("FILENAME", sLeafName));

				SqlDataAdapter dAdapter = new SqlDataAdapter(cmd);
				DataTable resultTable = new DataTable();
				dAdapter.Fill(resultTable);

				if (resultTable.Rows.Count != 0)
					return Boolean.TrueString;
			}

			return Boolean.FalseString;
		}
		#endregion

		#region Workflow Support
		/// <summary>
		/// Determines whether the specified item has workflows.
		/// </summary>
		/// <param name="sListID">The ID of the list.</param>
		/// <param name="sItemID">The item GUID.</param>
		/// <returns></returns>
		public string HasWorkflows(string sListID, string sItemID)
		{
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				SqlCommand cmd = GetSqlCommand("SELECT * FROM Workflow WHERE ItemGUID = @ITEMID", conn);
				cmd.Parameters.Add("ITEMID", SqlDbType.UniqueIdentifier);
				cmd.Parameters["ITEMID"].Value = new Guid(sItemID);

				SqlDataAdapter dAdapter = new SqlDataAdapter(cmd);
				DataTable resultTable = new DataTable();
				dAdapter.Fill(resultTable);

				if (resultTable.Rows.Count != 0)
					return Boolean.TrueString;
			}

			return Boolean.FalseString;
		}

		/// <summary>
		///  Determines whether the specified listitem has unqiue permissions. 
		/// </summary>
		/// <param name="listID">The name(Guid) of the list</param>
		/// <param name="listItemID">The unique item id in the list</param>
		/// <returns></returns>
		public string HasUniquePermissions(string listID, int listItemID)
		{
			throw new NotSupportedException(Resources.HasUniquePermissionsNotNecessary);
		}
		#endregion

		/// <summary>
		/// Gets the list item versions.
		/// </summary>
		/// <param name="listID">The list ID.</param>
		/// <param name="itemID">The item ID.</param>
		/// <param name="fieldsXml">The list of fields.</param>
		/// <param name="configurationXml">The configuration xml.</param>
		/// <returns></returns>
		// use noOfLatestVersionsToGet = 0, to get all versions
		public string GetListItemVersions(string listID, int itemID, string fieldsXml, string configurationXml)
		{
			// we are having default values for parameters to avoid breaking backward compatibility
			// default value for noOfLatestVersionsToGet parameter is '0' which indicates to get all versions
			int noOfLatestVersionsToGet = 0;

			// on default, list base type is unknown => type '-1'
			ListType baseType = ListType.UnknownType;

			// we are having default values for parameters to avoid breaking backward compatibility
			// check for null for the parameter 'configurationXml'
			if (!string.IsNullOrEmpty(configurationXml))
			{
				XmlNode configurationNode = XmlUtility.StringToXmlNode(configurationXml);
				noOfLatestVersionsToGet = configurationNode.GetAttributeValueAsInt(XmlAttributeNames.noOfLatestVersionsToGet.ToString());

				var listIdentifierNode = configurationNode.SelectSingleNode(String.Format("//{0}", XmlElementNames.ListIdentifier));
				baseType = GetListBaseType(listID, listIdentifierNode, true);
			}

			// validate for wrong input
			if (noOfLatestVersionsToGet < 0)
			{
				throw new ArgumentOutOfRangeException("noOfLatestVersionsToGet", "value is less than zero");
			}

			if (SharePointVersion.IsSharePoint2003 && baseType == ListType.IssueTrackingList)
			{
				return GetListV2IssueVersions(listID, itemID, fieldsXml);
			}

			// Only for 2003's Document libraries, the docsdefaultprops columns are shifted
			// by approximately 10 columns, so we need to remap those columns for only 2003 Document libraries
			bool bSwapMetaInfoColumns = SharePointVersion.IsSharePoint2003
				&& baseType == ListType.DocumentLibrary
				&& AdapterConfigurationVariables.Swap2003DocMetaInfoColumns;


			Dictionary<string, string> columnNameMappingDictionary;
			List<string> fieldIDList;
			Dictionary<string, string> fieldMappingDictionary;
			string fieldsList = GetFieldsListForQuery(fieldsXml, SharePointVersion, baseType, out columnNameMappingDictionary, out fieldIDList, out fieldMappingDictionary);

			string sqlHeader = "@FileID AS UniqueId, @FileDirRef AS FileDirRef, @FileLeafRef AS FileLeafRef, @FileType AS FSObjType, @DocFlags AS _DocFlags, ";
			const string sStaticMetaInfoColumn = "MetaInfo AS _VersionMetaInfo, '' AS _VersionModifiedBy, ";
			string sqlMetaInfoColumn = SharePointVersion.IsSharePoint2007OrLater ?
				sStaticMetaInfoColumn + "[Level] AS _VersionLevel, CheckinComment AS _CheckinComment, " :
				sStaticMetaInfoColumn + "1 AS _VersionLevel, '' AS _CheckinComment, ";

			StringBuilder commonSQLHeader = ConstructCommonSQLHeaderForVersion(listID, itemID);
			StringBuilder documentCurrentVersionSQL = ConstructDocumentCurrentVersionSQL(listID, itemID, fieldsList, sqlHeader, sqlMetaInfoColumn);

			if (bSwapMetaInfoColumns)
			{
				fieldsList = GetFieldsListForQuery(fieldsXml, SharePointVersion, ListType.UnknownType, out columnNameMappingDictionary, out fieldIDList, out fieldMappingDictionary);
			}

			StringBuilder documentVersionSQL = ConstructDocumentVersionSQL(listID, itemID, fieldsList, sqlHeader, sqlMetaInfoColumn);

			DataTable dtVersions = new DataTable("Versions");
			DataTable dtVersionsCurrent = new DataTable("Versions");

			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				conn.Open();
				if (SharePointVersion.IsSharePoint2007OrLater)
				{
					PopulateVersionResultsUsingUnion(noOfLatestVersionsToGet, commonSQLHeader, documentCurrentVersionSQL, documentVersionSQL, dtVersions, dtVersionsCurrent, conn);
				}
				else
				{
					PopulateVersionResultsTwoQuery(commonSQLHeader, documentCurrentVersionSQL, documentVersionSQL, dtVersions, dtVersionsCurrent, conn);
				}
			}

			// aggregation of all version information
			if (dtVersionsCurrent.Rows.Count + dtVersions.Rows.Count == 0)
			{
				return null;
			}
			IEnumerable enumerable;

			if (SharePointVersion.IsSharePoint2003)
			{
				// Need to sort because queries used to get 2003 rows are created above and do not have ORDER BY _VersionNumber DESC
				ArrayList listOfInterest = new ArrayList();
				listOfInterest.AddRange(dtVersions.Rows);
				listOfInterest.AddRange(dtVersionsCurrent.Rows);
				SortedRowCollection sortedRows = new SortedRowCollection(listOfInterest, "_VersionNumber");

				Process2003VersionMetaInfo(fieldsXml, columnNameMappingDictionary, sortedRows);

				enumerable = sortedRows;
			}
			else
			{
				enumerable = dtVersions.Select(string.Empty, "_VersionNumber ASC");
			}

			// Pick up the property name with it
			StringBuilder result = new StringBuilder(2048);
			using (XmlWriter writer = XmlWriter.Create(result, _writerSettings))
			{
				// always wrap up in a new root node
				writer.WriteStartElement(XmlElementNames.rsdata.ToString());

				GetListItemOptions options = new GetListItemOptions();
				options.IncludeExternalizationData = true;

				GetListItemXML(enumerable, writer, columnNameMappingDictionary, fieldIDList, options, fieldMappingDictionary);

				// close root node
				writer.WriteEndElement();

				writer.Flush();
			}
			return result.ToString();
		}

		private void PopulateVersionResultsTwoQuery(StringBuilder commonSQLHeader, StringBuilder documentCurrentVersionSQL,
			StringBuilder documentVersionSQL, DataTable dtVersions, DataTable dtVersionsCurrent, SqlConnection conn)
		{
			var oldVersionSqlCommand = commonSQLHeader + documentVersionSQL.ToString();
			using (SqlCommand cmd = GetSqlCommand(oldVersionSqlCommand, conn))
			using (SqlDataAdapter dAdapter = new SqlDataAdapter(cmd))
			{
				cmd.Parameters.AddRange(VersionQueryParameters());
				dAdapter.Fill(dtVersions);
			}

			var currentVersionSqlCommand = commonSQLHeader + documentCurrentVersionSQL.ToString();
			using (SqlCommand cmd = GetSqlCommand(currentVersionSqlCommand, conn))
			using (SqlDataAdapter dAdapter = new SqlDataAdapter(cmd))
			{
				cmd.Parameters.AddRange(VersionQueryParameters());
				dAdapter.Fill(dtVersionsCurrent);
			}
		}

		private void PopulateVersionResultsUsingUnion(int noOfLatestVersionsToGet, StringBuilder commonSQLHeader, StringBuilder documentCurrentVersionSQL,
			StringBuilder documentVersionSQL, DataTable dtVersions, DataTable dtVersionsCurrent, SqlConnection conn)
		{
			StringBuilder finalResult = new StringBuilder(2048);

			finalResult.AppendLine(commonSQLHeader.ToString());

			finalResult.AppendLine(noOfLatestVersionsToGet > 0 ?
			                       	String.Format("SELECT TOP {0} * FROM (", noOfLatestVersionsToGet) :
			                       	"SELECT * FROM (");

			finalResult.AppendLine(documentVersionSQL.ToString());
			finalResult.AppendLine("UNION ALL");
			finalResult.AppendLine(documentCurrentVersionSQL.ToString());
			finalResult.AppendLine(") AS UnionResult");

			int lengthOfSqlQueryUpToOrderBy = finalResult.Length;

			finalResult.AppendLine("ORDER BY UnionResult._VersionNumber DESC");

			using (SqlCommand cmd = GetSqlCommand(finalResult.ToString(), conn))
			using (SqlDataAdapter dAdapter = new SqlDataAdapter(cmd))
			{
				cmd.Parameters.AddRange(VersionQueryParameters());
				dAdapter.Fill(dtVersions);
			}

			// case in which a document has maximum version as 2 or more,
			// but user wants to fetch 1 and we dont want to get older version in that case
			if (noOfLatestVersionsToGet > 0 && dtVersions.Rows.Count > 0)
			{
				string maximumVersionToGet = dtVersions.Rows[dtVersions.Rows.Count - 1]["_VersionString"].ToString();

				if(!string.IsNullOrEmpty(maximumVersionToGet) && !maximumVersionToGet.EndsWith(".0"))
				{
					var integerPartOfMaximumVersionToGet = maximumVersionToGet.IndexOf(".");
					string newFormattedMinumumVerion = string.Format("{0}.{1}", maximumVersionToGet.Substring(0, integerPartOfMaximumVersionToGet), 0);

					finalResult.Length = lengthOfSqlQueryUpToOrderBy;
					finalResult.AppendLine(string.Format("WHERE UnionResult._VersionString = '{0}'", EscapeSqlLiteral(newFormattedMinumumVerion)));

					using (SqlCommand cmd = GetSqlCommand(finalResult.ToString(), conn))
					using (SqlDataAdapter dAdapter = new SqlDataAdapter(cmd))
					{
						cmd.Parameters.AddRange(VersionQueryParameters());
						dAdapter.Fill(dtVersionsCurrent);
					}

					if (dtVersionsCurrent.Rows.Count > 0)
					{
						dtVersions.ImportRow(dtVersionsCurrent.Rows[0]);
					}
				}
			}
		}

		private void Process2003VersionMetaInfo(string sFields, Dictionary<string, string> columnNameMappingDictionary, SortedRowCollection sortedResults)
		{
			//for backwards compat should not actually get called
			if (!SharePointVersion.IsSharePoint2003) return;

			XmlNode fields = XmlUtility.StringToXmlNode(sFields);

			for (int i = 0; i < sortedResults.Count; i++)
			{
				DataRow results = (DataRow)sortedResults[i];

				if (!(results["_VersionMetaInfo"] is DBNull))
				{
					byte[] binaryMetaInfo = ((byte[])results["_VersionMetaInfo"]);
					Dictionary<string, string> dictMetaInfo = ParseMetaInfoStringToDictionary(binaryMetaInfo);

					string v;

					if (dictMetaInfo.TryGetValue("sourcecontrolcheckincomment", out v))
						results["_CheckinComment"] = v;

					if (dictMetaInfo.TryGetValue("modifiedby", out v))
					{
						v = v.Replace(@"\\", @"\");
						int pos = v.IndexOf("#");
						if (pos >= 0)
							v = v.Substring(pos + 1);
						results["_VersionModifiedBy"] = v;
					}

					//if i < the count, i.e. not the last one in the collection
					if (i < sortedResults.Count - 1)
					{
						foreach (DataColumn col in results.Table.Columns)
						{
							var key = col.ColumnName.ToLower();
							if (key == "modifiedby") continue;
							string sFieldName = columnNameMappingDictionary.ContainsKey(col.ColumnName)
							                    	? columnNameMappingDictionary[col.ColumnName]
							                    	: col.ColumnName;
							XmlNode field = fields.SelectSingleNode("//Fields/Field[@Name='" + sFieldName + "']");
							if (field != null)
							{
								bool wantedData = ((field.Attributes["FromTemplate"] == null) ||
								                   (field.Attributes["FromTemplate"].Value.ToLower().Equals("false")));

								if (wantedData || SharePoint2003VersionedTemplateFields.Contains(key))
								{
									string fieldValue;
									//need to decode the name coming from Field node in XML
									//and match again the 2003 restricted column names.
									bool keyFound = (dictMetaInfo.TryGetValue(System.Xml.XmlConvert.DecodeName(sFieldName).ToLower(), out fieldValue) || (sFieldName.Equals("ImageCreateDate") && dictMetaInfo.TryGetValue("imgdate", out fieldValue)));

									if (keyFound && !String.IsNullOrEmpty(fieldValue))
									{
										if (field.Attributes["Type"].Value == "User")
										{
											/*
											 * If the version value is a user name the name will be mapped to the user's source login.
											 */
											string sFoundSourceLogin;
											if (UserMap.TryGetValue(fieldValue, out sFoundSourceLogin))
												results[col.ColumnName] = sFoundSourceLogin;
										}
										else if (field.Attributes["Type"].Value == "Boolean")
										{
											/*
											 * Metainfo provides 'True/False' boolean values as '1/0' values.
											 * Map them back to 'True/False' values as per requirement.
											 */
											bool boolValue = fieldValue == "1" || fieldValue.Equals("true", StringComparison.OrdinalIgnoreCase);
											results[col.ColumnName] = boolValue;
										}
										else if (field.Attributes["Type"].Value == "DateTime")
										{
											DateTime dateValue;
											if (DateTime.TryParse(fieldValue, out dateValue))
											{
												if (TimeZone != null)
												{
													//dateValue is supposed to be in local time. The DateTime.Parse inherits the 
													//Sql server's time zone, which has to be manually changed from the local time zone
													//to UTC, once, as the other version dates are.
													dateValue = TimeZone.LocalTimeToUtc(dateValue);
												}
												results[col.ColumnName] = dateValue;
											}
											else
											{
												results[col.ColumnName] = DBNull.Value;
											}
										}
										else if (field.Attributes["Type"].Value == "Number")
										{
											//need to do this just to get around undetectable FromTemplate columns in metainfo
											//caused by a 2003 bug
											Double numValue;
											if (double.TryParse(fieldValue, out numValue))
											{
												results[col.ColumnName] = numValue;
											}
											else
											{
												results[col.ColumnName] = DBNull.Value;
											}
										}
										else if (field.Attributes["Type"].Value == "Note")
										{
											results[col.ColumnName] = fieldValue.Replace(@"\r\n", "\r\n");
										}
										else
										{
											results[col.ColumnName] = fieldValue;
										}
									}
									else
									{
										results[col.ColumnName] = DBNull.Value;
									}
								}
							}
						}
					}
				}

				if (i < sortedResults.Count - 1)
				{
					results["Modified"] = results["_VersionModified"];
					results["Created"] = results["_VersionModified"];
					results["Modified_x0020_By"] = results["_VersionModifiedBy"];
					results["Editor"] = results["_VersionModifiedBy"];
				}
			}
		}
	}
}
