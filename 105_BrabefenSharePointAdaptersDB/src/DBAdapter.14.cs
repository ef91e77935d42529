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
        private static readonly string s2007MeetingInstancesFields = @"<Fields><RootFolder Name='RootFolder' DisplayName='Folder' Type='Folder' IsFolder='true'/><FieldRef Name='ContentType' Type='Computed' nullable='TRUE' DisplayName='Content Type' /><FieldRef Name='Title' Type='Text' nullable='TRUE' RowOrdinal='0' DisplayName='Title' /><Field Name='Duration' ColName='nvarchar1' Type='Number' Hidden='TRUE' Percentage='FALSE' Presence='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Duration' /><Field Name='Location' ColName='nvarchar3' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Location' /><Field Name='MeetingInstance' ColName='int1' Type='Number' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='MeetingInstance' /><Field Name='EventUID' ColName='nvarchar8' Type='Text' Hidden='TRUE' Required='FALSE' Attribute='5' FromBaseType='TRUE' DisplayName='UID' /><Field Name='RecurrenceID' ColName='nvarchar9' Type='Text' Hidden='TRUE' Required='FALSE' Attribute='5' FromBaseType='TRUE' DisplayName='RecurrenceID' /><Field Name='EventType' ColName='int3' Type='Number' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventType' /><Field Name='fRecurrence' ColName='bit1' Type='Boolean' Hidden='TRUE' Presence='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Recurrence' /><Field Name='Cancelled' ColName='bit2' Type='Boolean' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Cancelled' /><Field Name='MasterSeriesItemID' ColName='tp_ID' Type='Integer' Name='MasterSeriesItemID' FromBaseType='TRUE' DisplayName='MasterSeriesItemID' /><Field Name='EventUIDItemID' ColName='nvarchar24' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventUIDItemID'/><Field Name='EventUIDPrefix' ColName='nvarchar17' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventUIDPrefix'/><Field Name='EventUIDListName' ColName='nvarchar18' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventUIDListName'/></Fields>";
        private static readonly string s2010MeetingInstancesFields = @"<Fields><RootFolder Name='RootFolder' DisplayName='Folder' Type='Folder' IsFolder='true'/><FieldRef Name='ContentType' Type='Computed' nullable='TRUE' DisplayName='Content Type'/><FieldRef Name='Title' Type='Text' nullable='TRUE' RowOrdinal='0' DisplayName='Title'/><Field Name='Duration' ColName='nvarchar1' Type='Number' Hidden='TRUE' Percentage='FALSE' Presence='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Duration'/><Field Name='Location' ColName='nvarchar3' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Location'/><Field Name='MeetingInstance' ColName='int1' Type='Number' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='MeetingInstance'/><Field Name='EventUID' ColName='nvarchar8' Type='Text' Hidden='TRUE' Required='FALSE' Attribute='5' FromBaseType='TRUE' DisplayName='UID'/><Field Name='RecurrenceID' ColName='nvarchar9' Type='Text' Hidden='TRUE' Required='FALSE' Attribute='5' FromBaseType='TRUE' DisplayName='RecurrenceID'/><Field Name='EventType' ColName='int3' Type='Number' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventType'/><Field Name='fRecurrence' ColName='bit1' Type='Boolean' Hidden='TRUE' Presence='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Recurrence'/><Field Name='Cancelled' ColName='bit2' Type='Boolean' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='Cancelled'/><Field Name='MasterSeriesItemID' ColName='tp_ID' Type='Integer' Name='MasterSeriesItemID' FromBaseType='TRUE' DisplayName='MasterSeriesItemID'/><Field Name='EventUIDItemID' ColName='nvarchar24' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventUIDItemID'/><Field Name='EventUIDPrefix' ColName='nvarchar17' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventUIDPrefix'/><Field Name='EventUIDListName' ColName='nvarchar18' Type='Text' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='EventUIDListName'/><Field Name='fAllDayEvent' ColName='bit3' Type='Boolean' Hidden='TRUE' Required='FALSE' FromBaseType='TRUE' DisplayName='AllDayEvent'/></Fields>";

        public string GetWebNavigationSettings()
        {
            DataTable table3 = new DataTable("WebNavigation");
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();
                SqlCommand command = this.GetSqlCommand("select FullUrl, MetaInfo, Flags from webs where ID = @WebID", connection);
                command.Parameters.Add(new SqlParameter("WebID", this.WebID));
                new SqlDataAdapter(command).Fill(table3);
            }
            StringBuilder output = new StringBuilder();
            XmlTextWriter xmlWriter = new XmlTextWriter(new StringWriter(output));
            xmlWriter.WriteStartElement("Web");
            if (table3.Rows.Count > 0)
            {
                DataRow row = table3.Rows[0];
                string name = row["FullUrl"].Equals(DBNull.Value) ? "" : Utils.GetNameFromURL(row["FullUrl"].ToString());
                xmlWriter.WriteAttributeString("Name", name);
                string sMetaInfo = row["MetaInfo"].Equals(DBNull.Value) ? string.Empty : Encoding.UTF8.GetString((byte[])row["MetaInfo"]);
                int webFlags = row["Flags"].Equals(DBNull.Value) ? 0 : Convert.ToInt32(row["Flags"]);
                this.GetWebNavigationXML(xmlWriter, sMetaInfo, webFlags);
            }
            xmlWriter.WriteEndElement();
            return output.ToString();
        }

        private void GetWebNavigationXML(XmlWriter xmlWriter, string sMetaInfo, int webFlags)
        {
            string str = "True";
            string str2 = "False";
            if (base.SharePointVersion.IsSharePoint2003)
            {
                xmlWriter.WriteAttributeString("QuickLaunchEnabled", str);
            }
            else
            {
                string str3 = ((webFlags & 0x20) > 0) ? str : str2;
                xmlWriter.WriteAttributeString("QuickLaunchEnabled", str3);
            }
            string str4 = ((webFlags & 0x40) > 0) ? str : str2;
            xmlWriter.WriteAttributeString("TreeViewEnabled", str4);
            if (!string.IsNullOrEmpty(sMetaInfo))
            {
                Dictionary<string, string> dictionary = this.ParseMetaInfoStringToDictionary(sMetaInfo);
                string str6;
                if (dictionary.TryGetValue("navigationorderingmethod", out str6))
                {
                    xmlWriter.WriteAttributeString("NavigationOrderingMethod", str6);
                }
                if (dictionary.TryGetValue("navigationsortascending", out str6))
                {
                    xmlWriter.WriteAttributeString("NavigationSortAscending", str6);
                }
                if (dictionary.TryGetValue("navigationautomaticsortingmethod", out str6))
                {
                    xmlWriter.WriteAttributeString("NavigationAutomaticSortingMethod", str6);
                }
                if (dictionary.TryGetValue("inheritcurrentnavigation", out str6))
                {
                    xmlWriter.WriteAttributeString("InheritCurrentNavigation", str6);
                }
                if (dictionary.TryGetValue("navigationshowsiblings", out str6))
                {
                    xmlWriter.WriteAttributeString("NavigationShowSiblings", str6);
                }
                if (dictionary.TryGetValue("displayshowhideribbonactionid", out str6))
                {
                    xmlWriter.WriteAttributeString("DisplayShowHideRibbonActionId", str6);
                }
                bool? nullable = null;
                bool? nullable2 = null;
                bool? nullable3 = null;
                bool? nullable4 = null;
                bool result = false;
                if (dictionary.ContainsKey("includepagesinnavigation") && bool.TryParse(dictionary["includepagesinnavigation"].ToString(), out result))
                {
                    nullable = new bool?(result);
                    nullable3 = new bool?(result);
                }
                bool flag2 = false;
                if (dictionary.ContainsKey("includesubsitesinnavigation") && bool.TryParse(dictionary["includesubsitesinnavigation"].ToString(), out flag2))
                {
                    nullable2 = new bool?(flag2);
                    nullable4 = new bool?(flag2);
                }
                int num = 0;
                int num2 = 0;
                if (base.SharePointVersion.IsSharePoint2010OrLater)
                {
                    if (dictionary.ContainsKey("currentnavigationincludetypes") && !int.TryParse(dictionary["currentnavigationincludetypes"].ToString(), out num2))
                    {
                        num2 = 0;
                    }
                    if (dictionary.ContainsKey("globalnavigationincludetypes") && !int.TryParse(dictionary["globalnavigationincludetypes"].ToString(), out num))
                    {
                        num = 0;
                    }
                    if (!nullable.HasValue)
                    {
                        nullable = new bool?((num2 & 2) > 0);
                    }
                    if (!nullable3.HasValue)
                    {
                        nullable3 = new bool?((num & 2) > 0);
                    }
                    if (!nullable2.HasValue)
                    {
                        nullable2 = new bool?((num2 & 1) > 0);
                    }
                    if (!nullable4.HasValue)
                    {
                        nullable4 = new bool?((num & 1) > 0);
                    }
                }
                nullable = nullable.HasValue ? nullable : new bool?(false);
                nullable3 = nullable3.HasValue ? nullable3 : new bool?(false);
                nullable2 = nullable2.HasValue ? nullable2 : new bool?(false);
                nullable4 = nullable4.HasValue ? nullable4 : new bool?(false);
                xmlWriter.WriteAttributeString("IncludePagesInCurrentNavigation", nullable.Value.ToString());
                xmlWriter.WriteAttributeString("IncludePagesInGlobalNavigation", nullable3.Value.ToString());
                xmlWriter.WriteAttributeString("IncludeSubSitesInCurrentNavigation", nullable2.Value.ToString());
                xmlWriter.WriteAttributeString("IncludeSubSitesInGlobalNavigation", nullable4.Value.ToString());
                if (dictionary.TryGetValue("currentdynamicchildlimit", out str6))
                {
                    xmlWriter.WriteAttributeString("CurrentDynamicChildLimit", str6);
                }
                else if (base.SharePointVersion.IsSharePoint2007)
                {
                    xmlWriter.WriteAttributeString("CurrentDynamicChildLimit", "50");
                }
                if (dictionary.TryGetValue("globaldynamicchildlimit", out str6))
                {
                    xmlWriter.WriteAttributeString("GlobalDynamicChildLimit", str6);
                }
                else if (base.SharePointVersion.IsSharePoint2007)
                {
                    xmlWriter.WriteAttributeString("GlobalDynamicChildLimit", "50");
                }
            }
        }

        private Dictionary<string, string> ParseMetaInfoStringToDictionary(byte[] metaInfo)
        {
            string sMetaInfo = Encoding.ASCII.GetString(metaInfo);
            return this.ParseMetaInfoStringToDictionary(sMetaInfo);
        }

        private Dictionary<string, string> ParseMetaInfoStringToDictionary(string sMetaInfo)
        {
            if (string.IsNullOrEmpty(sMetaInfo))
            {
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
                    if (key.StartsWith("vti_"))
                    {
                        key = key.Substring(4);
                    }
                    else if (key.StartsWith("__"))
                    {
                        key = key.Substring(2);
                    }
                    int pipeIndex = value.IndexOf("|");
                    if (pipeIndex >= 0)
                    {
                        pipeIndex++;
                        value = (value.Length > pipeIndex) ? value.Substring(pipeIndex) : "";
                    }
                    key = key.ToLower();
                    if (!dictionary.ContainsKey(key))
                    {
                        dictionary.Add(key, value);
                    }
                }
            }
            return dictionary;
        }

        private void GetWebMeetingInstanceXML(XmlWriter xmlWriter)
        {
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
                if (table.Rows.Count == 1)
                {
                    DataRow row = table.Rows[0];
                    string innerText = null;
                    if (base.SharePointVersion.IsSharePoint2003)
                    {
                        string str = row["tp_Fields"] is byte[] ? DecompressToXmlString((byte[])row["tp_Fields"]) : row["tp_Fields"].ToString();
                        int index = str.IndexOf('<');
                        if (index >= 0)
                        {
                            str = str.Substring(index);
                        }
                        XmlDocument document = new XmlDocument();
                        document.LoadXml("<Fields>" + str + "</Fields>");
                        int nBaseTemplate = (int)row["tp_BaseType"];
                        this.AddBaseFields(document.FirstChild, 200, nBaseTemplate, null);
                        this.AddDisplayNamesToFieldRefs(document.FirstChild);
                        this.AddListNamesToLookups(document.FirstChild);
                        this.RemoveRootFieldRefs(document.FirstChild);
                        innerText = document.OuterXml;
                    }
                    else if (base.SharePointVersion.IsSharePoint2007)
                    {
                        innerText = s2007MeetingInstancesFields;
                    }
                    else
                    {
                        innerText = s2010MeetingInstancesFields;
                    }
                    XmlDocument document2 = new XmlDocument();
                    document2.LoadXml(this.GetListItems(row["tp_ID"].ToString(), null, innerText, null, true, ListItemQueryType.ListItem, null, new GetListItemOptions()));
                    XmlNodeList list = document2.DocumentElement.SelectNodes("./ListItem");
                    List<XmlAttribute> list2 = new List<XmlAttribute>();
                    List<string> list3 = new List<string>();
                    foreach (XmlNode node2 in list)
                    {
                        XmlAttribute attribute = node2.Attributes["EventUID"];
                        if (attribute != null)
                        {
                            string[] strArray = attribute.Value.Split(new char[] { ':' });
                            if (strArray.Length >= 4)
                            {
                                string s = strArray[strArray.Length - 1];
                                string sGuid = strArray[strArray.Length - 3];
                                int result = -1;
                                Guid empty = Guid.Empty;
                                try
                                {
                                    empty = new Guid(sGuid);
                                }
                                catch
                                {
                                }
                                if (int.TryParse(s, out result) && (empty != Guid.Empty))
                                {
                                    string str6 = "";
                                    for (int i = 0; i < (strArray.Length - 4); i++)
                                    {
                                        if (!string.IsNullOrEmpty(str6))
                                        {
                                            str6 = str6 + ":";
                                        }
                                        str6 = str6 + strArray[i];
                                    }
                                    XmlAttribute newAttr = node2.OwnerDocument.CreateAttribute("EventUIDPrefix");
                                    XmlAttribute attribute3 = node2.OwnerDocument.CreateAttribute("EventUIDItemID");
                                    XmlAttribute attribute4 = node2.OwnerDocument.CreateAttribute("EventUIDListName");
                                    newAttr.Value = str6;
                                    attribute3.Value = result.ToString();
                                    attribute4.Value = empty.ToString();
                                    node2.Attributes.Remove(attribute);
                                    node2.Attributes.Append(newAttr);
                                    node2.Attributes.Append(attribute4);
                                    node2.Attributes.Append(attribute3);
                                    list2.Add(attribute4);
                                    if (!list3.Contains(empty.ToString()))
                                    {
                                        list3.Add(empty.ToString());
                                    }
                                }
                            }
                        }
                    }
                    if (list2.Count > 0)
                    {
                        string str3 = "";
                        for (int j = 0; j < list3.Count; j++)
                        {
                            if (!string.IsNullOrEmpty(str3))
                            {
                                str3 = str3 + ",";
                            }
                            str3 = str3 + "@ListID" + j;
                        }
                        string selectCommand = "select tp_Title, tp_Id from Lists where tp_Id in (" + str3 + ")";
                        DataTable table2 = new DataTable();
                        using (SqlConnection connection2 = new SqlConnection(this.ConnectionString))
                        {
                            connection2.Open();
                            SqlCommand command2 = this.GetSqlCommand(selectCommand, connection2);
                            for (int j = 0; j < list3.Count; j++)
                            {
                                command2.Parameters.Add(new SqlParameter("ListID" + j, list3[j]));
                            }
                            new SqlDataAdapter(command2).Fill(table2);
                        }
                        foreach (XmlAttribute attribute5 in list2)
                        {
                            string str5 = attribute5.Value.ToLower();
                            foreach (DataRow row4 in table2.Rows)
                            {
                                string str6 = row4[row4.Table.Columns["tp_Id"]].ToString().ToLower();
                                if (str5 == str6)
                                {
                                    attribute5.Value = (string)row4[row4.Table.Columns["tp_Title"]];
                                }
                            }
                        }
                    }
                    xmlWriter.WriteStartElement("MeetingInstances");
                    foreach (XmlNode node4 in list)
                    {
                        xmlWriter.WriteRaw(node4.OuterXml.Replace("<ListItem ", "<MeetingInstance "));
                    }
                    xmlWriter.WriteEndElement();
                }
            }
            catch (Exception)
            {
            }
        }

        public decimal GetUTCOffset()
        {
            DataTable table = new DataTable("DateTime");
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                using (SqlCommand command = this.GetSqlCommand("Select DATEDIFF(mi, GetUTCDate(), GetDate()) / 60.0 as UtcOffset", connection))
                {
                    new SqlDataAdapter(command).Fill(table);
                    if (table.Rows.Count != 1)
                    {
                        throw new Exception("Could not connect to SQL server");
                    }
                }
            }
            return (decimal)table.Rows[0]["UtcOffset"];
        }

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
                string result = "<Web SiteID=\"" + dt.Rows[0]["SiteId"]
                                + "\" WebID=\"" + dt.Rows[0]["WebID"]
                                + "\" Locale=\"" + dt.Rows[0]["Locale"]
                                + "\"/>";
                return result;
            }
        }

        public string GetSiteUsers()
        {
            DataTable table3 = new DataTable("Users");
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                using (SqlCommand command = this.GetSqlCommand("Select tp_ID as ID, tp_SystemID as SID, tp_SiteAdmin as IsSiteAdmin, tp_DomainGroup as IsDomainGroup, tp_Login as LoginName, tp_Title as Name, tp_Email as Email, tp_Notes as Notes from userinfo where  tp_SiteID = @SiteID and tp_Deleted = 0", connection))
                {
                    command.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
                    new SqlDataAdapter(command).Fill(table3);
                }
            }
            StringWriter output = new StringWriter(new StringBuilder(0x400));
            using (XmlTextWriter writer = new XmlTextWriter(output))
            {
                List<string> list = new List<string>(new string[] { "SID" });
                writer.WriteStartElement("Users");
                foreach (DataRow row in table3.Rows)
                {
                    writer.WriteStartElement("User");
                    this.WriteDataRowValues(row, writer, null, null, list, null);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                return output.ToString();
            }
        }

        internal void GetSiteColumnXML(string sSiteId, string sFullUrl, bool bGetAllAvailableFields, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Fields");
            if (base.SharePointVersion.IsSharePoint2007OrLater)
            {
                using (SqlConnection connection = new SqlConnection(this.ConnectionString))
                {
                    connection.Open();
                    string sqlCommand = "Select Scope, ContentTypeId, Definition, IsFromFeature from contenttypes ct where ct.SiteId=@SiteId and ct.class=0 and ";
                    string str2 = null;
                    List<string> list = new List<string>();
                    if (bGetAllAvailableFields)
                    {
                        str2 = "ct.Scope in (";
                        string str5 = "";
                        string str3 = "";
                        foreach (string str4 in sFullUrl.Split(new char[] { '/' }))
                        {
                            if (str3.Length > 0)
                            {
                                str3 = str3 + "/";
                            }
                            str3 = str3 + str4;
                            if (str5.Length > 0)
                            {
                                str5 = str5 + ",";
                            }
                            str5 = str5 + "@ParentPath" + list.Count;
                            list.Add(str3);
                        }
                        str2 = str2 + str5 + ")";
                    }
                    else
                    {
                        str2 = "ct.Scope=@FullUrl";
                    }
                    SqlCommand command = this.GetSqlCommand(sqlCommand + str2, connection);
                    command.Parameters.Add(new SqlParameter("SiteId", sSiteId));
                    if (bGetAllAvailableFields)
                    {
                        int num = 0;
                        foreach (string str4 in list)
                        {
                            command.Parameters.AddWithValue("@ParentPath" + num, str4);
                            num++;
                        }
                    }
                    else
                    {
                        command.Parameters.Add(new SqlParameter("FullUrl", sFullUrl.Trim(new char[] { '/' })));
                    }
                    DataTable dataTable = new DataTable("SiteColumns");
                    new SqlDataAdapter(command).Fill(dataTable);
                    foreach (DataRow row in dataTable.Rows)
                    {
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
                            XmlNode outerNode = Brabefen.Utilities.XmlUtility.StringToXmlNode(row["Definition"].ToString());
                            this.AddListNamesToLookups(outerNode);
                            xmlWriter.WriteRaw(outerNode.OuterXml);
                        }
                    }
                }
            }
            xmlWriter.WriteEndElement();
        }

        public string GetListTemplates()
        {
            return "<ListTemplates />";
        }

        public string GetWebTemplates()
        {
            StringWriter output = new StringWriter(new StringBuilder(0x400));
            XmlTextWriter writer = new XmlTextWriter(output);
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();
                DataTable table = new DataTable("WebTemplates");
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
                    string cmdText = "Declare @Cnt as Int\n";
                    cmdText = cmdText + "select @Cnt = count(*) from catdef where webUrl = (select '*' + FullUrl from webs where ID = @WebID)\n";
                    cmdText = cmdText + "if (@Cnt = 1)\n";
                    cmdText = cmdText + "  select WebTemplate, ProvisionConfig as WebConfig from webs w join catdef c on c.WebUrl='*' + w.fullurl join catpath p on p.CatID=c.CatID where p.IDPath LIKE (Select IDPath from webs w join catdef c on c.WebUrl='*' + w.fullurl join catpath p on p.CatID=c.CatID where w.SiteId=@SiteId and w.ID=@WebId) + '%'\n";
                    cmdText = cmdText + "else\n";
                    cmdText = cmdText + "  Select WebTemplate, ProvisionConfig as WebConfig from webs where SiteId=@SiteId and FullUrl LIKE (Select FullUrl from Webs where Id=@WebId) + '%'";
                    using (SqlCommand command2 = this.GetSqlCommand(cmdText, connection))
                    {
                        command2.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
                        command2.Parameters.Add(new SqlParameter("WebID", this.WebID));
                        new SqlDataAdapter(command2).Fill(table);
                    }
                }
                List<string> list = new List<string>();
                writer.WriteStartElement("WebTemplates");
                foreach (DataRow row in table.Rows)
                {
                    string str2 = row["WebTemplate"].ToString();
                    string str3 = row["WebConfig"].ToString();
                    string item = str2 + "#" + str3;
                    if (!list.Contains(item))
                    {
                        list.Add(item);
                        string defaultWebTemplateXML = this.GetDefaultWebTemplateXML(str2, str3);
                        if (defaultWebTemplateXML != null)
                        {
                            writer.WriteRaw(defaultWebTemplateXML);
                        }
                        else
                        {
                            writer.WriteStartElement("WebTemplate");
                            writer.WriteAttributeString("Name", item);
                            writer.WriteAttributeString("ID", str2);
                            writer.WriteAttributeString("Config", str3);
                            writer.WriteAttributeString("Title", item);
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

        private bool HasPublishingFeatureActivated(string sWebId)
        {
            int num = 0;
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();
                string str = "22A9EF51-737B-4FF2-9346-694633FE4416";
                SqlCommand command = this.GetSqlCommand("SELECT COUNT(*) FROM Features WHERE SiteId=@SiteID AND WebId = @WebId AND FeatureId = @PubFeatureId", connection);
                command.Parameters.Add(new SqlParameter("SiteID", this.SiteID));
                command.Parameters.Add(new SqlParameter("WebID", sWebId));
                command.Parameters.Add(new SqlParameter("PubFeatureId", str));
                num = (int)command.ExecuteScalar();
            }
            return (num > 0);
        }

        private string GetWebWelcomePage(string sWebId)
        {
            object obj2;
            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                connection.Open();
                string sSQL = "select WelcomePageUrl from Docs where WebId = @WebID and Type = 2";
                SqlCommand command = this.GetSqlCommand(sSQL, connection);
                command.Parameters.Add(new SqlParameter("WebID", sWebId));
                obj2 = command.ExecuteScalar();
            }
            if ((obj2 == null) || (obj2 is DBNull))
            {
                return null;
            }
            return (obj2 as string);
        }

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
