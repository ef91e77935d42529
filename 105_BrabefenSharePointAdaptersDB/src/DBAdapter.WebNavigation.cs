/*
 * Reads web-level settings and metadata straight from a SharePoint content database with SQL, and
 * returns them as XML strings or writes them into an XmlWriter the caller passes in. Each database
 * method opens its own SqlConnection from ConnectionString and filters on the adapter's WebID and
 * SiteID, or on ids the caller passes, then turns the rows into elements and attributes.
 * SharePointVersion (2003, 2007, 2010 or later) picks the SQL text, field schemas and default
 * values. Navigation settings come from the web's MetaInfo blob, which is first parsed into a
 * dictionary with lower-case keys. The version probes check which columns exist by calling
 * col_length.
 */
namespace Brabefen.SharePoint.Adapters.DB
{
    using Brabefen;
    using Brabefen.SharePoint;
    using Brabefen.SharePoint.Adapters;
    using Brabefen.SharePoint.Adapters.Expert;
    using Brabefen.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Text;
    using System.Xml;

    public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride, ISharePointAdapterCommand, IMigrationExpertReports
    {
        /// <summary>
        /// Fixed field schema handed to GetListItems when reading the meeting-instance list on
        /// 2007. Each Field maps a field name to its storage column through ColName, so the item
        /// query reads those columns directly.
        /// </summary>
        private static readonly string s2007MeetingInstancesFields = @"<Fields><RootFolder Name='RootFolder' DisplayName='Folder' Type='Folder' IsFolder='true'/><FieldRef Name='ContentType' Type='Computed' nullable='TRUE' DisplayName='Content Type' /><FieldRef Name='Title' Type='Text' nullable='TRUE' RowOrdinal='0' DisplayName='Title' /><Field Name='Duration' ColName='nvarchar1' Type='Number' Hidden='TRUE' Percentage='FALSE' Presence='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Duration' /><Field Name='Location' ColName='nvarchar3' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Location' /><Field Name='MeetingInstance' ColName='int1' Type='Number' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='MeetingInstance' /><Field Name='EventUID' ColName='nvarchar8' Type='Text' Hidden='TRUE' Required='FALSE' Attribute='5' FromBaseType='TRUE' DisplayName='UID' /><Field Name='RecurrenceID' ColName='nvarchar9' Type='Text' Hidden='TRUE' Required='FALSE' Attribute='5' FromBaseType='TRUE' DisplayName='RecurrenceID' /><Field Name='EventType' ColName='int3' Type='Number' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventType' /><Field Name='fRecurrence' ColName='bit1' Type='Boolean' Hidden='TRUE' Presence='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Recurrence' /><Field Name='Cancelled' ColName='bit2' Type='Boolean' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Cancelled' /><Field Name='MasterSeriesItemID' ColName='tp_ID' Type='Integer' Name='MasterSeriesItemID' FromBaseType='TRUE' DisplayName='MasterSeriesItemID' /><Field Name='EventUIDItemID' ColName='nvarchar24' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventUIDItemID'/><Field Name='EventUIDPrefix' ColName='nvarchar17' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventUIDPrefix'/><Field Name='EventUIDListName' ColName='nvarchar18' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventUIDListName'/></Fields>";
        /// <summary>
        /// Same field set as the 2007 schema plus fAllDayEvent mapped to bit3, used for 2010 and
        /// later.
        /// </summary>
        private static readonly string s2010MeetingInstancesFields = @"<Fields><RootFolder Name='RootFolder' DisplayName='Folder' Type='Folder' IsFolder='true'/><FieldRef Name='ContentType' Type='Computed' nullable='TRUE' DisplayName='Content Type'/><FieldRef Name='Title' Type='Text' nullable='TRUE' RowOrdinal='0' DisplayName='Title'/><Field Name='Duration' ColName='nvarchar1' Type='Number' Hidden='TRUE' Percentage='FALSE' Presence='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Duration'/><Field Name='Location' ColName='nvarchar3' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Location'/><Field Name='MeetingInstance' ColName='int1' Type='Number' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='MeetingInstance'/><Field Name='EventUID' ColName='nvarchar8' Type='Text' Hidden='TRUE' Required='FALSE' Attribute='5' FromBaseType='TRUE' DisplayName='UID'/><Field Name='RecurrenceID' ColName='nvarchar9' Type='Text' Hidden='TRUE' Required='FALSE' Attribute='5' FromBaseType='TRUE' DisplayName='RecurrenceID'/><Field Name='EventType' ColName='int3' Type='Number' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventType'/><Field Name='fRecurrence' ColName='bit1' Type='Boolean' Hidden='TRUE' Presence='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Recurrence'/><Field Name='Cancelled' ColName='bit2' Type='Boolean' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Cancelled'/><Field Name='MasterSeriesItemID' ColName='tp_ID' Type='Integer' Name='MasterSeriesItemID' FromBaseType='TRUE' DisplayName='MasterSeriesItemID'/><Field Name='EventUIDItemID' ColName='nvarchar24' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventUIDItemID'/><Field Name='EventUIDPrefix' ColName='nvarchar17' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventUIDPrefix'/><Field Name='EventUIDListName' ColName='nvarchar18' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventUIDListName'/><Field Name='fAllDayEvent' ColName='bit3' Type='Boolean' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='AllDayEvent'/></Fields>";

        /// <summary>
        /// Returns one Web element. If no webs row matches WebID, the element has no attributes.
        /// Otherwise Name is taken from FullUrl through Utils.GetNameFromURL, and
        /// GetWebNavigationXML adds the navigation attributes.
        /// </summary>
        public string GetWebNavigationSettings()
        {
            DataTable navigationTable = new DataTable("WebNavigation");
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();
                SqlCommand command = this.GetSqlCommand("select FullUrl, MetaInfo, Flags from webs where ID = @WebID", connection);
                command.Parameters.Add(new SqlParameter("WebID", this.WebID));
                new SqlDataAdapter(command).Fill(navigationTable);
            }
            StringBuilder output = new StringBuilder();
            XmlTextWriter xmlWriter = new XmlTextWriter(new StringWriter(output));
            xmlWriter.WriteStartElement("Web");
            // Only the first row is used; the query filters on the web's ID.
            if (navigationTable.Rows.Count > 0)
            {
                DataRow row = navigationTable.Rows[0];
                string name = row["FullUrl"].Equals(DBNull.Value) ? "" : Utils.GetNameFromURL(row["FullUrl"].ToString());
                xmlWriter.WriteAttributeString("Name", name);
                // MetaInfo is stored as bytes and decoded as UTF-8 here. A NULL becomes an empty
                // string, which makes GetWebNavigationXML skip every attribute that comes from
                // metadata.
                string sMetaInfo = row["MetaInfo"].Equals(DBNull.Value) ? string.Empty : Encoding.UTF8.GetString((byte[])row["MetaInfo"]);
                // A NULL Flags counts as 0, so TreeViewEnabled comes out False, and so does
                // QuickLaunchEnabled except on 2003.
                int webFlags = row["Flags"].Equals(DBNull.Value) ? 0 : Convert.ToInt32(row["Flags"]);
                this.GetWebNavigationXML(xmlWriter, sMetaInfo, webFlags);
            }
            xmlWriter.WriteEndElement();
            return output.ToString();
        }

        /// <summary>
        /// Writes attributes onto the element the caller has already opened, so it must run before
        /// any child content is written to that element. Flag-based attributes come first, then the
        /// ones taken from MetaInfo.
        /// </summary>
        private void GetWebNavigationXML(XmlWriter xmlWriter, string sMetaInfo, int webFlags)
        {
            string sTrue = "True";
            string sFalse = "False";
            // On 2003 quick launch is reported as enabled whatever the flags say.
            if (base.SharePointVersion.IsSharePoint2003)
            {
                xmlWriter.WriteAttributeString("QuickLaunchEnabled", sTrue);
            }
            else
            {
                // Bit 0x20 drives QuickLaunchEnabled and bit 0x40 drives TreeViewEnabled. For
                // example, webFlags 0x60 gives True for both, while 0x20 gives QuickLaunchEnabled
                // True and TreeViewEnabled False.
                string sQuickLaunchEnabled = ((webFlags & 0x20) > 0) ? sTrue : sFalse;
                xmlWriter.WriteAttributeString("QuickLaunchEnabled", sQuickLaunchEnabled);
            }
            string sTreeViewEnabled = ((webFlags & 0x40) > 0) ? sTrue : sFalse;
            xmlWriter.WriteAttributeString("TreeViewEnabled", sTreeViewEnabled);
            // With empty metadata none of the attributes below are written, not even the four
            // include flags.
            if (!string.IsNullOrEmpty(sMetaInfo))
            {
                // Keys arrive lower-cased with any vti_ or __ prefix removed, which is why the
                // lookups below use bare lower-case names. Values are copied verbatim and only
                // when present.
                Dictionary<string, string> dictionary = this.ParseMetaInfoStringToDictionary(sMetaInfo);
                string sValue;
                if (dictionary.TryGetValue("navigationorderingmethod", out sValue))
                {
                    xmlWriter.WriteAttributeString("NavigationOrderingMethod", sValue);
                }
                if (dictionary.TryGetValue("navigationsortascending", out sValue))
                {
                    xmlWriter.WriteAttributeString("NavigationSortAscending", sValue);
                }
                if (dictionary.TryGetValue("navigationautomaticsortingmethod", out sValue))
                {
                    xmlWriter.WriteAttributeString("NavigationAutomaticSortingMethod", sValue);
                }
                if (dictionary.TryGetValue("inheritcurrentnavigation", out sValue))
                {
                    xmlWriter.WriteAttributeString("InheritCurrentNavigation", sValue);
                }
                if (dictionary.TryGetValue("navigationshowsiblings", out sValue))
                {
                    xmlWriter.WriteAttributeString("NavigationShowSiblings", sValue);
                }
                if (dictionary.TryGetValue("displayshowhideribbonactionid", out sValue))
                {
                    xmlWriter.WriteAttributeString("DisplayShowHideRibbonActionId", sValue);
                }
                // These are nullable so that a value set by the older include keys can be told
                // apart from one never set. The include-types bitmasks further down only fill the
                // values that are still null.
                bool? includePagesInCurrentNavigation = null;
                bool? includeSubSitesInCurrentNavigation = null;
                bool? includePagesInGlobalNavigation = null;
                bool? includeSubSitesInGlobalNavigation = null;
                bool includePages = false;
                // The single key includepagesinnavigation sets the current and the global value
                // together. A value bool.TryParse cannot read leaves both null.
                if (dictionary.ContainsKey("includepagesinnavigation") && bool.TryParse(dictionary["includepagesinnavigation"].ToString(), out includePages))
                {
                    includePagesInCurrentNavigation = includePages;
                    includePagesInGlobalNavigation = includePages;
                }
                bool includeSubSites = false;
                if (dictionary.ContainsKey("includesubsitesinnavigation") && bool.TryParse(dictionary["includesubsitesinnavigation"].ToString(), out includeSubSites))
                {
                    includeSubSitesInCurrentNavigation = includeSubSites;
                    includeSubSitesInGlobalNavigation = includeSubSites;
                }
                int globalNavigationIncludeTypes = 0;
                int currentNavigationIncludeTypes = 0;
                // On 2010 or later, bit 1 of an include-types mask means subsites and bit 2 means
                // pages. For example, currentnavigationincludetypes "3" with no older keys makes
                // both current values True, while "2" gives pages True and subsites False.
                if (base.SharePointVersion.IsSharePoint2010OrLater)
                {
                    // A missing or unparsable mask leaves the value 0, and 0 sets neither bit.
                    if (dictionary.ContainsKey("currentnavigationincludetypes") && !int.TryParse(dictionary["currentnavigationincludetypes"].ToString(), out currentNavigationIncludeTypes))
                    {
                        currentNavigationIncludeTypes = 0;
                    }
                    if (dictionary.ContainsKey("globalnavigationincludetypes") && !int.TryParse(dictionary["globalnavigationincludetypes"].ToString(), out globalNavigationIncludeTypes))
                    {
                        globalNavigationIncludeTypes = 0;
                    }
                    if (!includePagesInCurrentNavigation.HasValue)
                    {
                        includePagesInCurrentNavigation = (currentNavigationIncludeTypes & 2) > 0;
                    }
                    if (!includePagesInGlobalNavigation.HasValue)
                    {
                        includePagesInGlobalNavigation = (globalNavigationIncludeTypes & 2) > 0;
                    }
                    if (!includeSubSitesInCurrentNavigation.HasValue)
                    {
                        includeSubSitesInCurrentNavigation = (currentNavigationIncludeTypes & 1) > 0;
                    }
                    if (!includeSubSitesInGlobalNavigation.HasValue)
                    {
                        includeSubSitesInGlobalNavigation = (globalNavigationIncludeTypes & 1) > 0;
                    }
                }
                // GetValueOrDefault turns any value still unset into False. So all four attributes
                // are written whenever MetaInfo is non-empty; on 2007 without the older keys all
                // four are False.
                xmlWriter.WriteAttributeString("IncludePagesInCurrentNavigation", includePagesInCurrentNavigation.GetValueOrDefault().ToString());
                xmlWriter.WriteAttributeString("IncludePagesInGlobalNavigation", includePagesInGlobalNavigation.GetValueOrDefault().ToString());
                xmlWriter.WriteAttributeString("IncludeSubSitesInCurrentNavigation", includeSubSitesInCurrentNavigation.GetValueOrDefault().ToString());
                xmlWriter.WriteAttributeString("IncludeSubSitesInGlobalNavigation", includeSubSitesInGlobalNavigation.GetValueOrDefault().ToString());
                // When the limit key is absent, 2007 gets "50" and the other versions get no
                // attribute. The global limit below follows the same rule.
                if (dictionary.TryGetValue("currentdynamicchildlimit", out sValue))
                {
                    xmlWriter.WriteAttributeString("CurrentDynamicChildLimit", sValue);
                }
                else if (base.SharePointVersion.IsSharePoint2007)
                {
                    xmlWriter.WriteAttributeString("CurrentDynamicChildLimit", "50");
                }
                if (dictionary.TryGetValue("globaldynamicchildlimit", out sValue))
                {
                    xmlWriter.WriteAttributeString("GlobalDynamicChildLimit", sValue);
                }
                else if (base.SharePointVersion.IsSharePoint2007)
                {
                    xmlWriter.WriteAttributeString("GlobalDynamicChildLimit", "50");
                }
            }
        }

        /// <summary>
        /// Decodes the bytes as ASCII before using the string overload.
        /// </summary>
        private Dictionary<string, string> ParseMetaInfoStringToDictionary(byte[] metaInfo)
        {
            string sMetaInfo = Encoding.ASCII.GetString(metaInfo);
            return this.ParseMetaInfoStringToDictionary(sMetaInfo);
        }

        /// <summary>
        /// Splits on CR and LF, drops empty lines, and keeps only lines that contain a colon. The
        /// key is the text before the first colon, so values may contain more colons. For example,
        /// "vti_NavigationSortAscending:SW|true" gives the key "navigationsortascending" and the
        /// value "true".
        /// </summary>
        private Dictionary<string, string> ParseMetaInfoStringToDictionary(string sMetaInfo)
        {
            if (string.IsNullOrEmpty(sMetaInfo))
            {
                // Empty input gives an empty dictionary rather than null, so callers can call
                // TryGetValue or ContainsKey straight away.
                return new Dictionary<string, string>(0);
            }
            string[] lines = sMetaInfo.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, string> dictionary = new Dictionary<string, string>(lines.Length);
            foreach (string line in lines)
            {
                int separatorIndex = line.IndexOf(':');
                if (separatorIndex >= 0)
                {
                    string key = line.Substring(0, separatorIndex);
                    string value = line.Substring(separatorIndex + 1);
                    // Only one prefix is stripped. vti_ is checked first, and __ only when vti_ is
                    // absent.
                    if (key.StartsWith("vti_"))
                    {
                        key = key.Substring(4);
                    }
                    else if (key.StartsWith("__"))
                    {
                        key = key.Substring(2);
                    }
                    // Keeps only the text after the first pipe. "SW|" becomes an empty string, and
                    // a value with no pipe is kept whole.
                    int pipeIndex = value.IndexOf("|");
                    if (pipeIndex >= 0)
                    {
                        pipeIndex++;
                        value = (value.Length > pipeIndex) ? value.Substring(pipeIndex) : "";
                    }
                    key = key.ToLower();
                    // When the same key appears more than once after normalising, the first line
                    // wins.
                    if (!dictionary.ContainsKey(key))
                    {
                        dictionary.Add(key, value);
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Looks for the web's list with server template 200 and, only when exactly one exists,
        /// writes a MeetingInstances element with one MeetingInstance per list item. Each readable
        /// EventUID is split into prefix, list and item-id attributes, and the list id is then
        /// swapped for that list's title.
        /// </summary>
        private void GetWebMeetingInstanceXML(XmlWriter xmlWriter)
        {
            // Any exception from the queries, XML parsing or list lookup is caught and discarded,
            // so a failure produces no error, only missing output.
            try
            {
                DataTable table = new DataTable("MeetingInstanceListTable");
                using (SqlConnection connection = new SqlConnection(this.ConnectionString))
                {
                    connection.Open();
                    SqlCommand command = this.GetSqlCommand("select * from Lists where tp_ServerTemplate='200' and tp_webId=@WebID", connection);
                    command.Parameters.Add(new SqlParameter("WebID", this.WebID));
                    new SqlDataAdapter(command).Fill(table);
                }
                // Zero matching lists, or more than one, writes nothing.
                if (table.Rows.Count == 1)
                {
                    DataRow row = table.Rows[0];
                    string sFields = null;
                    // On 2003 the field schema is built from the list's own stored tp_Fields,
                    // decompressed when it is binary. Text before the first '<' is cut off and the
                    // fragment is wrapped in a Fields root so it parses as one document. Then the
                    // base, display-name and lookup details are added through the helper methods.
                    if (base.SharePointVersion.IsSharePoint2003)
                    {
                        string sListFields = row["tp_Fields"] is byte[] ? DecompressToXmlString((byte[])row["tp_Fields"]) : row["tp_Fields"].ToString();
                        int index = sListFields.IndexOf('<');
                        if (index >= 0)
                        {
                            sListFields = sListFields.Substring(index);
                        }
                        XmlDocument document = new XmlDocument();
                        document.LoadXml("<Fields>" + sListFields + "</Fields>");
                        int nBaseTemplate = (int)row["tp_BaseType"];
                        this.AddBaseFields(document.FirstChild, 200, nBaseTemplate, null);
                        this.AddDisplayNamesToFieldRefs(document.FirstChild);
                        this.AddListNamesToLookups(document.FirstChild);
                        this.RemoveRootFieldRefs(document.FirstChild);
                        sFields = document.OuterXml;
                    }
                    else if (base.SharePointVersion.IsSharePoint2007)
                    {
                        sFields = s2007MeetingInstancesFields;
                    }
                    else
                    {
                        sFields = s2010MeetingInstancesFields;
                    }
                    XmlDocument itemsDocument = new XmlDocument();
                    // GetListItems returns an XML string; its ListItem children are changed in
                    // place below and written out at the end.
                    itemsDocument.LoadXml(this.GetListItems(row["tp_ID"].ToString(), null, sFields, null, true, ListItemQueryType.ListItem, null, new GetListItemOptions()));
                    XmlNodeList itemNodes = itemsDocument.DocumentElement.SelectNodes("./ListItem");
                    List<XmlAttribute> listNameAttributes = new List<XmlAttribute>();
                    List<string> listIds = new List<string>();
                    foreach (XmlNode itemNode in itemNodes)
                    {
                        XmlAttribute eventUidAttribute = itemNode.Attributes["EventUID"];
                        if (eventUidAttribute != null)
                        {
                            // An EventUID needs at least four colon-separated parts. The last part
                            // is the item id, the third from last is the list GUID, and the parts
                            // before the last four are joined into the prefix. For example,
                            // "a:b:X:{g}:Y:7" gives item 7, list {g} and prefix "a:b"; X and Y are
                            // dropped.
                            string[] eventUidParts = eventUidAttribute.Value.Split(new char[] { ':' });
                            if (eventUidParts.Length >= 4)
                            {
                                string sItemId = eventUidParts[eventUidParts.Length - 1];
                                string sListId = eventUidParts[eventUidParts.Length - 3];
                                int itemId = -1;
                                Guid listId = Guid.Empty;
                                // A list id that is not a valid GUID leaves Guid.Empty, so the
                                // item is skipped and keeps its original EventUID.
                                try
                                {
                                    listId = new Guid(sListId);
                                }
                                catch
                                {
                                }
                                if (int.TryParse(sItemId, out itemId) && (listId != Guid.Empty))
                                {
                                    string sPrefix = "";
                                    for (int i = 0; i < (eventUidParts.Length - 4); i++)
                                    {
                                        if (!string.IsNullOrEmpty(sPrefix))
                                        {
                                            sPrefix = sPrefix + ":";
                                        }
                                        sPrefix = sPrefix + eventUidParts[i];
                                    }
                                    XmlAttribute prefixAttribute = itemNode.OwnerDocument.CreateAttribute("EventUIDPrefix");
                                    XmlAttribute itemIdAttribute = itemNode.OwnerDocument.CreateAttribute("EventUIDItemID");
                                    XmlAttribute listNameAttribute = itemNode.OwnerDocument.CreateAttribute("EventUIDListName");
                                    prefixAttribute.Value = sPrefix;
                                    itemIdAttribute.Value = itemId.ToString();
                                    listNameAttribute.Value = listId.ToString();
                                    // EventUID is replaced by three attributes. EventUIDListName
                                    // holds the GUID text for now and is remembered so its value
                                    // can be replaced with the list title after one batched query.
                                    itemNode.Attributes.Remove(eventUidAttribute);
                                    itemNode.Attributes.Append(prefixAttribute);
                                    itemNode.Attributes.Append(listNameAttribute);
                                    itemNode.Attributes.Append(itemIdAttribute);
                                    listNameAttributes.Add(listNameAttribute);
                                    // listIds keeps each distinct GUID once, so each list gets
                                    // exactly one SQL parameter.
                                    if (!listIds.Contains(listId.ToString()))
                                    {
                                        listIds.Add(listId.ToString());
                                    }
                                }
                            }
                        }
                    }
                    if (listNameAttributes.Count > 0)
                    {
                        // Builds one named parameter per distinct list. Two ids give "tp_Id in
                        // (@ListID0,@ListID1)", and the values are bound in the same order in the
                        // loop below.
                        string sListIdParameters = "";
                        for (int j = 0; j < listIds.Count; j++)
                        {
                            if (!string.IsNullOrEmpty(sListIdParameters))
                            {
                                sListIdParameters = sListIdParameters + ",";
                            }
                            sListIdParameters = sListIdParameters + "@ListID" + j;
                        }
                        string sSQL = "select tp_Title, tp_Id from Lists where tp_Id in (" + sListIdParameters + ")";
                        DataTable listsTable = new DataTable();
                        using (SqlConnection listsConnection = new SqlConnection(this.ConnectionString))
                        {
                            listsConnection.Open();
                            SqlCommand listsCommand = this.GetSqlCommand(sSQL, listsConnection);
                            for (int j = 0; j < listIds.Count; j++)
                            {
                                listsCommand.Parameters.Add(new SqlParameter("ListID" + j, listIds[j]));
                            }
                            new SqlDataAdapter(listsCommand).Fill(listsTable);
                        }
                        // Both sides are compared as lower-case strings. An attribute with no
                        // matching row keeps its GUID text.
                        foreach (XmlAttribute listAttribute in listNameAttributes)
                        {
                            string sAttributeListId = listAttribute.Value.ToLower();
                            foreach (DataRow listRow in listsTable.Rows)
                            {
                                string sRowListId = listRow[listRow.Table.Columns["tp_Id"]].ToString().ToLower();
                                if (sAttributeListId == sRowListId)
                                {
                                    listAttribute.Value = (string)listRow[listRow.Table.Columns["tp_Title"]];
                                }
                            }
                        }
                    }
                    xmlWriter.WriteStartElement("MeetingInstances");
                    foreach (XmlNode meetingItemNode in itemNodes)
                    {
                        // Each item is renamed by text replacement of "<ListItem " with
                        // "<MeetingInstance ", so the rename depends on the element being written
                        // exactly in that form, and the result is written raw.
                        xmlWriter.WriteRaw(meetingItemNode.OuterXml.Replace("<ListItem ", "<MeetingInstance "));
                    }
                    xmlWriter.WriteEndElement();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the SQL server's local offset from UTC in decimal hours. The minute difference
        /// is divided by 60.0, so 330 minutes gives 5.5. SqlDataAdapter.Fill opens and closes the
        /// connection by itself.
        /// </summary>
        public decimal GetUTCOffset()
        {
            DataTable table = new DataTable("DateTime");
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                using (SqlCommand command = this.GetSqlCommand("Select DATEDIFF(mi, GetUTCDate(), GetDate()) / 60.0 as UtcOffset", connection))
                {
                    new SqlDataAdapter(command).Fill(table);
                    // The select has no FROM clause, so any row count other than one is treated as
                    // a connection failure.
                    if (table.Rows.Count != 1)
                    {
                        throw new Exception("Could not connect to SQL server");
                    }
                }
            }
            return (decimal)table.Rows[0]["UtcOffset"];
        }

        /// <summary>
        /// Trims slashes from both ends of the URL and returns a Web element with SiteID, WebID and
        /// Locale from the first matching row. It throws when nothing matches, and the message
        /// shows the untrimmed URL.
        /// </summary>
        public string GetWebByUrl(string sURL)
        {
            string url = sURL.Trim(new char[] { '/' });
            using (SqlConnection sqlConnection = new SqlConnection(ConnectionString))
            {
                SqlCommand sqlCommand = null;
                SqlDataAdapter sqlDataAdapter = null;
                DataTable dt = new DataTable("Count of sites");
                try
                {
                    if (SharePointVersion.IsSharePoint2007OrLater)
                    {
                        // On 2007 or later the query also matches the site's host header. With no
                        // m_sHostHeader it matches only sites whose HostHeader is NULL, and the
                        // SQL text and parameter list stay in step through the same null check.
                        string sSQL = "Select webs.Id as WebID, webs.SiteID, webs.Locale from webs join sites on webs.SiteId=sites.Id where webs.FullUrl = @Url and sites.HostHeader" + ((m_sHostHeader != null)
                            ? " = @HostHeader"
                            : " is null");
                        sqlCommand = GetSqlCommand(sSQL, sqlConnection);
                        sqlCommand.Parameters.Add(new SqlParameter("Url", url));
                        if (m_sHostHeader != null)
                        {
                            sqlCommand.Parameters.Add(new SqlParameter("HostHeader", m_sHostHeader));
                        }
                    }
                    else
                    {
                        sqlCommand = GetSqlCommand("Select Id as WebID, SiteID, Locale from webs where webs.FullUrl = @Url", sqlConnection);
                        sqlCommand.Parameters.Add(new SqlParameter("Url", url));
                    }
                    sqlDataAdapter = new SqlDataAdapter(sqlCommand);
                    sqlDataAdapter.Fill(dt);
                    if (dt.Rows.Count == 0)
                    {
                        throw new Exception("The web: '" + sURL + "' does not exist.");
                    }
                }
                finally
                {
                    if (sqlCommand != null)
                    {
                        sqlCommand.Dispose();
                    }
                    if (sqlDataAdapter != null)
                    {
                        sqlDataAdapter.Dispose();
                    }
                }
                // The result is built by string concatenation from the first matching row.
                string result = "<Web SiteID=\"" + dt.Rows[0]["SiteId"]
                                + "\" WebID=\"" + dt.Rows[0]["WebID"]
                                + "\" Locale=\"" + dt.Rows[0]["Locale"]
                                + "\"/>";
                return result;
            }
        }

        /// <summary>
        /// Returns a Users element with one User per non-deleted userinfo row of SiteID. Columns
        /// are aliased to the attribute-style names that WriteDataRowValues writes.
        /// </summary>
        public string GetSiteUsers()
        {
            DataTable usersTable = new DataTable("Users");
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                using (SqlCommand command = this.GetSqlCommand("Select tp_ID as ID, tp_SystemID as SID, tp_SiteAdmin as IsSiteAdmin, tp_DomainGroup as IsDomainGroup, tp_Login as LoginName, tp_Title as Name, tp_Email as Email, tp_Notes as Notes from userinfo where  tp_SiteID = @SiteID and tp_Deleted = 0", connection))
                {
                    command.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
                    new SqlDataAdapter(command).Fill(usersTable);
                }
            }
            StringWriter output = new StringWriter(new StringBuilder(0x400));
            using (XmlTextWriter writer = new XmlTextWriter(output))
            {
                // The SID column is named in its own list argument to WriteDataRowValues, apart
                // from the ordinary columns.
                List<string> sidFields = new List<string>(new string[] { "SID" });
                writer.WriteStartElement("Users");
                foreach (DataRow row in usersTable.Rows)
                {
                    writer.WriteStartElement("User");
                    this.WriteDataRowValues(row, writer, null, null, sidFields, null);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                return output.ToString();
            }
        }

        /// <summary>
        /// Writes a Fields element. Before 2007 it stays empty; from 2007 on it holds site-column
        /// definitions read from contenttypes rows with class 0 in the given site. The scope is
        /// either the exact URL or every ancestor path of it.
        /// </summary>
        internal void GetSiteColumnXML(string sSiteId, string sFullUrl, bool bGetAllAvailableFields, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Fields");
            if (base.SharePointVersion.IsSharePoint2007OrLater)
            {
                using (SqlConnection connection = new SqlConnection(this.ConnectionString))
                {
                    connection.Open();
                    string sSQL = "Select Scope, ContentTypeId, Definition, IsFromFeature from contenttypes ct where ct.SiteId=@SiteId and ct.class=0 and ";
                    string sScopeFilter = null;
                    List<string> parentPaths = new List<string>();
                    // For all available fields, every path prefix becomes its own parameter.
                    // "sites/a/b" gives @ParentPath0..2 as "sites", "sites/a" and "sites/a/b". A
                    // leading slash adds an empty-string scope, because the empty first part is
                    // parameterised too.
                    if (bGetAllAvailableFields)
                    {
                        sScopeFilter = "ct.Scope in (";
                        string sParentPathParameters = "";
                        string sParentPath = "";
                        foreach (string sPathPart in sFullUrl.Split(new char[] { '/' }))
                        {
                            if (sParentPath.Length > 0)
                            {
                                sParentPath = sParentPath + "/";
                            }
                            sParentPath = sParentPath + sPathPart;
                            if (sParentPathParameters.Length > 0)
                            {
                                sParentPathParameters = sParentPathParameters + ",";
                            }
                            sParentPathParameters = sParentPathParameters + "@ParentPath" + parentPaths.Count;
                            parentPaths.Add(sParentPath);
                        }
                        sScopeFilter = sScopeFilter + sParentPathParameters + ")";
                    }
                    else
                    {
                        sScopeFilter = "ct.Scope=@FullUrl";
                    }
                    // Parameters are added in the same order and with the same index numbering as
                    // the text built above, so each placeholder gets its path.
                    SqlCommand command = this.GetSqlCommand(sSQL + sScopeFilter, connection);
                    command.Parameters.Add(new SqlParameter("SiteId", sSiteId));
                    if (bGetAllAvailableFields)
                    {
                        int parameterIndex = 0;
                        foreach (string sParentPath in parentPaths)
                        {
                            command.Parameters.AddWithValue("@ParentPath" + parameterIndex, sParentPath);
                            parameterIndex++;
                        }
                    }
                    else
                    {
                        // Only the single-scope query trims slashes from the URL.
                        command.Parameters.Add(new SqlParameter("FullUrl", sFullUrl.Trim(new char[] { '/' })));
                    }
                    DataTable dataTable = new DataTable("SiteColumns");
                    new SqlDataAdapter(command).Fill(dataTable);
                    foreach (DataRow row in dataTable.Rows)
                    {
                        // Columns provisioned by a feature take their definition from
                        // ContentTypeManager, keyed by the ContentTypeId bytes read as a GUID.
                        // When the manager has no node for that GUID, nothing is written for the
                        // row.
                        if ((bool)row["IsFromFeature"])
                        {
                            object packageGUID = row["ContentTypeId"];
                            Guid GUID = new Guid((byte[])packageGUID);
                            XmlNode packageNode = this.ContentTypeManager.GetSiteColumnNode(GUID);
                            if (packageNode != null)
                            {
                                xmlWriter.WriteRaw(packageNode.OuterXml);
                            }
                        }
                        else
                        {
                            // Any other row's stored Definition is parsed, its lookups get list
                            // names added, and it is written raw.
                            XmlNode outerNode = Brabefen.Utilities.XmlUtility.StringToXmlNode(row["Definition"].ToString());
                            this.AddListNamesToLookups(outerNode);
                            xmlWriter.WriteRaw(outerNode.OuterXml);
                        }
                    }
                }
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Always returns an empty ListTemplates element without touching the database.
        /// </summary>
        public string GetListTemplates()
        {
            return "<ListTemplates />";
        }

        /// <summary>
        /// Lists the web templates used by the current web and by webs whose FullUrl starts with
        /// its URL in the same site collection. Each distinct template/config pair appears once,
        /// using GetDefaultWebTemplateXML when that returns markup and a generated placeholder
        /// otherwise.
        /// </summary>
        public string GetWebTemplates()
        {
            StringWriter output = new StringWriter(new StringBuilder(0x400));
            XmlTextWriter writer = new XmlTextWriter(output);
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();
                DataTable table = new DataTable("WebTemplates");
                // Outside a portal, or on 2007 and later, the URL-prefix query is used.
                if (!this.IsPortal || this.SharePointVersion.IsSharePoint2007OrLater)
                {
                    using (SqlCommand command = this.GetSqlCommand("Select WebTemplate, ProvisionConfig as WebConfig from webs where SiteId=@SiteId and FullUrl LIKE (Select FullUrl from Webs where Id=@WebId) + '%'", connection))
                    {
                        command.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
                        command.Parameters.Add(new SqlParameter("WebID", this.WebID));
                        new SqlDataAdapter(command).Fill(table);
                    }
                }
                else
                {
                    // Portal query: when exactly one catdef entry matches "*" plus the web's
                    // FullUrl, webs are chosen by the category IDPath prefix; otherwise it falls
                    // back to the URL-prefix query.
                    string cmdText = "Declare @Cnt as Int\n";
                    cmdText = cmdText + "select @Cnt = count(*) from catdef where webUrl = (select '*' + FullUrl from webs where ID = @WebID)\n";
                    cmdText = cmdText + "if (@Cnt = 1)\n";
                    cmdText = cmdText + "  select WebTemplate, ProvisionConfig as WebConfig from webs w join catdef c on c.WebUrl='*' + w.fullurl join catpath p on p.CatID=c.CatID where p.IDPath LIKE (Select IDPath from webs w join catdef c on c.WebUrl='*' + w.fullurl join catpath p on p.CatID=c.CatID where w.SiteId=@SiteId and w.ID=@WebId) + '%'\n";
                    cmdText = cmdText + "else\n";
                    cmdText = cmdText + "  Select WebTemplate, ProvisionConfig as WebConfig from webs where SiteId=@SiteId and FullUrl LIKE (Select FullUrl from Webs where Id=@WebId) + '%'";
                    using (SqlCommand portalCommand = this.GetSqlCommand(cmdText, connection))
                    {
                        portalCommand.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
                        portalCommand.Parameters.Add(new SqlParameter("WebID", this.WebID));
                        new SqlDataAdapter(portalCommand).Fill(table);
                    }
                }
                List<string> templateKeys = new List<string>();
                writer.WriteStartElement("WebTemplates");
                foreach (DataRow row in table.Rows)
                {
                    string sWebTemplate = row["WebTemplate"].ToString();
                    string sWebConfig = row["WebConfig"].ToString();
                    // The key joins template and config with '#', so WebTemplate 1 with config 0
                    // gives "1#0". That key is also used for Name and Title in the placeholder
                    // element.
                    string sTemplateKey = sWebTemplate + "#" + sWebConfig;
                    if (!templateKeys.Contains(sTemplateKey))
                    {
                        templateKeys.Add(sTemplateKey);
                        string defaultWebTemplateXML = this.GetDefaultWebTemplateXML(sWebTemplate, sWebConfig);
                        if (defaultWebTemplateXML != null)
                        {
                            writer.WriteRaw(defaultWebTemplateXML);
                        }
                        else
                        {
                            writer.WriteStartElement("WebTemplate");
                            writer.WriteAttributeString("Name", sTemplateKey);
                            writer.WriteAttributeString("ID", sWebTemplate);
                            writer.WriteAttributeString("Config", sWebConfig);
                            writer.WriteAttributeString("Title", sTemplateKey);
                            writer.WriteAttributeString("ImageUrl", "");
                            writer.WriteAttributeString("Description", "");
                            writer.WriteAttributeString("IsHidden", false.ToString());
                            writer.WriteAttributeString("IsRootWebOnly", false.ToString());
                            writer.WriteAttributeString("IsSubWebOnly", false.ToString());
                            writer.WriteEndElement();
                        }
                    }
                }
                writer.WriteEndElement();
            }
            return output.ToString();
        }

        /// <summary>
        /// Counts Features rows that match SiteID, the given web and the fixed feature id, and
        /// returns true when there is at least one. COUNT(*) comes back as an int, which the cast
        /// relies on.
        /// </summary>
        private bool HasPublishingFeatureActivated(string sWebId)
        {
            int featureCount = 0;
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();
                string sPublishingFeatureId = "22A9EF51-737B-4FF2-9346-694633FE4416";
                SqlCommand command = this.GetSqlCommand("SELECT COUNT(*) FROM Features WHERE SiteId=@SiteID AND WebId = @WebId AND FeatureId = @PubFeatureId", connection);
                command.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
                command.Parameters.Add(new SqlParameter("WebID", sWebId));
                command.Parameters.Add(new SqlParameter("PubFeatureId", sPublishingFeatureId));
                featureCount = (int)command.ExecuteScalar();
            }
            return (featureCount > 0);
        }

        /// <summary>
        /// Reads WelcomePageUrl from the web's Docs row of Type 2. ExecuteScalar yields null when
        /// there is no row, DBNull when the column is NULL, and both give null here. A non-string
        /// value would also give null because of the as cast.
        /// </summary>
        private string GetWebWelcomePage(string sWebId)
        {
            object welcomePageUrl;
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();
                string sSQL = "select WelcomePageUrl from Docs where WebId = @WebID and Type = 2";
                SqlCommand command = this.GetSqlCommand(sSQL, connection);
                command.Parameters.Add(new SqlParameter("WebID", sWebId));
                welcomePageUrl = command.ExecuteScalar();
            }
            if ((welcomePageUrl == null) || (welcomePageUrl is DBNull))
            {
                return null;
            }
            return (welcomePageUrl as string);
        }

        /// <summary>
        /// Returns the current web's TimeZone column as an int. It throws unless exactly one webs
        /// row matches WebID, and a NULL value makes Convert.ToInt32 throw.
        /// </summary>
        public int GetTimeZoneID()
        {
            DataTable table = new DataTable("DateTime");
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                using (SqlCommand command = this.GetSqlCommand("select TimeZone from webs where ID = @WebID", connection))
                {
                    command.Parameters.Add(new SqlParameter("WebID", this.WebID));
                    new SqlDataAdapter(command).Fill(table);
                    if (table.Rows.Count != 1)
                    {
                        throw new Exception("Could not connect to SQL server");
                    }
                }
            }
            return Convert.ToInt32(table.Rows[0]["TimeZone"]);
        }

        /// <summary>
        /// col_length returns NULL when the table or column is missing, so the result is true
        /// exactly when CatDef has a CatID column. The query always returns one row, even with no
        /// such table.
        /// </summary>
        public bool GetIsPortal()
        {
            DataTable table = new DataTable("DateTime");
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                using (SqlCommand command = this.GetSqlCommand("Select col_length('CatDef', 'CatID') as IsPortal", connection))
                {
                    new SqlDataAdapter(command).Fill(table);
                    if (table.Rows.Count != 1)
                    {
                        throw new Exception("Could not connect to SQL server");
                    }
                }
            }
            if (table.Rows[0]["IsPortal"] is DBNull)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Probes for columns that exist and returns the highest match: AllListsAux.ListID gives 4,
        /// otherwise AllLists.tp_ID gives 3, otherwise 2. V2 is read but never checked, so 2 is
        /// returned even without Docs.ID. For example, a database with AllLists but no AllListsAux
        /// gives 3.
        /// </summary>
        public virtual int GetDatabaseVersion()
        {
            DataTable table = new DataTable("DateTime");
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                using (SqlCommand command = this.GetSqlCommand("Select col_length('Docs', 'ID') as V2, col_length('AllLists', 'tp_ID') as V3, col_length('AllListsAux', 'ListID') as V4", connection))
                {
                    new SqlDataAdapter(command).Fill(table);
                    if (table.Rows.Count != 1)
                    {
                        throw new Exception("Could not connect to SQL server");
                    }
                }
            }
            if (!(table.Rows[0]["V4"] is DBNull))
            {
                return 4;
            }
            if (!(table.Rows[0]["V3"] is DBNull))
            {
                return 3;
            }
            return 2;
        }
    }
}
