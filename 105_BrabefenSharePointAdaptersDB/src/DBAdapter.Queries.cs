/*
 * DBAdapter queries that the other pieces call: the SQL server's database list, the
 * queries of GetListItemVersions, site-collection data, the SharePoint 2007+ and portal searches and the default
 * web-template lookup. Values go into the SQL as parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml;

namespace Brabefen.SharePoint.Adapters.DB
{
    public partial class DBAdapter
    {
        [ThreadStatic]
        private static object[] s_versionQueryValues;

        /// <summary>The server's databases as Databases/Database elements (AdapterType="DB", Server, Database, Url="/").</summary>
        public string GetSQLDatabaseList()
        {
            StringWriter text = new StringWriter();
            using (XmlTextWriter xml = new XmlTextWriter(text))
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                xml.WriteStartElement("Databases");
                using (SqlCommand command = GetSqlCommand("SELECT name FROM sys.databases WHERE state = 0 AND database_id > 4 ORDER BY name", connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        xml.WriteStartElement("Database");
                        xml.WriteAttributeString("AdapterType", "DB");
                        xml.WriteAttributeString("Server", m_sServer);
                        xml.WriteAttributeString("Database", reader.GetString(0));
                        xml.WriteAttributeString("Url", "/");
                        if (!CredentialsAreDefault)
                            xml.WriteAttributeString("UserName", Credentials.UserName);
                        xml.WriteEndElement();
                    }
                }
                xml.WriteEndElement();
            }
            return text.ToString();
        }

        /// <summary>Declares and fills @SiteID and the @File* values the version queries select, from @ListId and @ItemId.</summary>
        private StringBuilder ConstructCommonSQLHeaderForVersion(string listID, int itemID)
        {
            s_versionQueryValues = new object[] { new Guid(listID), itemID, new Guid(SiteID) };
            StringBuilder sql = new StringBuilder(512);
            sql.AppendLine("DECLARE @SiteID uniqueidentifier, @FileID uniqueidentifier, @FileDirRef nvarchar(256), @FileLeafRef nvarchar(128), @FileType int, @DocFlags int");
            sql.AppendLine("SELECT @SiteID = @VersionSiteId");
            sql.AppendLine("SELECT @FileID = Id, @FileDirRef = DirName, @FileLeafRef = LeafName, @FileType = Type, @DocFlags = DocFlags FROM Docs WHERE SiteId = @SiteID AND ListId = @ListId AND DoclibRowId = @ItemId");
            return sql;
        }

        /// <summary>Fresh parameters for the version queries of this thread (a command owns its parameters).</summary>
        private static SqlParameter[] VersionQueryParameters()
        {
            return new[]
            {
                new SqlParameter("@ListId", s_versionQueryValues[0]),
                new SqlParameter("@ItemId", s_versionQueryValues[1]),
                new SqlParameter("@VersionSiteId", s_versionQueryValues[2])
            };
        }

        private StringBuilder ConstructDocumentCurrentVersionSQL(string listID, int itemID, string fieldsList, string sqlHeader, string sqlMetaInfoColumn)
        {
            StringBuilder sql = new StringBuilder(1024);
            sql.Append("SELECT ").Append(sqlHeader).Append(sqlMetaInfoColumn);
            if (SharePointVersion.IsSharePoint2007OrLater)
                sql.Append("d.TimeLastModified AS _VersionModified, d.Size AS _FileSize, u.tp_UIVersion AS _VersionNumber, u.tp_UIVersionString AS _VersionString, ")
                   .Append(fieldsList)
                   .Append(" FROM AllUserData u JOIN AllDocs d ON d.SiteId = u.tp_SiteId AND d.ListId = u.tp_ListId AND d.DoclibRowId = u.tp_ID AND d.Level = u.tp_Level")
                   .Append(" WHERE u.tp_SiteId = @SiteID AND u.tp_ListId = @ListId AND u.tp_ID = @ItemId AND u.tp_IsCurrentVersion = 1 AND d.IsCurrentVersion = 1 AND u.tp_RowOrdinal = 0");
            else
                sql.Append("d.TimeLastModified AS _VersionModified, d.Size AS _FileSize, d.Version AS _VersionNumber, convert(varchar, d.Version) + '.0' AS _VersionString, ")
                   .Append(fieldsList)
                   .Append(" FROM UserData u JOIN Docs d ON d.SiteId = u.tp_SiteId AND d.ListId = u.tp_ListId AND d.DoclibRowId = u.tp_ID")
                   .Append(" WHERE u.tp_SiteId = @SiteID AND u.tp_ListId = @ListId AND u.tp_ID = @ItemId");
            return sql;
        }

        private StringBuilder ConstructDocumentVersionSQL(string listID, int itemID, string fieldsList, string sqlHeader, string sqlMetaInfoColumn)
        {
            StringBuilder sql = new StringBuilder(1024);
            sql.Append("SELECT ").Append(sqlHeader).Append(sqlMetaInfoColumn);
            if (SharePointVersion.IsSharePoint2007OrLater)
                sql.Append("v.TimeCreated AS _VersionModified, v.Size AS _FileSize, u.tp_UIVersion AS _VersionNumber, u.tp_UIVersionString AS _VersionString, ")
                   .Append(fieldsList)
                   .Append(" FROM AllUserData u JOIN AllDocVersions v ON v.SiteId = u.tp_SiteId AND v.Id = @FileID AND v.UIVersion = u.tp_UIVersion")
                   .Append(" WHERE u.tp_SiteId = @SiteID AND u.tp_ListId = @ListId AND u.tp_ID = @ItemId AND u.tp_IsCurrentVersion = 0 AND u.tp_RowOrdinal = 0");
            else
                sql.Append("v.TimeCreated AS _VersionModified, v.Size AS _FileSize, v.Version AS _VersionNumber, convert(varchar, v.Version) + '.0' AS _VersionString, ")
                   .Append(fieldsList)
                   .Append(" FROM UserData u JOIN DocVersions v ON v.SiteId = u.tp_SiteId AND v.Id = @FileID")
                   .Append(" WHERE u.tp_SiteId = @SiteID AND u.tp_ListId = @ListId AND u.tp_ID = @ItemId");
            return sql;
        }

        /// <summary>The site collection's settings from the Sites table; a column the database version lacks gives "".</summary>
        private void GetSiteData(string siteId, out string serverRelativeUrl, out string quotaId, out string quotaStorageLimit, out string quotaStorageWarning,
            out string rootWebGuid, out string rootSiteGuid, out string taxonomyListGuid, out string auditFlags, out string trimAuditLog,
            out string auditLogTrimmingCallout, out string auditLogTrimmingRetention, out string auditLogReportStorageLocation,
            out string experienceVersion, out string allowRssFeeds)
        {
            DataTable sites = new DataTable("Sites");
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            using (SqlCommand command = GetSqlCommand("SELECT * FROM Sites WHERE Id = @SiteId", connection))
            {
                command.Parameters.Add(new SqlParameter("SiteId", new Guid(siteId)));
                using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                    adapter.Fill(sites);
            }
            if (sites.Rows.Count == 0)
                throw new ArgumentException("No site collection " + siteId + " in " + Database);
            DataRow row = sites.Rows[0];
            Func<string, string> value = column => sites.Columns.Contains(column) && !(row[column] is DBNull) ? Convert.ToString(row[column]) : string.Empty;
            serverRelativeUrl = "/" + value("FullUrl");
            quotaId = value("QuotaTemplateId");
            quotaStorageLimit = value("DiskQuota");
            quotaStorageWarning = value("DiskWarning");
            rootWebGuid = value("RootWebId");
            rootSiteGuid = value("Id");
            taxonomyListGuid = value("TaxonomyListId");
            auditFlags = value("AuditFlags");
            trimAuditLog = value("TrimAuditLog");
            auditLogTrimmingCallout = value("AuditLogTrimmingCallout");
            auditLogTrimmingRetention = value("AuditLogTrimmingRetention");
            auditLogReportStorageLocation = value("AuditLogReportStorageLocation");
            experienceVersion = value("UIVersion");
            allowRssFeeds = value("AllowRssFeeds");
        }

        /// <summary>A SharePoint Portal Server 2003 database holds WSS 2.0 sites, so its search is the WSS 2.0 one.</summary>
        private void SearchPortalV2(string sSearchTerm, SPSearchParameters parameters, XmlTextWriter xmlWriter)
        {
            SearchWSS2(sSearchTerm, parameters, xmlWriter);
        }

        /// <summary>Searches documents, folders, lists and sites of SharePoint 2007 and later by name (Docs, Lists, UserData).</summary>
        private void Search07(string sSearchTerm, SPSearchParameters parameters, XmlTextWriter xmlWriter)
        {
            List<string> kinds = new List<string>();
            if (parameters.IncludeDocuments)
                kinds.Add("(d.Type = 0 AND d.DoclibRowId IS NOT NULL)");
            if (parameters.IncludeFolders)
                kinds.Add("(d.Type = 1 AND d.DoclibRowId IS NOT NULL)");
            if (parameters.IncludeLists)
                kinds.Add("(L.tp_ID IS NOT NULL)");
            if (parameters.IncludeSites)
                kinds.Add("(d.Type = 2)");
            if (kinds.Count == 0)
                return;
            StringBuilder sql = new StringBuilder(2048);
            sql.AppendLine("DECLARE @DirName nvarchar(260)");
            sql.AppendLine("SELECT @DirName = (FullUrl + '%') FROM Webs WHERE Id = @WebId");
            sql.Append("SELECT d.DirName AS Path, d.LeafName AS FileName, CASE WHEN d.Type = 2 THEN (SELECT Title FROM Webs WHERE Id = d.WebId) WHEN L.tp_ID IS NOT NULL THEN L.tp_Title ELSE d.LeafName END AS Title, ")
               .Append("d.DoclibRowId AS Id, I.tp_Title AS Author, I2.tp_Title AS Editor, d.TimeCreated AS Created, d.TimeLastModified AS Modified, d.Id AS GUID, d.Type AS Type, ")
               .Append("(SELECT tp_Title FROM Lists WHERE tp_ID = d.ListId) AS ListTitle, (SELECT tp_ServerTemplate FROM Lists WHERE tp_ID = d.ListId) AS ListTemplate, ")
               .Append("(SELECT Title FROM Webs WHERE Id = d.WebId) AS WebTitle, (SELECT FullUrl FROM Webs WHERE Id = d.WebId) AS WebPath, d.ListId, d.WebId, d.SiteId ")
               .Append("FROM Docs d LEFT JOIN Lists L ON L.tp_RootFolder = d.Id ")
               .Append("LEFT JOIN UserData U ON U.tp_SiteId = d.SiteId AND U.tp_ListId = d.ListId AND U.tp_ID = d.DoclibRowId ")
               .Append("LEFT JOIN UserInfo I ON I.tp_SiteID = d.SiteId AND I.tp_ID = U.tp_Author LEFT JOIN UserInfo I2 ON I2.tp_SiteID = d.SiteId AND I2.tp_ID = U.tp_Editor ")
               .Append("WHERE d.SiteId = @SiteId AND d.DirName LIKE @DirName AND d.LeafName LIKE @SearchTerm ESCAPE '\\' AND (").Append(string.Join(" OR ", kinds)).Append(")");
            if (!parameters.Recursive)
                sql.Append(" AND d.WebId = @WebId");
            if (parameters.ListID != null)
                sql.Append(" AND d.ListId = @ListId");
            if (parameters.CreatedBy != null)
                sql.Append(" AND (I.tp_Title LIKE @CreatedBy ESCAPE '\\' OR I.tp_Login LIKE @CreatedBy ESCAPE '\\')");
            if (parameters.ModifiedBy != null)
                sql.Append(" AND (I2.tp_Title LIKE @ModifiedBy ESCAPE '\\' OR I2.tp_Login LIKE @ModifiedBy ESCAPE '\\')");
            if (parameters.CreatedBefore != DateTime.MinValue)
                sql.Append(" AND d.TimeCreated <= @CreatedBefore");
            if (parameters.CreatedAfter != DateTime.MinValue)
                sql.Append(" AND d.TimeCreated >= @CreatedAfter");
            if (parameters.ModifiedBefore != DateTime.MinValue)
                sql.Append(" AND d.TimeLastModified <= @ModifiedBefore");
            if (parameters.ModifiedAfter != DateTime.MinValue)
                sql.Append(" AND d.TimeLastModified >= @ModifiedAfter");

            DataTable results = new DataTable("Results");
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            using (SqlCommand command = GetSqlCommand(sql.ToString(), connection))
            {
                AddSearchParameters(command, sSearchTerm, parameters);
                using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                    adapter.Fill(results);
            }
            foreach (DataRow row in results.Rows)
            {
                xmlWriter.WriteStartElement("Result");
                foreach (DataColumn column in results.Columns)
                    WriteDataRowColumn(row, column, column.ColumnName, xmlWriter);
                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>The values of a document search's parameters; the optional ones only where the search filters on them.</summary>
        private void AddSearchParameters(SqlCommand command, string sSearchTerm, SPSearchParameters parameters)
        {
            command.Parameters.Add(new SqlParameter("WebId", WebID));
            command.Parameters.Add(new SqlParameter("SiteId", SiteID));
            command.Parameters.Add(new SqlParameter("SearchTerm", sSearchTerm));
            if (parameters.ListID != null)
                command.Parameters.Add(new SqlParameter("ListId", parameters.ListID));
            if (parameters.CreatedBy != null)
                command.Parameters.Add(new SqlParameter("CreatedBy", parameters.CreatedBy));
            if (parameters.ModifiedBy != null)
                command.Parameters.Add(new SqlParameter("ModifiedBy", parameters.ModifiedBy));
            if (parameters.CreatedBefore != DateTime.MinValue)
                command.Parameters.Add(new SqlParameter("CreatedBefore", parameters.CreatedBefore));
            if (parameters.CreatedAfter != DateTime.MinValue)
                command.Parameters.Add(new SqlParameter("CreatedAfter", parameters.CreatedAfter));
            if (parameters.ModifiedBefore != DateTime.MinValue)
                command.Parameters.Add(new SqlParameter("ModifiedBefore", parameters.ModifiedBefore));
            if (parameters.ModifiedAfter != DateTime.MinValue)
                command.Parameters.Add(new SqlParameter("ModifiedAfter", parameters.ModifiedAfter));
        }

        /// <summary>The WebTemplate element of WebTemplates.xml in the template folder for "template#configuration", or null.</summary>
        private string GetDefaultWebTemplateXML(string webTemplate, string webConfiguration)
        {
            string folder = TemplateFolder.Get(string.IsNullOrEmpty(m_sCustomTemplateLocation) ? (m_bFindTemplatesLocally ? TemplateResourceLocation.Bin : TemplateResourceLocation.My) : TemplateResourceLocation.Other,
                SharePointVersion, m_sCustomTemplateLocation);
            XmlNode template = TemplateFolder.Load(Path.Combine(folder, "WebTemplates.xml")).SelectSingleNode("//WebTemplate[@Name='" + (webTemplate + "#" + webConfiguration).Replace("'", "") + "']");
            return template == null ? null : template.OuterXml;
        }
    }
}
