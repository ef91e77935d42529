/*
 * Builds T-SQL batches that read SharePoint list items straight from content database tables, runs
 * them, and turns the rows into a ListItems XML document. GetListItems and GetListItemsByQuery
 * resolve the list's base type from the settings XML and call BuildListItemsQuery. That method
 * completes the fields XML and calls GetFieldsListForQuery, which returns the select-list plus
 * three lookup collections: shortened alias names, multi-value aliases and taxonomy text-field
 * links. After the rows are filled into a DataTable, GetListItemXML writes one ListItem per row
 * through WriteDataRowValues and WriteDataRowColumn, and those lookup collections must travel with
 * the rows. GetListV2IssueVersions follows the same path for every stored version of one issue
 * item.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using Brabefen.SharePoint.Adapters.Expert;
using Brabefen.Utilities;

namespace Brabefen.SharePoint.Adapters.DB
{
    public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride, ISharePointAdapterCommand, IMigrationExpertReports
	{
        /// <summary>
        /// Formats double-typed column values in WriteDataRowColumn, together with s_CultureInfo.
        /// </summary>
        private static DoubleConverter s_DoubleConverter;

        /// <summary>
        /// Culture passed to s_DoubleConverter when a double column is written as an attribute.
        /// </summary>
        private static CultureInfo s_CultureInfo;

		/// <summary>
		/// Returns one T-SQL batch text. The batch resolves the list's root folder, SiteID, base
		/// type and template into variables, then selects the item rows. A null or empty
		/// sParentFolder means the list root. sIDs is a comma-separated integer list or null for
		/// all items. The out collections come from GetFieldsListForQuery and must be handed to the
		/// XML writer along with the rows.
		/// </summary>
		public String BuildListItemsQuery(String sListID, String sIDs, String sFields, String sParentFolder, ListType listType, 
            Boolean bRecursive, ListItemQueryType itemTypes, out Dictionary<string, string> columnNameMappingDictionary, out List<string> multiValueFields, out Dictionary<string, string> taxonomyFields, string filterQuery = null)
		{
			string sqlFields = sFields;
		    string sDirName;
            if (string.IsNullOrEmpty(sParentFolder))
                sDirName = "NULL";
            else
            {
                // Single quotes are doubled because the folder is embedded in an N'...' literal.
                sDirName = sParentFolder.Replace("'", "''");
                // '[' is prefixed with '|' because the recursive match uses LIKE ... ESCAPE '|',
                // where a bare '[' would open a character class. For example, a folder Docs/[a]b's
                // becomes N'Docs/|[a]b''s'.
                sDirName = sDirName.Replace("[", "|[");
                sDirName = string.Format("N'{0}'", sDirName);
            }

		    // When the caller gives no field XML, the whole field set comes from GetFields with
		    // false.
		    if (string.IsNullOrEmpty(sqlFields))
			    sqlFields = GetFields(sListID, false);
            else
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver stops the XmlDocument from fetching external DTDs or entities
                // while parsing caller XML.
                doc.XmlResolver = null;
                doc.LoadXml(sqlFields);

                XmlNodeList fields = doc.SelectNodes("//Fields/Field");

                if (fields != null)
                {
                    // This document is loaded lazily and at most once per call, and only if some
                    // field lacks ColName or Type.
                    XmlDocument propertiesDoc = null;

                    foreach (XmlNode field in fields)
                    {
                        if (field == null) continue;

                        var name = field.Attributes != null && field.Attributes["Name"] != null ? field.Attributes["Name"].Value : null;
                        var colName = field.Attributes != null && field.Attributes["ColName"] != null ? field.Attributes["ColName"].Value : null;
                        var type = field.Attributes != null && field.Attributes["Type"] != null ? field.Attributes["Type"].Value : null;

                        // A field without a Name cannot be looked up, so it stays in the XML
                        // unchanged.
                        if (string.IsNullOrEmpty(name)) continue;

                        // Missing ColName or Type values are filled in from the field definitions
                        // that GetFields returns with true, matched by Name.
                        if (string.IsNullOrEmpty(colName) || string.IsNullOrEmpty(type))
                        {
                            if (propertiesDoc == null)
                            {
                                var xmlFields = GetFields(sListID, true);
                                propertiesDoc = new XmlDocument();
                                propertiesDoc.LoadXml(xmlFields);
                            }

                            var reader = propertiesDoc.SelectSingleNode($"//Fields/Field[@Name='{name}']");
                            if (reader != null && reader.Attributes != null)
                            {
                                if (reader.Attributes["ColName"] != null)
                                {
                                    // An existing but empty attribute is overwritten in place;
                                    // otherwise the stored attribute is appended. Append replaces
                                    // any same-named attribute, so a field missing only Type also
                                    // has a non-empty ColName replaced by the stored one.
                                    if (field.Attributes["ColName"] != null && string.IsNullOrEmpty(field.Attributes["ColName"].Value))
                                    {
                                        field.Attributes["ColName"].Value = reader.Attributes["ColName"].Value;
                                    }
                                    else
                                    {
                                        // ImportNode is required because an attribute owned by
                                        // propertiesDoc cannot be appended to a node of doc.
                                        var attr1 = (XmlAttribute) doc.ImportNode(reader.Attributes["ColName"], true);
                                        field.Attributes.Append(attr1);
                                    }
                                }

                                if (reader.Attributes["Type"] != null)
                                {
                                    if (field.Attributes["Type"] != null && string.IsNullOrEmpty(field.Attributes["Type"].Value))
                                    {
                                        field.Attributes["Type"].Value = reader.Attributes["Type"].Value;
                                    }
                                    else
                                    {
                                        var attr2 = (XmlAttribute)(doc.ImportNode(reader.Attributes["Type"], true));
                                        field.Attributes.Append(attr2);
                                    }
                                }
                            }
                        }
                    }

                    // The completed XML replaces the caller's field list for the rest of the
                    // method.
                    sqlFields = doc.OuterXml;
                }
            }

            // Turns the field XML into select expressions and fills the three out collections.
            string fieldsQuery = GetFieldsListForQuery(sqlFields, SharePointVersion, listType, out columnNameMappingDictionary, out multiValueFields, out taxonomyFields);

            // The list ID is concatenated into SQL string literals several times below, so its
            // quotes are doubled once here.
            sListID = sListID?.Replace("'", "''");

            // ToIdList re-parses every ID as an integer, so a non-numeric entry throws before any
            // SQL is built.
            if (sIDs != null)
                sIDs = ToIdList(sIDs);
				
			// Stays empty for the items-and-folders case, so no type filter is applied.
			string sItemTypeWhereClause = "";
			// For base template 108 the CASE makes the test d.Type = d.Type, so rows of any type
			// pass. For other lists only rows with Type 0 are kept.
			if (itemTypes == ListItemQueryType.ItemsOnly)
			{
                //This is the same logic used in DALServer's sp2k_GetListItems. It is necessary
                //when the list being queried for is a doc lib to make sure we dont't return the
                //hidden containers of document bundles in doc sets
				sItemTypeWhereClause = " And d.Type= (CASE WHEN @BaseTemplate = 108 THEN d.Type ELSE 0 END) ";
			}
			else if (itemTypes == ListItemQueryType.FoldersOnly)
			{
				// Keeps only rows whose d.Type is 1.
				sItemTypeWhereClause = " And d.Type= 1";
			}

			// The batch is built as plain text. Every value in it is either escaped above or
			// parsed as an integer.
			StringBuilder sbQuery = new StringBuilder(2048);
			sbQuery.Append("Declare @SiteID uniqueidentifier\n");
			sbQuery.Append("Declare @RootDirName nvarchar(257)\n");
			sbQuery.Append("Declare @DirName nvarchar(257)\n");
			sbQuery.Append("Declare @BaseType int\n");
            sbQuery.Append("Declare @BaseTemplate int\n");
			sbQuery.Append("\n");

			sbQuery.Append("-- Determine the DirName, BaseType and SiteID from the Lists joined onto Docs\n");
            // Joins the list to its root folder row. For example, DirName "sites/a" with LeafName
            // "Docs" gives "sites/a/Docs", and an empty DirName gives just "Docs".
            sbQuery.Append("Select @RootDirName=DirName + (CASE WHEN DirName = '' THEN '' ELSE '/' END) + LeafName , @BaseType = tp_BaseType, @BaseTemplate = tp_ServerTemplate, @SiteID = SiteID\n");
			sbQuery.Append("from lists l , docs d\n");
			sbQuery.Append("where l.tp_id = '" + sListID + "'\n");
			sbQuery.Append("and l.tp_rootfolder = d.id\n");
			sbQuery.AppendLine();
			sbQuery.AppendLine("-- Sanitise @RootDirName incase that has any open square bracket");
			// The root path gets the same '[' escaping as the caller's folder, because it can
			// become @DirName.
			sbQuery.AppendLine("SET @RootDirName = REPLACE (@RootDirName,'[','|[')");
			sbQuery.AppendLine();
			sbQuery.Append("-- Get a default value for the DirName\n");
			// sDirName is either the literal NULL or the escaped N'...' literal built above.
			sbQuery.Append("Select @DirName=" + sDirName + "\n");
			sbQuery.Append("-- Get a default value for the DirName\n");
			// A null folder falls back to the list's root folder.
			sbQuery.Append("if (@DirName is Null)\n");
			sbQuery.Append("\tSelect @DirName = @RootDirName\n");
			sbQuery.Append("\n");
			sbQuery.Append("\tSelect @DirName = @DirName \n");
			sbQuery.Append("-- If we are SharePoint2007, or based on a DocLib, get data from the Docs table.\n");
			sbQuery.Append("-- But only if we are SharePoint 2007 can we get the permissions scope info.\n");
			// From SharePoint 2007 on, a single Docs-based select is always emitted. Older
			// versions get a batch that branches on @BaseType when it runs.
			if (SharePointVersion.IsSharePoint2007OrLater)
			{
				// ScopeUrl from Perms is read later by GetListItemXML to decide
				// HasUniquePermissions.
				sbQuery.Append("  Select d.Id as UniqueId, d.DirName as FileDirRef, d.LeafName as FileLeafRef, d.Type as FSObjType, d.Size as _FileSize, d.DocFlags as _DocFlags, d.SetupPath as _SetupPath, p.ScopeUrl as ScopeUrl");
				if (SharePointVersion.IsSharePoint2010OrLater)
				{
					// MetaInfo is written by GetListItemXML through ExtractMetaInfoProperty and
					// skipped in WriteDataRowValues.
					sbQuery.Append(", d.MetaInfo as MetaInfo");
				}
				if (!SharePointVersion.IsSharePoint2013OrLater && SharePointVersion.IsSharePoint2010)
				{
					// RbsId is selected only for SharePoint 2010 exactly, never for 2013 or later.
					sbQuery.Append(", (Select RbsId from AllDocStreams s where s.InternalVersion=d.InternalVersion and s.Id=d.Id) as RbsId ");
				}
				// Always true inside this branch, so the field list is always appended here.
				if (SharePointVersion.IsSharePoint2007OrLater)
				{
					sbQuery.Append(", " + fieldsQuery + "\n");
				}
				if (SharePointVersion.IsSharePoint2013OrLater)
				{
				    // 2013 and later read AllUserData and must filter explicitly to current,
				    // non-calculated, non-deleted rows. Earlier versions read the UserData view.
				    sbQuery.Append("  From Docs d join Perms p on d.ScopeId=p.ScopeId, AllUserData u \n");
				    sbQuery.Append("  Where tp_IsCurrentVersion = CONVERT(bit, 1) AND tp_CalculatedVersion = 0 AND tp_DeleteTransactionId = 0x \n");
				    sbQuery.Append("     AND d.SiteID = @SiteID \n");
				}
				else
					sbQuery.Append("  From Docs d join Perms p on d.ScopeId=p.ScopeId, UserData u \n  Where d.SiteID = @SiteID \n");
				// Recursive mode matches the folder itself or any descendant. For example,
				// @DirName Docs matches Docs and Docs/a/b but not Docs2.
				sbQuery.Append(bRecursive ? "  And (d.Dirname=@DirName or d.Dirname like (@DirName + '/%') ESCAPE '|') \n" : "  And d.Dirname = @DirName \n");
				sbQuery.Append("  And d.ListId='" + sListID + "' \n");
				sbQuery.Append(sItemTypeWhereClause);
                if (!string.IsNullOrEmpty(filterQuery))
                {
                    // filterQuery is appended verbatim after the type clause, so it must be a
                    // complete predicate fragment that begins with a conjunction.
                    sbQuery.Append(filterQuery);
                }
                // The IDs were already normalised by ToIdList, so only digits and commas reach
                // this IN list.
                sbQuery.Append(sIDs != null ? "  And d.DocLibRowId In (" + sIDs + ") \n" : "");
				sbQuery.Append(SharePointVersion.IsSharePoint2007OrLater ? "  And d.IsCurrentVersion = 1 \n" : "");
				sbQuery.Append("  And u.tp_IsCurrent = 1\n");
				sbQuery.Append("  And u.tp_ListID = '" + sListID + "' \n");
				// Links each document row to its list item row through the item ID.
				sbQuery.Append("  And u.tp_ID = d.DocLibRowID \n");
				// Getting RowOrdinal for only first row, because we are not using it except for _UIVersions
				sbQuery.Append("  And u.tp_RowOrdinal='0' \n");
				// Results come out in item ID order.
				sbQuery.Append("  Order By d.DoclibRowId \n");
			}
			else
			{
				// Pre-2007 branch: the base type is decided in SQL at run time, and base type 1
				// takes the Docs-joined path.
				sbQuery.Append("If (@BaseType=1)");
				sbQuery.Append("  Select d.Id as UniqueId, d.DirName as FileDirRef, d.LeafName as FileLeafRef, d.Type as FSObjType, d.Size as _FileSize, d.DocFlags as _DocFlags, " + fieldsQuery + "\n");
				sbQuery.Append("  From Docs d, UserData u \n");
				sbQuery.Append("  Where d.SiteID = @SiteID \n");
				sbQuery.Append(bRecursive ? "  And (d.Dirname=@DirName or d.Dirname like (@DirName + '/%') ESCAPE '|') \n" : "  And d.Dirname = @DirName \n");
				sbQuery.Append("  And d.ListId='" + sListID + "' \n");
				sbQuery.Append(sItemTypeWhereClause);
                if (!string.IsNullOrEmpty(filterQuery))
                {
                    sbQuery.Append(filterQuery);
                }
                sbQuery.Append(sIDs != null ? "  And d.DocLibRowId In (" + sIDs + ") \n" : "");
				// Always false on this pre-2007 path, so no current-version filter on Docs is
				// added here.
				sbQuery.Append(SharePointVersion.IsSharePoint2007OrLater ? "  And d.IsCurrentVersion = 1 \n" : "");
				sbQuery.Append("  And u.tp_IsCurrent = 1\n");
				sbQuery.Append("  And u.tp_ListID = '" + sListID + "' \n");
				sbQuery.Append("  And u.tp_ID = d.DocLibRowID \n");
				sbQuery.Append("  Order By d.DoclibRowId \n");
				sbQuery.Append("-- Otherwise, get the items from the userdata table.\n");
				// The Else part is omitted only for a 2003 document library with
				// Swap2003DocMetaInfoColumns set. In that case the batch returns rows only when
				// @BaseType is 1.
				if (SharePointVersion.IsSharePoint2007OrLater || listType != ListType.DocumentLibrary || !AdapterConfigurationVariables.Swap2003DocMetaInfoColumns)
				{
					sbQuery.Append("Else\n");
					sbQuery.Append("  If @BaseType=5\n");
					// Base type 5 lists also filter to tp_IsCurrent=1. Other list types return
					// every UserData row for the list and IDs.
					sbQuery.Append("      Select " + fieldsQuery + " From UserData u Where u.tp_ListID= '" + sListID + "'" + (sIDs != null ? "  And u.tp_ID in (" + sIDs + ")" : "") + " And tp_IsCurrent=1 \n");
					sbQuery.Append("  Else\n");
					sbQuery.Append("      Select " + fieldsQuery + " From UserData u Where u.tp_ListID= '" + sListID + "'" + (sIDs != null ? "  And u.tp_ID in (" + sIDs + ")" : ""));
				}
			}

			return sbQuery.ToString();
		}

        /// <summary>
        /// Splits on commas, drops empty entries and re-renders each part as an invariant integer.
        /// For example, " 3,,7" becomes "3,7". Non-integer or out-of-range parts throw.
        /// </summary>
        private static string ToIdList(string sIDs)
        {
            var ids = new List<string>();
            foreach (string part in sIDs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                ids.Add(int.Parse(part, NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            return string.Join(",", ids);
        }

        /// <summary>
        /// Bracket-quotes an identifier and doubles any ']'. For example, a]b becomes [a]]b].
        /// </summary>
        private static string QuoteColumnName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Parses a RowOrdinal attribute with invariant culture and throws on non-integer text. The
        /// result is formatted into the ROW_ORDINAL_SELECTION template.
        /// </summary>
        private static int ParseRowOrdinal(string rowOrdinal)
        {
            return int.Parse(rowOrdinal, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Public entry point without an extra filter; it forwards to the private overload with a
        /// null filterQuery.
        /// </summary>
        public String GetListItems(String sListID, String sIDs, String sFields, String sParentFolder, Boolean bRecursive, ListItemQueryType itemTypes, String sListSettings, GetListItemOptions getOptions)
        {
            return GetListItems(sListID, sIDs, sFields, sParentFolder, bRecursive, itemTypes, sListSettings, getOptions, null);
        }

        /// <summary>
        /// Gets the list items in a specified list using SQL
        /// </summary>
        /// <param name="sListID">The list id for the list containing the list items to return</param>
        /// <param name="sIDs">Comma seperated string of item ids of items to be returned</param>
        /// <param name="sFields">Xml string containing list of columns to be returned in xml output</param>
        /// <param name="sParentFolder">The parent folder in which to look for the list items</param>
        /// <param name="bRecursive">A boolean indicating whether to recursively search for list items by the sParentFolder</param>
        /// <param name="itemTypes">A enum value determining what types of list items should be included in the output.
        /// Valid values in the enum include list items only, folders only, list items and folders</param>
        /// <param name="sListSettings">Xml string containing information about the list</param>
        /// <param name="getOptions">A class containing things such as the start and resultsperpage to implement paging</param>
        /// <param name="filterQuery">A query to filter items in.</param>
        private string GetListItems(String sListID, String sIDs, String sFields, String sParentFolder, Boolean bRecursive,
            ListItemQueryType itemTypes, String sListSettings, GetListItemOptions getOptions, string filterQuery)
        {
            // Cast from -1 and kept when no list settings are given, so the type checks in the
            // query builders do not see a real list type.
            ListType listType = (ListType)(-1);

            if (!string.IsNullOrEmpty(sListSettings))
            {
                var settingsNode = XmlUtility.StringToXmlNode(sListSettings);
                var listNode = settingsNode.SelectSingleNode($"//{XmlElementNames.ListSettings.ToString()}");
                // The list node is looked up from the settings element named by
                // XmlElementNames.ListSettings.
                listType = GetListBaseType(sListID, listNode, true);
            }

            string sQuery = BuildListItemsQuery(sListID, sIDs, sFields, sParentFolder, listType, bRecursive, itemTypes, out var columnNameMappingDictionary, out var multiValueFields, out var taxonomyFields, filterQuery);
            
            DataTable dtListItems = new DataTable("ListItems");
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                // All rows are loaded into memory and the connection is closed before any XML is
                // written.
                conn.Open();
                using (SqlCommand cmd = GetSqlCommand(sQuery, conn))
                {
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dtListItems);
                    }
                }                
            }

            // No rows gives an empty self-closing element rather than null.
            if (dtListItems.Rows.Count == 0)
                return "<ListItems/>";

            StringBuilder sbXML = new StringBuilder(2048);
            using (XmlWriter xmlWriter = XmlWriter.Create(sbXML, _writerSettings))
            {
                xmlWriter.WriteStartElement("ListItems");
                // The collections from BuildListItemsQuery map shortened aliases back to field
                // names, mark multi-value columns and link taxonomy fields to their text columns.
                GetListItemXML(dtListItems.Rows, xmlWriter, columnNameMappingDictionary, multiValueFields, getOptions, taxonomyFields);
                xmlWriter.WriteEndElement();
                xmlWriter.Flush();
            }

            return sbXML.ToString();
        }

        /// <summary>
        /// Gets the list items in a specified list using SQL
        /// </summary>
        /// <param name="listID">The list ID for the list containing the list items to return</param>
        /// <param name="fields">Xml string containing list of columns to be returned in xml output</param>
        /// <param name="query">List item query.</param>
        /// <param name="listSettings">Xml string containing information about the list</param>
        /// <param name="getOptions">A class containing things such as the start and resultsperpage to implement paging</param>
        /// <returns>XML result set.</returns>
        public string GetListItemsByQuery(string listID, string fields, string query, string listSettings, GetListItemOptions getOptions)
        {
            // The query becomes filterQuery. Items are searched recursively from the list root,
            // folders are excluded and there is no ID filter.
            return GetListItems(listID, null, fields, null, true, ListItemQueryType.ItemsOnly, listSettings, getOptions, query);
        }

        /// <summary>
        /// Gets the all versions of a specified list item using SQL
        /// </summary>
        /// <param name="sListID">The list id for the list containing the list items to return</param>
        /// <param name="iItemID">item id of item to be returned</param>
        /// <param name="sFields">Xml string containing list of columns to be returned in xml output</param>
        public String GetListV2IssueVersions(String sListID, Int32 iItemID, String sFields)
        {
            Dictionary<string, string> columnNameMappingDictionary;
            List<string> multiValueFields;
            Dictionary<string, string> taxonomyFields;

            // Fields are resolved as for an Issue list, with the same out collections that
            // GetListItems uses.
            string fieldsQuery = GetFieldsListForQuery(sFields, SharePointVersion, ListType.Issue, out columnNameMappingDictionary,
                                                       out multiValueFields, out taxonomyFields);
            // Adds version columns. For example, tp_Version 3 gives _VersionString "3.0" and
            // _VersionNumber 3.
            string specialFieldsQuery = "tp_Modified as _VersionModified, " +
                                        "convert(varchar,tp_Version) + '.0' as _VersionString, " +
                                        "tp_Version as _VersionNumber, " +
                                        "tp_IsCurrent As _VersionIsCurrent";

            StringBuilder sbQuery = new StringBuilder(2048);
            sbQuery.Append("Declare @SiteID uniqueidentifier\n");
            sbQuery.Append("Select @SiteID='");
            // SiteID is embedded as a quoted literal and feeds @SiteID, which the User field
            // subqueries reference.
            sbQuery.Append(SiteID);
            sbQuery.Append("'\n");
            sbQuery.Append("Select ");
            sbQuery.Append(specialFieldsQuery);
            sbQuery.Append(", ");
            sbQuery.Append(fieldsQuery);
            sbQuery.Append("\nFrom Userdata u Where u.tp_ListID = '");
            sbQuery.Append(sListID?.Replace("'", "''"));
            // Matches the item through int1 and returns every stored row for it, current or not,
            // ordered by version.
            sbQuery.Append("' And int1 = ");
            sbQuery.Append(iItemID);
            sbQuery.Append("\nOrder by tp_Version");

            DataTable dtListItems = new DataTable("Versions");
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                string query = sbQuery.ToString();
                using (SqlCommand cmd = GetSqlCommand(query, conn))
                {
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dtListItems);
                    }
                }
            }

            // No versions gives null here, unlike GetListItems, which returns an empty ListItems
            // element.
            if (dtListItems.Rows.Count == 0)
                return null;

            StringBuilder sbXML = new StringBuilder(2048);
            using (XmlWriter xmlWriter = XmlWriter.Create(sbXML, XmlUtility.WriterSettings))
            {
                xmlWriter.WriteStartElement("ListItems");
                // A fresh GetListItemOptions instance is passed because this method takes no
                // options from its caller.
                GetListItemXML(dtListItems.Rows, xmlWriter, columnNameMappingDictionary, multiValueFields, new GetListItemOptions(), taxonomyFields);  
                xmlWriter.WriteEndElement();
                xmlWriter.Flush();
            }

            return sbXML.ToString();
        }

		/// <summary>
		/// Shortest overload: the column's own name is used as the attribute, with no multi-value
		/// or SID handling.
		/// </summary>
		internal void WriteDataRowColumn(DataRow dr, DataColumn c, XmlWriter xmlWriter)
		{
			WriteDataRowColumn(dr, c, xmlWriter, false, false);
		}

		/// <summary>
		/// A null column writes nothing; otherwise the column name becomes the attribute name.
		/// </summary>
		internal void WriteDataRowColumn(DataRow dr, DataColumn c, XmlWriter xmlWriter, bool bIsMultiValueField, bool bIsSIDField)
		{
			if (c == null)
			    return;
			WriteDataRowColumn(dr, c, c.ColumnName, xmlWriter, bIsMultiValueField, bIsSIDField, null);
		}

		/// <summary>
		/// Writes the column under a caller-chosen attribute name with default flags.
		/// </summary>
		internal void WriteDataRowColumn(DataRow dr, DataColumn c, string sColumnName, XmlWriter xmlWriter)
		{
			WriteDataRowColumn(dr, c, sColumnName, xmlWriter, false, false, null);
		}

		/// <summary>
		/// Writes exactly one attribute for one cell, choosing the text format by the column's data
		/// type. A null column writes nothing.
		/// </summary>
		internal void WriteDataRowColumn(DataRow dr, DataColumn c, string sColumnName, XmlWriter xmlWriter, bool bIsMultiValueField, bool bIsSIDField, Dictionary<string, string> taxonomyFields)
		{
		    if (c == null)
		        return;

		    // Encodes characters that are not allowed at the start of an XML name, since field
		    // names can begin with digits or other such characters.
		    string colName = XmlUtility.EncodeNameStartChars(sColumnName);

			// DBNull is written as an empty attribute, so null and empty text look the same in the
			// output.
			if(dr[c] is DBNull)
			{
				xmlWriter.WriteAttributeString(colName, "");
				return;
			}
            
            // Binary values are written as SIDs when flagged and converted successfully, and as
            // hex otherwise. For example, bytes 01 AB become "0x01AB", and an empty array becomes
            // "0x".
            if(c.DataType == typeof(byte[]))
			{
				object val = dr[c];
				string sValue = null;
				if (bIsSIDField)
				{
					try
					{
						sValue = Utils.SidToString((byte[])val);
					}
					catch (Exception)
					{
						//A SID that cannot be converted falls back to its hex representation below.
					}

				}

				if (string.IsNullOrEmpty(sValue))
				{
					StringBuilder sb = new StringBuilder(100);
					sb.Append("0x");
					foreach (byte b in (byte[])val)
						sb.Append(string.Format("{0:X2}", b));
					sValue = sb.ToString();
				}
				xmlWriter.WriteAttributeString(colName, sValue);
			}
			else if(c.DataType == typeof(DateTime) || dr[c] is DateTime)
			{
				// This branch also catches DateTime values held in object-typed columns. Dates are
				// converted by Utils.MakeTrueUTCDateTime before formatting.
				DateTime date = Utils.MakeTrueUTCDateTime((DateTime) dr[c]);
				xmlWriter.WriteAttributeString(colName, Utils.FormatDate(date));
			}
			else if (c.DataType == typeof(double))
			{
				// Doubles are formatted through the shared static converter and culture instead of
				// the thread's current culture.
				xmlWriter.WriteAttributeString(colName, s_DoubleConverter.ConvertToString(null, s_CultureInfo, dr[c]));
			}
			else
			{
				if (bIsMultiValueField)
				{
					// Multi-value text has separator characters trimmed from both ends only. For
					// example, ";#1;#2;#" becomes "1;#2".
					string value = GetFieldValue(dr, c, taxonomyFields);

					if(!string.IsNullOrEmpty(value))
						value = value.Trim(new char[]{',', ';', '#' });
					
					xmlWriter.WriteAttributeString(colName, value);
				}
				else
				{
				    // Taxonomy columns may take their text from the linked text-field column
				    // instead of their own value.
				    string value = GetFieldValue(dr, c, taxonomyFields);
				    
					value = value.ReplaceInvalidEscapeCharInXmlAttributeValue();
					
					//Block out characters that can not exist in an Xml attribute
					if (!Utils.RemoveHexCharsFromFields.Contains(colName.ToLowerInvariant()) && !value.IsValidXmlAttributeValue())
						value = string.Empty;

					// Columns listed in Utils.RemoveHexCharsFromFields keep their value even if it
					// fails the attribute check; any other failing value was blanked above.
					xmlWriter.WriteAttributeString(colName, value);
				}
			}
		}

	    /// <summary>
	    /// If the column is a taxonomy field whose linked text column exists in the row's table,
	    /// that column's text is returned. Otherwise the column's own value is returned as a
	    /// string. DBNull gives an empty string.
	    /// </summary>
	    private string GetFieldValue(DataRow dataRow, DataColumn dataColumn, Dictionary<string, string> taxonomyFields)
		{
		    string value = null;
		    if (taxonomyFields != null && taxonomyFields.ContainsKey(dataColumn.ColumnName))
		    {
		        string termName = taxonomyFields[dataColumn.ColumnName];
		        if (dataRow.Table.Columns.Contains(termName))
		            value = dataRow[termName].ToString();
		    }

		    if(value == null)
		        value = dataRow[dataColumn].ToString();
			return value;
		}

	    /// <summary>
	    /// Writes every column under its own name, with no alias mapping, multi-value, SID or
	    /// taxonomy handling.
	    /// </summary>
	    internal void WriteDataRowValues(DataRow dr, XmlWriter xmlWriter)
		{
			WriteDataRowValues(dr, xmlWriter, null, null, null, null);
		}

		/// <summary>
		/// Writes one attribute per column of the row's table, in column order, after the
		/// attributes already written by GetListItemXML.
		/// </summary>
		internal void WriteDataRowValues(DataRow dr, XmlWriter xmlWriter, Dictionary<string,string> columnNameMappingDictionary, List<string> multiValueFields, List<string> sidFields, Dictionary<string, string> taxonomyFields)
		{
			foreach (DataColumn c in dr.Table.Columns)
			{
				string attrName = c.ColumnName;
                // Long aliases shortened by GetFieldsListForQuery are mapped back to the original
                // field name here.
                if (columnNameMappingDictionary != null && columnNameMappingDictionary.ContainsKey(attrName))
                    attrName = columnNameMappingDictionary[attrName];

				// These columns are never written as plain attributes. MetaInfo is written
				// separately by GetListItemXML.
				if (c.ColumnName == "_VersionModified" || 
					c.ColumnName == "_VersionModifiedBy" || 
					c.ColumnName == "_VersionMetaInfo" ||
					c.ColumnName == "_VersionSize" ||
					c.ColumnName.Equals("MetaInfo", StringComparison.Ordinal))
				{
				    continue;
				}

				// On SharePoint 2003 the stored version number is multiplied by
				// SHAREPOINT_VERSION_ID_INCREMENT_VALUE before it is written.
				if (SharePointVersion.IsSharePoint2003 && c.ColumnName == "_VersionNumber")
				{
					xmlWriter.WriteAttributeString("_VersionNumber", (Convert.ToInt32(dr["_VersionNumber"])*SHAREPOINT_VERSION_ID_INCREMENT_VALUE).ToString());
				}
				else if (SharePointVersion.IsSharePoint2003 && c.ColumnName == "_VersionString")
				{
					// On SharePoint 2003 ".0" is appended to the version string text.
					xmlWriter.WriteAttributeString("_VersionString", (dr[c].ToString()) + ".0");
				}
				else
				{
					bool bIsMultiValueField = false;
					if (multiValueFields != null)
						bIsMultiValueField = multiValueFields.Contains(c.ColumnName);
					
					bool bIsSIDField = false;
					if (sidFields != null)
						bIsSIDField = sidFields.Contains(c.ColumnName);
					// The multi-value and SID flags come from list membership by original column
					// name, while the attribute uses the mapped name.
					WriteDataRowColumn(dr, c, attrName, xmlWriter, bIsMultiValueField, bIsSIDField, taxonomyFields);
				}
			}
		}
		
		/// <summary>
		/// Writes one ListItem element per row. Permission, externalization and version attributes
		/// come first, driven by getOptions and the SharePoint version; the data columns follow.
		/// </summary>
		private void GetListItemXML(IEnumerable rows, XmlWriter xmlWriter,
		                            Dictionary<string, string> columnNameMappingDictionary, List<string> multiValueFields, GetListItemOptions getOptions, Dictionary<string, string> taxonomyFields)
		{
			foreach (DataRow dr in rows)
			{
				xmlWriter.WriteStartElement("ListItem");
				if (getOptions != null && getOptions.IncludePermissionsInheritance)
				{
					if (dr.Table.Columns.Contains("ScopeUrl"))
					{
                        // An item has unique permissions when its permission scope URL ends with
                        // its own leaf name. For example, ScopeUrl "/sites/a/Docs/r.docx" with
                        // FileLeafRef "r.docx" gives "True". Before 2007 the value is always
                        // "false".
                        xmlWriter.WriteAttributeString("HasUniquePermissions", SharePointVersion.IsSharePoint2007OrLater ? dr["ScopeUrl"].ToString().EndsWith(dr["FileLeafRef"].ToString()).ToString() : "false");
					}
					else
					{
						xmlWriter.WriteAttributeString("HasUniquePermissions", false.ToString());
					}
				}
                if (getOptions != null && getOptions.IncludeExternalizationData)
                {
                    // BinaryAvailable is always the inverse of IsExternalized.
                    var externalized = ExternalizationUtils.IsExternalized(dr);
                    xmlWriter.WriteAttributeString("IsExternalized", externalized.ToString());
                    xmlWriter.WriteAttributeString("BinaryAvailable", (!externalized).ToString());
                }
				// These 2003-only attributes repeat the version columns under the
				// _IsCurrentVersion and _UIVersion names.
				if (dr.Table.Columns.Contains("_VersionIsCurrent") && SharePointVersion.IsSharePoint2003)
                    xmlWriter.WriteAttributeString("_IsCurrentVersion", dr["_VersionIsCurrent"].ToString());
				if (dr.Table.Columns.Contains("_VersionNumber") && SharePointVersion.IsSharePoint2003)
					xmlWriter.WriteAttributeString("_UIVersion", (Convert.ToInt32(dr["_VersionNumber"])*SHAREPOINT_VERSION_ID_INCREMENT_VALUE).ToString());
				if (dr.Table.Columns.Contains("_VersionString") && SharePointVersion.IsSharePoint2003)
				{
					double param;
					// Parsing and "0.0" formatting use the current culture. For example, ".1" is
					// written as "0.1".
					if(double.TryParse(dr["_VersionString"].ToString(), out param))
					{
						//This is done to make sure that '0.1' instead of '.1' is written to the xml feed. Failure to do this breaks having
						//versions on Sharepoint 2003 databases in workflow.
						xmlWriter.WriteAttributeString("_UIVersionString", param.ToString("0.0"));
					}
				}
				if (SharePointVersion.IsSharePoint2010OrLater && dr.Table.Columns.Contains("MetaInfo") && !(dr["MetaInfo"] is DBNull))
				{
					// MetaInfo is written only on 2010 and later and only when not null, through
					// ExtractMetaInfoProperty.
					xmlWriter.WriteAttributeString("MetaInfo", ExtractMetaInfoProperty(dr));
				}
				// No SID list is passed, so binary columns from this path are written as hex.
				WriteDataRowValues(dr, xmlWriter, columnNameMappingDictionary, multiValueFields, null, taxonomyFields);
				
				xmlWriter.WriteEndElement();
			}
		}

		/// <summary>
		/// Returns a comma-separated select-list with no leading Select, where each expression is
		/// aliased to the field Name. The three out collections are always new instances, even for
		/// empty input.
		/// </summary>
		internal static string GetFieldsListForQuery(string sFields, SharePointVersion spVersion, ListType listType, out Dictionary<string, string> columnNameMappingDictionary, out List<string> multiValueFields, out Dictionary<string, string> taxonomyFields)
		{
		    columnNameMappingDictionary = new Dictionary<string, string>();
			multiValueFields = new List<string>();
		    taxonomyFields = new Dictionary<string, string>();
            
            StringBuilder sbFields = new StringBuilder(2048);

			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			// Null field XML is treated as an empty Fields element.
			xmlDoc.LoadXml(sFields ?? "<Fields/>");

			// Guarantees that an ID field mapped to tp_ID is always selected, even if the caller
			// omitted it.
			XmlNode node = xmlDoc.SelectSingleNode("//Fields/Field[@Name='ID']");
			if (node == null)
			{
				XmlNode nFields = xmlDoc.SelectSingleNode("//Fields");
				XmlNode fieldNode = xmlDoc.CreateElement("Field");
				XmlAttribute nameAttribute = xmlDoc.CreateAttribute("Name");
				XmlAttribute typeAttribute = xmlDoc.CreateAttribute("Type");
				XmlAttribute readOnlyAttribute = xmlDoc.CreateAttribute("ReadOnly");
				XmlAttribute colNameAttribute = xmlDoc.CreateAttribute("ColName");
				nameAttribute.Value = "ID";
				typeAttribute.Value = "Counter";
				readOnlyAttribute.Value = "TRUE";
				colNameAttribute.Value = "tp_ID";
				fieldNode.Attributes.Append(nameAttribute);
				fieldNode.Attributes.Append(colNameAttribute);
				fieldNode.Attributes.Append(typeAttribute);
				fieldNode.Attributes.Append(readOnlyAttribute);
				nFields.AppendChild(fieldNode);
			}
            // Only fields that carry a ColName attribute produce select expressions.
            XmlNodeList nlFields = xmlDoc.SelectNodes("//Fields/Field[@ColName]");
			int iSameNamesCount = 0;
			foreach (XmlNode nField in nlFields)
			{
				// skip the "Type" element because its a special case and is handled correctly by the UserData
				// view already.

			    if (nField.Attributes["ColName"] != null && nField.Attributes["ColName"].Value == "Type")
			        continue;

			    var typeValue = nField.GetAttributeValueAsString("Type");

			    // A taxonomy field links to its companion text field through the Value of its
			    // TextField property, which holds that field's ID. The result is recorded as
			    // taxonomy field name mapped to companion field name.
			    if (typeValue.In("TaxonomyFieldType", "TaxonomyFieldTypeMulti"))
			    {
			        var textFieldNode = nField.SelectSingleNode(".//Property[Name='TextField']");
			        if (textFieldNode != null)
			        {
			            string fieldName = nField.GetAttributeValueAsString("Name");
			            var valueNode = textFieldNode.SelectSingleNode("Value");
			            if (valueNode != null)
			            {
			                // find field by id
			                var node2 = xmlDoc.SelectSingleNode($"//Field[@ID='{valueNode.InnerText}']");
			                if (node2 != null)
			                {
			                    // Dictionary.Add throws if two taxonomy fields share a Name.
			                    taxonomyFields.Add(fieldName, node2.GetAttributeValueAsString("Name"));
			                }
			            }
			        }
			    }

				// MLSystem fields, compared case-insensitively, are dropped from the select after
				// any taxonomy link is recorded.
				if (nField.Attributes["MLSystem"] != null && nField.Attributes["MLSystem"].Value.ToLower() == "true")
					continue;

				// A RowOrdinal other than "0" means the value is stored on another physical row,
				// so the column is wrapped with ROW_ORDINAL_SELECTION.
				bool isMultiRowColumn = nField.Attributes["RowOrdinal"] != null && nField.Attributes["RowOrdinal"].Value != "0";

				// Name and Type are read without null checks, so every field with a ColName must
				// carry both.
				string attrName = nField.Attributes["Name"].Value;
				sbFields.Append(sbFields.Length > 0 ? ", " : "");
				bool isMultiValueField = false;


				// User columns hold an ID, which is resolved to a login from UserInfo, falling
				// back to a group title. The group table is Groups from 2007 on and SiteGroups
				// before.
				if (nField.Attributes["Type"].Value == "User")
				{
					var columnName = !isMultiRowColumn ? QuoteColumnName(nField.Attributes["ColName"].Value) : 
						string.Format(ROW_ORDINAL_SELECTION, QuoteColumnName(nField.Attributes["ColName"].Value), ParseRowOrdinal(nField.Attributes["RowOrdinal"].Value));
					sbFields.Append(String.Format(
						"COALESCE((SELECT tp_Login FROM UserInfo WHERE tp_SiteID=@SiteID AND tp_ID = {0}), (SELECT Title FROM {1} WHERE SiteID=@SiteID AND ID = {0}))",
						columnName,
						spVersion.IsSharePoint2007OrLater ? "Groups" : "SiteGroups"));
				}
				else if (nField.Attributes["Type"].Value == "UserMulti" && nField.Attributes["ID"] != null)
				{
					// Multi-user fields are selected through the helper and recorded as
					// multi-value so their separators get trimmed when written.
					sbFields.Append(GetFieldQueryForMultiValueUserField(nField.Attributes["ID"].Value, spVersion));
					isMultiValueField = true;
				}
				else if (nField.Attributes["Mult"] != null && nField.Attributes["Mult"].Value == "TRUE" && nField.Attributes["ID"] != null)
				{
					// Lookups with Mult="TRUE" and an ID get the same multi-value treatment.
					sbFields.Append(GetFieldQueryForMultiValueLookupField(nField.Attributes["ID"].Value, spVersion));
					isMultiValueField = true;
				}
				else if (nField.Attributes["Type"].Value == "URL")
				{
					var columnName = !isMultiRowColumn ? QuoteColumnName(nField.Attributes["ColName"].Value) :
						string.Format(ROW_ORDINAL_SELECTION, QuoteColumnName(nField.Attributes["ColName"].Value), ParseRowOrdinal(nField.Attributes["RowOrdinal"].Value));
					// Comma-space inside the URL is doubled before ", " and the description column
					// are appended. For example, "a, b" becomes "a,, b", so it cannot be confused
					// with the separator.
					columnName = string.Format("REPLACE({0}, ', ', ',, ')", columnName);
					sbFields.Append(columnName);

					if (nField.Attributes["ColName2"] != null)
					{
						bool isMultiRowColumn2 = nField.Attributes["RowOrdinal2"] != null && nField.Attributes["RowOrdinal2"].Value != "0";

						var columnName2 = !isMultiRowColumn2 ? QuoteColumnName(nField.Attributes["ColName2"].Value) :
							string.Format(ROW_ORDINAL_SELECTION, QuoteColumnName(nField.Attributes["ColName2"].Value), ParseRowOrdinal(nField.Attributes["RowOrdinal2"].Value));

						sbFields.Append(" + ', ' + ");
						sbFields.Append(columnName2);
					}
				}
				else if (spVersion.IsSharePoint2010OrLater && nField.Attributes["ColName"].Value == "tp_ContentType")
				{
					// On 2010 and later the content type column is replaced by the ResourceDir of
					// the most specific class-1 content type whose ID prefixes the item's, since
					// MAX picks the longest matching prefix.
					sbFields.Append("(SELECT ResourceDir FROM contenttypes WHERE SiteId=@SiteId AND Class='1' AND ContentTypeId = (SELECT MAX(ContentTypeId) FROM ContentTypes WHERE SiteId=@SiteId AND Class=1 AND tp_ContentTypeId LIKE ContentTypeId + CAST('%' AS binary)))");
				}
                else if (spVersion.IsSharePoint2003 && listType == ListType.DocumentLibrary && AdapterConfigurationVariables.Swap2003DocMetaInfoColumns && (attrName == "Created" || attrName == "Modified"))
                {
                    //This is necessary to fix meta info overflow in data comming out of doclibs in sharepoint 2003 databases
                    sbFields.Append(attrName.Equals("Created", StringComparison.InvariantCultureIgnoreCase) ? "d.TimeCreated" : "d.TimeLastModified");
	            }
                else
				{
					// Fields whose Name starts with _File read the column from the Docs alias d.
					// All others use an unqualified, bracket-quoted column.
					var columnName = !isMultiRowColumn ? QuoteColumnName(nField.Attributes["ColName"].Value) :
						string.Format(ROW_ORDINAL_SELECTION, QuoteColumnName(nField.Attributes["ColName"].Value), ParseRowOrdinal(nField.Attributes["RowOrdinal"].Value));
					sbFields.Append(attrName.StartsWith("_File") ? "d." : "");
					sbFields.Append(columnName);
				}

				string sbAttrName = nField.Attributes["Name"].Value;
				string sColumnName = sbAttrName;
				// SQL Server identifiers are limited to 128 characters. For the first long name
				// the counter is 1 and the alias keeps 127 characters; if that alias is already
				// used, "1" is appended to reach 128. The alias is then mapped back to the full
				// name.
				if (sbAttrName.Length >= 128)
				{
					iSameNamesCount += 1;
					sColumnName = sbAttrName.Substring(0, 128 - iSameNamesCount.ToString().Length);
					if (columnNameMappingDictionary.ContainsKey(sColumnName))
						sColumnName = sColumnName + iSameNamesCount.ToString();
                    columnNameMappingDictionary.Add(sColumnName, sbAttrName);
				}
                // The alias is bracket-quoted with any ']' doubled, like QuoteColumnName does.
                sbFields.Append(" as [");
                sbFields.Append(sColumnName.Replace("]", "]]"));
                sbFields.Append("]");
				if (isMultiValueField)
				{
					// Multi-value fields are recorded by their alias, which is the column name
					// WriteDataRowValues later looks up.
					multiValueFields.Add(sColumnName);
				}
			}

			// An empty string results when no field is selectable, but the ID field added above
			// normally prevents that.
			return sbFields.ToString();
		}
	}
}
