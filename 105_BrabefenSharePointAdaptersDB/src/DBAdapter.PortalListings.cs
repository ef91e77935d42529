/*
 * Reads SharePoint content database tables directly over SQL and turns the rows into XML strings:
 * content type definitions, field schemas, Portal 2003 listing groups and listings, and the files
 * and folders of one web folder. Each querying method opens its own SqlConnection from
 * ConnectionString and fills a DataTable through a parameterized command from GetSqlCommand. Once
 * the connection is closed, it writes XML into a StringBuilder-backed writer and returns the text.
 * The methods depend on the adapter's SiteID, WebID, Url, SharePointVersion and
 * IsPortal2003Connection. The two portal listing queries share WritePortalListingData, so both
 * return the same Listing attribute format, and every portal method returns null on a non-portal
 * connection.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Brabefen.Core;
using System.Data;
using System.Data.SqlClient;
using Brabefen.SharePoint.Adapters.Expert;
using Brabefen.Utilities;

namespace Brabefen.SharePoint.Adapters.DB
{
    public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride, ISharePointAdapterCommand, Expert.IMigrationExpertReports
    {
        #region  Public Methods

        /// <summary>
        /// Returns one ContentType element for a content type of the current site, matched by ID
        /// and by the class = 1 filter. When the version check fails, nothing is written and the
        /// method returns the empty text of the writer. If several rows match, only the first is
        /// used. If none match, an exception is raised.
        /// </summary>
        public string GetContentType(string sContentTypeId)
        {
            var txtOut = new StringWriter(new StringBuilder(1024));
            var xmlWriter = new XmlTextWriter(txtOut);

            if (SharePointVersion.IsSharePoint2007OrLater)
            {
                const string strQuery = "Select CT.Scope, CT.ContentTypeId, CT.ResourceDir as Name," +
                                     " CT.Definition, CT.IsFromFeature from contenttypes CT" +
                                     " where CT.SiteId=@SiteId and CT.ContentTypeID=@ContentTypeId and CT.class=1";

                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();
                    var ds = new DataTable("ContentTypes");
                    using (var oSqlCommand = GetSqlCommand(strQuery, conn))
                    {
                        //NOTE: this section won't piece together the parent's content type for inherited contenttypes.
                        oSqlCommand.Parameters.Add(new SqlParameter("SiteId", SiteID));
                        // The ID is sent as explicit VarBinary bytes because the ContentTypeId
                        // column is compared as binary, e.g. "0x0101" becomes the bytes {0x01,
                        // 0x01}.
                        oSqlCommand.Parameters.Add(new SqlParameter("ContentTypeId", SqlDbType.VarBinary) { Value = ContentTypeIdToBytes(sContentTypeId) });
                        using (var oSqlAdapter = new SqlDataAdapter(oSqlCommand))
                        {
                            oSqlAdapter.Fill(ds);
                        }
                    }
                    if (ds.Rows.Count == 0)
                        throw (new Exception("No content type with an ID of " + sContentTypeId + " could be found"));

                    FillContentTypeXML(ds.Rows[0], xmlWriter);
                }
            }

            return txtOut.ToString();
        }

        /// <summary>
        /// Strips an optional "0x" prefix (any case), left-pads an odd-length string with one zero
        /// and parses each pair of hex digits. Example: "0x10D" becomes "10D", then "010D", then
        /// {0x01, 0x0D}. Null or empty input gives an empty array, and a non-hex character makes
        /// byte.Parse throw FormatException.
        /// </summary>
        private static byte[] ContentTypeIdToBytes(string sContentTypeId)
        {
            if (string.IsNullOrEmpty(sContentTypeId))
                return new byte[0];

            string hex = sContentTypeId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? sContentTypeId.Substring(2) : sContentTypeId;
            if (hex.Length % 2 == 1)
                hex = "0" + hex;

            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return bytes;
        }

        /// <summary>
        /// With no list ID, returns the site columns for the current site and server-relative URL
        /// through GetSiteColumnXML. Otherwise it loads the list schema from GetList and returns
        /// the outer XML of the first Fields element found below its root.
        /// </summary>
        public string GetFields(string sListID, bool bGetAllAvailableFields)
        {
            if (string.IsNullOrEmpty(sListID))
            {
                var sb = new StringBuilder();
                var xmlWriter = new XmlTextWriter(new StringWriter(sb));
                GetSiteColumnXML(SiteID, ServerRelativeUrl, bGetAllAvailableFields, xmlWriter);
                return sb.ToString();
            }

            XmlNode xmlChild = XmlUtility.StringToXmlNode(GetList(sListID));
            return (xmlChild.SelectSingleNode(".//Fields")).OuterXml;
        }

        /// <summary>
        /// Writes one ContentType element from a row that has ContentTypeId (bytes), IsFromFeature,
        /// Definition and Name columns. The finally block closes the element on every path,
        /// including the early return and exceptions, so the caller's writer stays balanced.
        /// </summary>
        public void FillContentTypeXML(DataRow drCT, XmlTextWriter xmlWriter)
        {
            try
            {
                xmlWriter.WriteStartElement("ContentType");

                string name = "";

                object ctidRaw = drCT["ContentTypeId"];
                var ctid = new StringBuilder(100);
                // Rebuilds the textual ID as "0x" followed by two uppercase hex digits per byte,
                // e.g. {0x01, 0x0D} gives "0x010D". This is the reverse of ContentTypeIdToBytes
                // for IDs of even length.
                ctid.Append("0x");

                foreach (byte bData in (byte[])ctidRaw)
                {
                    ctid.Append(string.Format("{0:X2}", bData));
                }

                xmlWriter.WriteAttributeString("ID", ctid.ToString());
                xmlWriter.WriteAttributeString("IsFromFeature", drCT["IsFromFeature"].ToString());
                XmlNode oNode = null;

                var oXmlDoc = new XmlDocument();

                // fall back to ContentTypeResources.xml if no definition found in DB
                if (!(drCT["Definition"] is DBNull))
                {
                    // A Name attribute on the definition's root element takes precedence over the
                    // row's Name column. In GetContentType, that column is ResourceDir aliased as
                    // Name.
                    oXmlDoc.LoadXml((drCT["Definition"].ToString()));
                    oNode = oXmlDoc.DocumentElement;
                    if ((oNode != null && oNode.Attributes["Name"] != null))
                        name = oNode.Attributes["Name"].Value;
                }
                else
                {
                    //this only occurs when the sharepoint db has a null definition due to a corruption.
                    oNode = ContentTypeManager.GetContentType(ctid.ToString());
                }

                xmlWriter.WriteAttributeString("Name", (!string.IsNullOrEmpty(name) ? name : drCT["Name"].ToString()));

                // Without a definition node, the element carries only ID, IsFromFeature and Name
                // before the finally block closes it.
                if (oNode == null)
                    return;

                xmlWriter.WriteAttributeString("Description", oNode.Attributes["Description"] != null ? oNode.Attributes["Description"].Value : "");
                xmlWriter.WriteAttributeString("Group", oNode.Attributes["Group"].Value);

                // The first FieldRefs descendant is copied verbatim. If there is none, an empty
                // FieldRefs element is written, so the output has one either way.
                if (oNode.SelectSingleNode(".//FieldRefs") != null)
                {
                    xmlWriter.WriteRaw(oNode.SelectSingleNode(".//FieldRefs").OuterXml);
                }
                else
                {
                    xmlWriter.WriteElementString("FieldRefs", "");
                }

                //write DocumentTemplate and Folder elements if there is a targetname attribute...
                var templateNameAttrib = (XmlAttribute)oNode.SelectSingleNode(".//DocumentTemplate/@TargetName");
                if (templateNameAttrib != null && !string.IsNullOrEmpty(templateNameAttrib.Value))
                {
                    xmlWriter.WriteStartElement("DocumentTemplate");
                    xmlWriter.WriteAttributeString("TargetName", templateNameAttrib.Value);
                    xmlWriter.WriteEndElement();
                }

                var folderNameAttrib = (XmlAttribute)oNode.SelectSingleNode(".//Folder/@TargetName");
                if (folderNameAttrib != null && !string.IsNullOrEmpty(folderNameAttrib.Value))
                {
                    xmlWriter.WriteStartElement("Folder");
                    xmlWriter.WriteAttributeString("TargetName", folderNameAttrib.Value);
                    xmlWriter.WriteEndElement();
                }
            }
            finally
            {
                xmlWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Returns a ListingGroups element with one Group (Name, Order, ID) per CatGroup row whose
        /// CatID equals WebID, in ascending GroupOrder. Rows whose title is null or empty are
        /// skipped.
        /// </summary>
        public string GetPortalListingGroups()
        {
            if (!IsPortal2003Connection) return null;

            var ds = new DataTable();
            using (var conn = new SqlConnection(ConnectionString))
            {
                // no need for user filtering as this is dictated by the WebID
                string query = "select GroupTitle, GroupOrder, GroupID from CatGroup where CatID = @WebID order by GroupOrder asc";
                using (var cmd = GetSqlCommand(query, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("WebID", WebID));
                    using (var adapter = new SqlDataAdapter(cmd))
                    {
                        adapter.Fill(ds);
                    }
                }
            }

            var xmlData = new StringBuilder(1000);
            var writer = new XmlTextWriter(new StringWriter(xmlData));
            writer.WriteStartElement("ListingGroups");
            foreach (DataRow row in ds.Rows)
            {
                var groupTitle = row["GroupTitle"];
                var strTitle = groupTitle == null || groupTitle == DBNull.Value ? null : groupTitle.ToString();

                var groupOrder = row["GroupOrder"];
                var strOrder = groupOrder == null || groupOrder == DBNull.Value ? null : groupOrder.ToString();

                var groupID = row["GroupID"];
                var strID = groupID == null || groupID == DBNull.Value ? null : groupID.ToString();

                if (!String.IsNullOrEmpty(strTitle))
                {
                    writer.WriteStartElement("Group");
                    writer.WriteAttributeString("Name", strTitle);
                    writer.WriteAttributeString("Order", strOrder);
                    writer.WriteAttributeString("ID", strID);                   
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
            // Flush pushes any buffered writer output into the StringBuilder before its text is
            // read.
            writer.Flush();
            return xmlData.ToString();
        }

        /// <summary>
        /// Returns a short summary of every listing on this web: ID, group title, order and
        /// modified time. The left join keeps listings that have no matching group, and they get an
        /// empty Group attribute. Results are ordered by group order, then listing order.
        /// </summary>
        public String GetPortalListingIDs()
        {
            if (!IsPortal2003Connection) return null;

            var ds = new DataTable();
            using (var conn = new SqlConnection(ConnectionString))
            {
                string query = "select c.ListingID, g.GroupTitle as [Group], c.[Order], c.LastModified as Modified " +
                                     "from CatJoint c left join CatGroup g on c.CatID = g.CatID and c.GroupID = g.GroupID " +
                                     "where c.CatID = @WebID " +
                                     "order by g.GroupOrder, c.[Order]";
                using (var cmd = GetSqlCommand(query, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("WebID", WebID));
                    using (var adapter = new SqlDataAdapter(cmd))
                    {
                        adapter.Fill(ds);
                    }
                }

            }
            var sb = new StringBuilder(1000);
            var writer = new XmlTextWriter(new StringWriter(sb));
            WritePortalListingData(ds, writer);
            return sb.ToString();
        }

        /// <summary>
        /// Returns full listing rows for a comma-separated ID list. The column aliases become the
        /// attribute names written by WritePortalListingData. Null or empty input returns null
        /// before any query runs.
        /// </summary>
        public string GetPortalListings(String sIDList)
        {
            if (!IsPortal2003Connection || String.IsNullOrEmpty(sIDList)) return null;

            var ds = new DataTable();
            using (var conn = new SqlConnection(ConnectionString))
            {
                var query = new StringBuilder(1000);
                query.Append("select c.ListingID");
                query.Append(", c.AppearanceDate as PublishingStartDate");
                query.Append(", c.CreationDate as Created");
                query.Append(", c.Description as Comments");
                query.Append(", c.ExpirationDate as PublishingExpirationDate");
                query.Append(", g.GroupTitle as [Group]");
                query.Append(", c.LargeIconUrl as Image");
                query.Append(", c.SmallIconUrl as Icon");
                query.Append(", c.LastModified as Modified");
                query.Append(", c.LastModifiedBy as Editor");
                query.Append(", c.[Order]");
                query.Append(", c.PersonSID");
                query.Append(", c.Status as ApprovalStatus");
                query.Append(", c.Title");
                query.Append(", c.Url");
                query.Append(", c.HtmlBlob");
                query.Append(", c.CreatedBy as Author");
                query.Append(" from CatJoint c left join CatGroup g on c.CatID = g.CatID and c.GroupId = g.GroupID");
                query.Append(" where c.CatID = @WebID");
                query.Append(" and (");

                // Empty entries are dropped, and each remaining ID gets its own numbered
                // parameter. Example: "5,,7" gives ["5","7"], and the clause becomes "(c.ListingID
                // = @ListingID0 or c.ListingID = @ListingID1)".
                string[] arrIDs = sIDList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                bool bFirst = true;
                for (int i = 0; i < arrIDs.Length; i++)
                {
                    if (!bFirst) query.Append(" or ");
                    query.Append("c.ListingID = @ListingID"); query.Append(i);
                    bFirst = false;
                }
                query.Append(")");

                using (var cmd = GetSqlCommand(query.ToString(), conn))
                {
                    cmd.Parameters.Add(new SqlParameter("WebID", WebID));
                    for (int i = 0; i < arrIDs.Length; i++)
                    {
                        // Parameter names are built with the same index i as the clause above, so
                        // the two loops must stay in step.
                        cmd.Parameters.Add(new SqlParameter("ListingID" + i, arrIDs[i]));
                    }
                    using (var adapter = new SqlDataAdapter(cmd))
                    {
                        adapter.Fill(ds);
                    }
                }
            }
            var sb = new StringBuilder(1000);
            var writer = new XmlTextWriter(new StringWriter(sb));
            WritePortalListingData(ds, writer);
            return sb.ToString();
        }

        /// <summary>
        /// Writes a PortalListings element with one Listing per row and one attribute per column,
        /// named after the column. Nulls become empty strings. PersonSID and ApprovalStatus are
        /// decoded, DateTime columns are converted to UTC and formatted, and all other values use
        /// ToString.
        /// </summary>
        private void WritePortalListingData(DataTable listingTable, XmlWriter writer)
        {
            writer.WriteStartElement("PortalListings");

            Type dateTimeType = typeof(DateTime);
            foreach (DataRow row in listingTable.Rows)
            {
                writer.WriteStartElement("Listing");
                foreach (DataColumn col in row.Table.Columns)
                {
                    String colName = col.ColumnName;
                    object val = row[col];
                    string sValue;

                    //These fields require a special update
                    if (val == null || val == DBNull.Value)
                    {
                        sValue = "";
                    }
                    else if (colName.Equals("PersonSID", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Any failure while converting the SID bytes, including a non-byte[]
                            // value, is caught and leaves the attribute empty.
                            sValue = Utils.SidToString((byte[])val);
                        }
                        catch
                        {
                            sValue = "";
                        }
                    }
                    else if (colName.Equals("ApprovalStatus", StringComparison.OrdinalIgnoreCase))
                    {
                        if (val == null || val == DBNull.Value)
                        {
                            sValue = "";
                        }
                        else
                        {
                            sValue = val.ToString();
                            // Unboxing to byte requires the value to be a byte (SQL tinyint); any
                            // other stored type throws InvalidCastException. The switch maps 0 to
                            // Pending, 1 to Approved and 2 to Rejected, and every other value is
                            // written as Archived.
                            byte nStatus = (byte)val;

                            switch (nStatus)
                            {
                                case 0:
                                    sValue = "Pending";
                                    break;
                                case 1:
                                    sValue = "Approved";
                                    break;
                                case 2:
                                    sValue = "Rejected";
                                    break;
                                default:
                                    sValue = "Archived";
                                    break;
                            }
                        }
                    }
                    else if (dateTimeType.IsAssignableFrom(col.DataType))
                    {
                        DateTime dateTime = Utils.MakeTrueUTCDateTime((DateTime)val);
                        // 1753 and 9999 are the first and last years of the SQL datetime range, so
                        // dates in those years are treated as unset and written as empty strings.
                        if (dateTime.Year == 1753 || dateTime.Year == 9999) // No Datetime
                        {
                            sValue = "";
                        }
                        else
                        {
                            sValue = Utils.FormatDate(dateTime);
                        }
                    }
                    else
                    {
                        sValue = val.ToString();
                    }

                    writer.WriteAttributeString(colName, sValue);
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.Flush();
        }
        
        /// <summary>
        /// Lists the Docs rows directly inside one folder of the current web. DirName is the web
        /// Url without its leading slash plus the optional folder path. For example, Url "/sites/a"
        /// and folder "Shared Documents" give "sites/a/Shared Documents".
        /// </summary>
        public String GetFiles(String sFolderPath, ListItemQueryType itemTypes)
        {
            var sWebUrl = Url.StartsWith("/") ? Url.Substring(1) : Url;
            var folderUrl = String.IsNullOrEmpty(sFolderPath) ? sWebUrl : sWebUrl + "/" + sFolderPath;

            // SharePoint 2003 selects Content and later versions select HasStream. Both are read
            // only to decide CustomizedPageStatus below.
            string sqlQuery = "select d.Type, d.MetaInfo, d.SetupPath," + 
                    (SharePointVersion.IsSharePoint2003 ? " d.Content," : " d.HasStream,") +
                    " d.LeafName, d.TimeCreated, d.TimeLastModified, d.Id, d.ListId from Docs d where d.WebId=@WebID and d.DirName=@DirName";
            var ds = new DataTable();

            using (var conn = new SqlConnection(ConnectionString))
            {
                using (var cmd = GetSqlCommand(sqlQuery, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("WebID", WebID));
                    cmd.Parameters.Add(new SqlParameter("DirName", folderUrl));
                    using (var adapter = new SqlDataAdapter(cmd))
                    {
                        adapter.Fill(ds);
                    }
                }
            }

            var txtOut = new StringWriter(new StringBuilder(1024));
            var xmlWriter = new XmlTextWriter(txtOut);
            // The Files and Folders sections are each controlled by their own ListItemQueryType
            // flag. Both reuse the one DataTable by changing DefaultView.RowFilter: Type 0 rows
            // are files and Type 1 rows are folders.
            xmlWriter.WriteStartElement("FolderContent");

            // Add the Files to the XML
            if (((itemTypes & ListItemQueryType.File) == ListItemQueryType.File))
            {
                xmlWriter.WriteStartElement("Files");

                ds.DefaultView.RowFilter = "Type = 0";
                foreach (DataRowView row in ds.DefaultView)
                {
                    xmlWriter.WriteStartElement("File");

                    String sMetaInfo = "";
                    // MetaInfo is plain UTF-8 text up to SharePoint 2007. For later versions it is
                    // decompressed by DecompressToXmlString.
                    if (row["MetaInfo"] != DBNull.Value)
                    {
                        if (SharePointVersion.IsSharePoint2007OrEarlier)
                        {
                            sMetaInfo = Encoding.UTF8.GetString((byte[])row["MetaInfo"]);
                        }
                        else
                        {
                            sMetaInfo = DecompressToXmlString((byte[])row["MetaInfo"]);
                        }
                    }
                    xmlWriter.WriteAttributeString("Author", new Regex("vti_author:SR\\|(?<match1>.*)\\r").Match(sMetaInfo).Groups["match1"].Value.Replace("\\\\", "\\"));
                    xmlWriter.WriteAttributeString("ModifiedBy", new Regex("vti_modifiedby:SR\\|(?<match1>.*)\\r").Match(sMetaInfo).Groups["match1"].Value.Replace("\\\\", "\\"));
                    // A file without a SetupPath is "None". With a SetupPath, it is "Uncustomized"
                    // when no stored content exists (Content null on 2003, HasStream "0" later)
                    // and "Customized" otherwise.
                    if (!string.IsNullOrEmpty(row["SetupPath"].ToString()))
                    {
                        if ((SharePointVersion.IsSharePoint2003 && (row["Content"] == DBNull.Value)) ||
                            (!SharePointVersion.IsSharePoint2003 && (row["HasStream"].ToString() == "0")))
                        {
                            xmlWriter.WriteAttributeString("CustomizedPageStatus", "Uncustomized");
                        }
                        else
                        {
                            xmlWriter.WriteAttributeString("CustomizedPageStatus", "Customized");
                        }
                    }
                    else
                    {
                        xmlWriter.WriteAttributeString("CustomizedPageStatus", "None");
                    }
                    xmlWriter.WriteAttributeString("Name", row["LeafName"].ToString());
                    // Timestamps are turned into text, parsed back with the current culture and
                    // AssumeUniversal, then formatted with Utils.FormatDate.
                    xmlWriter.WriteAttributeString("TimeCreated",
                                                   Utils.FormatDate(DateTime.Parse(row["TimeCreated"].ToString(), null,
                                                                                   DateTimeStyles.AssumeUniversal)));
                    xmlWriter.WriteAttributeString("TimeLastModified",
                                                   Utils.FormatDate(DateTime.Parse(row["TimeLastModified"].ToString(), null,
                                                                                   DateTimeStyles.AssumeUniversal)));
                    xmlWriter.WriteAttributeString("UniqueId", row["Id"].ToString());
                    // Url is relative to the web rather than server-relative: just the leaf name
                    // at the web root, otherwise the folder path, a slash and the leaf name.
                    string path;
                    if (String.IsNullOrEmpty(sFolderPath))
                    {
                        path = row["LeafName"].ToString();
                    }
                    else
                    {
                        path = sFolderPath + "/" + row["LeafName"];
                    }
                    xmlWriter.WriteAttributeString("Url", path);
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
            }

            if (((itemTypes & ListItemQueryType.Folder) == ListItemQueryType.Folder))
            {
                xmlWriter.WriteStartElement("Folders");

                ds.DefaultView.RowFilter = "Type = 1";
                foreach (DataRowView row in ds.DefaultView)
                {
                    xmlWriter.WriteStartElement("Folder");
                    xmlWriter.WriteAttributeString("Name", row["LeafName"].ToString());

                    string urlAttr;
                    if (String.IsNullOrEmpty(sFolderPath))
                    {
                        urlAttr = row["LeafName"].ToString();
                    }
                    else
                    {
                        urlAttr = sFolderPath + "/" + row["LeafName"];
                    }
                    xmlWriter.WriteAttributeString("Url", urlAttr);

                    //row value could be null or empty which is bound to throw a fit.  Only add the guid if it is present.
                    string parentListAttribute = !String.IsNullOrEmpty(row["ListId"].ToString()) ? row["ListId"].ToString() : Guid.Empty.ToString();

                    xmlWriter.WriteAttributeString("ParentListId", parentListAttribute);
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();

            return txtOut.ToString();
        }

        #endregion
    }
}
