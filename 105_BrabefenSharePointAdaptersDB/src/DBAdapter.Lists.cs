/*
 * Reads list, folder, alert and view metadata for the current web straight from the SharePoint
 * content database and returns it as XML strings. Each public method opens its own SqlConnection
 * on ConnectionString and fills a DataTable from parameterized SQL. It then closes the connection
 * and writes the rows through an XmlTextWriter backed by a StringWriter. Checks on
 * base.SharePointVersion pick the table and column names for 2003, 2007, 2010 and 2013 or later,
 * and they also decide which optional attributes are emitted. The methods share the adapter's
 * WebID, SiteID and ConnectionString, so those must be set before any call.
 */
using Brabefen.SharePoint.Adapters.Expert;
using Brabefen.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;

namespace Brabefen.SharePoint.Adapters.DB
{
	/// <summary>
	/// DataSource adapter for SharePoint Database
	/// </summary>
	public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride, ISharePointAdapterCommand, IMigrationExpertReports
	{
        /// <summary>
        /// Looks up the numeric tp_BaseType of one list by its ID. If no row is found, or the
        /// stored value is not a defined ListType member, the result stays UnspecifiedBaseType.
        /// </summary>
        public ListType GetListBaseType(string listID)
        {
            ListType baseType = ListType.UnspecifiedBaseType;            
            DataTable table = new DataTable("List");
            // The connection is never opened explicitly; SqlDataAdapter.Fill opens a closed
            // connection itself and closes it again afterwards.
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                using (SqlCommand command = GetSqlCommand("Select tp_BaseType From Lists Where tp_ID = @ListID", connection))
                {
                    command.Parameters.Add(new SqlParameter("ListID", listID));
                    using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                    {
                        adapter.Fill(table);
                    }
                }

                if (table.Rows.Count > 0)
                {
                    object type = table.Rows[0]["tp_BaseType"];
                    // Enum.IsDefined guards the cast, so an unknown base type number yields
                    // UnspecifiedBaseType instead of an undefined enum value.
                    if (Enum.IsDefined(typeof(ListType), type))
                    {
                        baseType = (ListType)type;
                    }
                }
            }
            return baseType;
        }

        /// <summary>
        /// Takes the BaseType attribute of listSettingsNode as a first guess, then may replace it
        /// with the database value. With skipFetchIfNot2003 false the database always wins. With it
        /// true, the database is queried only on SharePoint 2003; on later versions the attribute
        /// value is kept, or UnspecifiedBaseType if listSettingsNode is null.
        /// </summary>
        private ListType GetListBaseType(string listID, XmlNode listSettingsNode, bool skipFetchIfNot2003)
        {
            ListType baseType = ListType.UnspecifiedBaseType;
            if (listSettingsNode != null)
            {
                baseType = listSettingsNode.GetAttributeValueAsEnumValue<ListType>("BaseType", ListType.UnspecifiedBaseType);                
            }
            // The database read replaces the attribute value outright, even when the database
            // returns UnspecifiedBaseType.
            if (!skipFetchIfNot2003 || base.SharePointVersion.IsSharePoint2003)
            {
                baseType = this.GetListBaseType(listID);
            }
            return baseType;
        }

		/// <summary>
		/// Returns the list settings meta data
		/// </summary>
		/// <param name="sListID"></param>
		/// <returns></returns>
		public string GetList(string sListID)
		{
			DataTable data = new DataTable("List");
			DataRow dr = null;
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				conn.Open();
				// The column list and joins grow with the version: 2003 omits WelcomePageUrl, and
				// 2010 or later also joins AllListsAux and AllListsPlus. Those two tables supply
				// item count, modified time, next id and data source under the tp_ names that the
				// other versions read from Lists. The join through tp_RootFolder pairs the list
				// with the Docs row of its root folder.
				using (SqlCommand cmd = GetSqlCommand("Select d.LeafName, d.DirName, d.MetaInfo," + (base.SharePointVersion.IsSharePoint2003 ? "" : "d.WelcomePageUrl,") + " l.* " + (base.SharePointVersion.IsSharePoint2010OrLater ? ", a.ItemCount as tp_ItemCount, a.Modified as tp_Modified, a.NextAvailableId as tp_NextAvailableId, lp.DataSource as tp_DataSource" : "") + " From Lists l, Docs d " + (base.SharePointVersion.IsSharePoint2010OrLater ? ", alllistsaux a, AllListsPlus lp " : "") + "Where l.tp_WebID = @WebID and l.tp_ID = @ListID and l.tp_RootFolder = d.Id" + (base.SharePointVersion.IsSharePoint2010OrLater ? " and l.tp_id = a.listid and l.tp_id = lp.ListId" : ""), conn))
				{
					cmd.Parameters.Add(new SqlParameter("WebID", WebID));
					cmd.Parameters.Add(new SqlParameter("ListID", sListID));
					using (SqlDataAdapter adapt = new SqlDataAdapter(cmd))
					{
						adapt.Fill(data);
					}
				}
				// Zero rows means the list is not in this web. More than one row is also refused,
				// because GetListXML works on exactly one row.
				if (data.Rows.Count != 1)
				{
					throw new Exception("Could not locate the list");
				}
				dr = data.Rows[0];
			}
			StringWriter writer = new StringWriter(new StringBuilder(1024));
			XmlTextWriter xml = new XmlTextWriter(writer);
			// Passes true as the third argument, while GetLists passes false for each list in its
			// collection.
			this.GetListXML(dr, xml, true);
			string result = writer.ToString();
			// Localization tokens are resolved only when the output actually contains one, so most
			// lists skip the resolver call.
			if (result.Contains("$Resources:"))
			{
				result = SPListTemplateCollection.ResolveViewLocalizationReferences(result);
			}
			return result;
		}

		/// <summary>
		/// Returns Information about the lists
		/// </summary>
		/// <returns></returns>
		public string GetLists()
		{
			// Returns one Lists element holding an entry for every list in the current web, built
			// by the same GetListXML used for a single list.
			StringWriter writer = new StringWriter(new StringBuilder(1024));
			XmlTextWriter xml = new XmlTextWriter(writer);

			DataTable data = new DataTable("Lists");
			using (SqlConnection conn = new SqlConnection(this.ConnectionString))
			{
				// Only fixed SQL fragments are concatenated, and WebID is passed as a parameter.
				// Email alias and feature id exist only from 2007 on. Item count and modified time
				// come from AllListsAux from 2010 on and are aliased back to tp_ItemCount and
				// tp_Modified, so GetListXML reads the same column names on every version.
				string sql = "Select d.LeafName, d.DirName, d.MetaInfo, l.tp_ID, l.tp_Created, l.tp_Flags, " + (base.SharePointVersion.IsSharePoint2007OrLater ? "l.tp_EmailAlias, l.tp_FeatureId, " : "") + (base.SharePointVersion.IsSharePoint2010OrLater ? "a.ItemCount as tp_ItemCount, a.Modified as tp_Modified" : "l.tp_ItemCount, l.tp_Modified") + ", l.tp_Title, l.tp_Template, l.tp_ServerTemplate, l.tp_BaseType From Lists l, Docs d" + (base.SharePointVersion.IsSharePoint2010OrLater ? ", alllistsaux a" : "") + " Where l.tp_WebID = @WebID and l.tp_RootFolder = d.Id" + (base.SharePointVersion.IsSharePoint2010OrLater ? " and l.tp_ID = a.listid" : "");
				SqlCommand command = GetSqlCommand(sql, conn);
				try
				{
					command.Parameters.Add(new SqlParameter("WebID", this.WebID));
					SqlDataAdapter adapter = new SqlDataAdapter(command);
					try
					{
						adapter.Fill(data);
					}
					finally
					{
						if (adapter != null)
						{
							((IDisposable)adapter).Dispose();
						}
					}
				}
				finally
				{
					if (command != null)
					{
						((IDisposable)command).Dispose();
					}
				}
			}

			// Rows are handed to SortedRowCollection with tp_Title as the column name, and the
			// lists are written in the order it enumerates them.
			SortedRowCollection list = new SortedRowCollection(data.Rows, "tp_Title");

			xml.WriteStartElement("Lists");
            foreach (DataRow dr in list)
			{
				this.GetListXML(dr, xml, false);
			}
			xml.WriteEndElement();
			return writer.ToString();
		}

		/// <summary>
		/// Provides access to all folders in a list
		/// </summary>
		/// <param name="sListID"></param>
		/// <param name="sIDs"></param>
		/// <param name="sParentFolder"></param>
		/// <returns></returns>
		public string GetFolders(string sListID, string sIDs, string sParentFolder)
		{
			// Works in two modes. If sIDs is non-empty, it returns the single folder in sListID
			// whose DocLibRowID equals sIDs. Otherwise it returns every folder row whose DirName
			// equals sParentFolder, and sListID is not used.
			StringWriter writer = new StringWriter(new StringBuilder(1024));
			XmlTextWriter xml = new XmlTextWriter(writer);
			DataTable data = new DataTable("Folders");
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				conn.Open();
				String sSQL = "";
				// On 2007 or later the query also joins Perms, to get the permission scope URL,
				// and reads the content type id. The two left joins to UserInfo keep a folder row
				// even when its author or editor has no UserInfo entry.
				sSQL = sSQL + "select d.DocLibRowID, d.DirName, d.LeafName, u.tp_Author, ui1.tp_Login as CreatedBy, u.tp_Editor, ui2.tp_Login as ModifiedBy, u.tp_Modified, u.tp_Created" + (this.SharePointVersion.IsSharePoint2007OrLater ? ", p.ScopeUrl, u.tp_ContentTypeId as ContentTypeId " : " ");
				sSQL = sSQL + "from Docs d" + (this.SharePointVersion.IsSharePoint2007OrLater ? " join Perms p on d.ScopeId=p.ScopeId," : ",") + " Webs w, UserData u ";
				sSQL += "left join UserInfo ui1 on (u.tp_Author = ui1.tp_ID and u.tp_SiteID = ui1.tp_SiteID ) ";
				sSQL += "left join UserInfo ui2 on (u.tp_Editor = ui2.tp_ID and u.tp_SiteID = ui2.tp_SiteID) ";
				sSQL += "where w.ID = @WebID ";
				sSQL += "and w.SiteID = d.SiteID ";
				// In the single-item branch the list id pins the row. In the parent-folder branch
				// the DocLibRowID NOT NULL test keeps only rows that map to a UserData entry.
				if (sIDs != null && sIDs != "")
				{
					sSQL += "and d.Type = 1 and d.DocLibRowID = @ItemID ";
					sSQL += "and d.ListId = u.tp_ListId and d.ListId = @ListID ";
				}
				else
				{
					sSQL += "and d.DirName = @DirName and d.Type = 1 and NOT d.DocLibRowID is NULL ";
					sSQL += "and d.ListId = u.tp_ListId ";
				}
				sSQL += "and d.DoclibRowID = u.tp_ID ";
				sSQL += "order by d.DirName, d.LeafName ";
				using (SqlCommand cmd = GetSqlCommand(sSQL, conn))
				{
					cmd.Parameters.Add(new SqlParameter("WebID", WebID));
					// The parameters added here must match the branch chosen above: ItemID and
					// ListID for a single item, DirName otherwise.
					if (sIDs != null && sIDs != "")
					{
						cmd.Parameters.Add(new SqlParameter("ItemID", sIDs));
						cmd.Parameters.Add(new SqlParameter("ListID", sListID));
					}
					else
					{
						cmd.Parameters.Add(new SqlParameter("DirName", sParentFolder));
					}
					using (SqlDataAdapter adapt = new SqlDataAdapter(cmd))
					{
						adapt.Fill(data);
					}
				}
			}
			xml.WriteStartElement("Folders");
			foreach (DataRow dr in data.Rows)
			{
				xml.WriteStartElement("Folder");
				xml.WriteAttributeString("ID", dr["DocLibRowID"].ToString());
                if (base.SharePointVersion.IsSharePoint2007OrLater)
                {
                    var contentTypeValue = dr["ContentTypeId"];
                    // The content type id comes back as raw bytes and is written as "0x" followed
                    // by two uppercase hex digits per byte; for example bytes 0x01 and 0x20 give
                    // "0x0120".
                    if (contentTypeValue != null && contentTypeValue is byte[])
                    {
                        StringBuilder stringBuilder = new StringBuilder(100);
                        stringBuilder.Append("0x");
                        foreach (byte temp in (byte[])contentTypeValue)
                        {
                            stringBuilder.Append(String.Format("{0:X2}", temp));
                        }

                        xml.WriteAttributeString("ContentTypeId", stringBuilder.ToString());
                    }
                }

                xml.WriteAttributeString("FileLeafRef", dr["LeafName"].ToString());
				xml.WriteAttributeString("FileDirRef", dr["DirName"].ToString());
				// The left joins return DBNull for unknown users, and its ToString is empty, so
				// Editor and Author are omitted rather than written blank.
				if (dr["ModifiedBy"].ToString() != "")
				{
					xml.WriteAttributeString("Editor", dr["ModifiedBy"].ToString());
				}
				if (dr["CreatedBy"].ToString() != "")
				{
					xml.WriteAttributeString("Author", dr["CreatedBy"].ToString());
				}
				// Both dates are cast directly and will throw if the column is null. They are
				// passed through Utils.MakeTrueUTCDateTime before formatting.
				var createdDateTime = (DateTime)dr["tp_Created"];
				xml.WriteAttributeString("Created", Utils.FormatDate(Utils.MakeTrueUTCDateTime(createdDateTime)));
				var modifiedDateTime = (DateTime)dr["tp_Modified"];
				xml.WriteAttributeString("Modified", Utils.FormatDate(Utils.MakeTrueUTCDateTime(modifiedDateTime)));
				// True when the folder's permission scope URL ends with the folder's own leaf
				// name, for example a leaf "Reports" whose ScopeUrl also ends in "Reports". On
				// 2003 the query has no ScopeUrl column, so the value is always False.
				xml.WriteAttributeString("HasUniquePermissions", data.Columns.Contains("ScopeUrl") ? dr["ScopeUrl"].ToString().EndsWith(dr["LeafName"].ToString()).ToString() : false.ToString());
				xml.WriteEndElement();
			}
			xml.WriteEndElement();
			return writer.ToString();
		}

        /// <summary>
        /// Returns all of the alerts for a List or a particular item in a list.
        /// If list id and item is are empty then all list and item alerts are returned for the whole site collection
        /// </summary>
        /// <param name="sListID">Guid/string. Always required</param>
        /// <param name="iItemID">The item id, required is not for whole list</param>
        /// <returns>Returns an xml doc containing a collection of alert xml</returns>
        public string GetAlerts(string sListID, int iItemID)
        {
            // Did the caller want a thing list item or specific list item alert
            bool bListList = !String.IsNullOrEmpty(sListID);
            // A negative iItemID selects list-level alerts, and an empty sListID ignores iItemID
            // altogether. For example, a list id with iItemID 5 filters on WebId, ListId and
            // ItemId; the same list id with -1 filters on WebId and ListId only.
            bool bItem = bListList && iItemID >= 0;

            DataTable AlertsDataTable = new DataTable("Alerts");
            DataTable UsersDataTable = new DataTable("Users");

            // We need access to the database for this operation
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                // The connection is opened once and reused for all three queries below.
                conn.Open();

                // build the command where clause
                string sWhereClause = " (WebId = @WebId)" + 
                    (bListList ? " and (ListId = @ListId)" +(bItem ? " and (ItemId = @ItemId)" : "") : "");
                // get the immediate subscriptions
                using (SqlCommand cmd = GetSqlCommand("SELECT * FROM immedsubscriptions Where " + sWhereClause, conn))
                {
                    // The same where clause is used for both subscription tables, so both commands
                    // get identical parameters.
                    cmd.Parameters.Add(new SqlParameter("WebId", WebID));
                    if (bListList)
                    {
                        cmd.Parameters.Add(new SqlParameter("ListId", sListID));
                        if (bItem)
                        {
                            cmd.Parameters.Add(new SqlParameter("ItemId", iItemID.ToString()));
                        }
                    }
                    using (SqlDataAdapter adapt = new SqlDataAdapter(cmd))
                    {
                        // Both subscription queries fill the same DataTable. Fill adds any columns
                        // it has not seen yet, so rows from one table hold DBNull in columns that
                        // only the other table returns. GetAlertXML relies on this to tell
                        // scheduled rows from immediate ones.
                        adapt.Fill(AlertsDataTable);
                    }
                }

                // Get the sched subscriptions
                using (SqlCommand cmd = GetSqlCommand("SELECT * from SchedSubscriptions Where " + sWhereClause, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("WebId", WebID));
                    if (bListList)
                    {
                        cmd.Parameters.Add(new SqlParameter("ListId", sListID));
                        if (bItem)
                        {
                            cmd.Parameters.Add(new SqlParameter("ItemId", iItemID.ToString()));
                        }
                    }
                    using (SqlDataAdapter adapt = new SqlDataAdapter(cmd))
                    {
                        adapt.Fill(AlertsDataTable);
                    }
                }

                // Get the list of users (we need this because we need this information to report the members)
                using (SqlCommand cmd = GetSqlCommand("SELECT * from UserInfo Where tp_SiteID = @SiteID", conn))
                {
                    // All users of the site collection are loaded once and passed to GetAlertXML,
                    // which maps each alert's UserId to a login.
                    cmd.Parameters.Add(new SqlParameter("SiteID", SiteID));
                    using (SqlDataAdapter adapt = new SqlDataAdapter(cmd))
                    {
                        adapt.Fill(UsersDataTable);
                    }
                }
            }

            // We got a list of alerts but it is a raw sql list so we need to process this list into xml
            StringWriter writer = new StringWriter(new StringBuilder(1024));
            // Rows come out in fill order: immediate subscriptions first, then scheduled ones.
            XmlTextWriter xml = new XmlTextWriter(writer);
            xml.WriteStartElement("AlertCollection");
            foreach (DataRow dr in AlertsDataTable.Rows)
            {
                // get the alert xml and process it
                GetAlertXML(dr, UsersDataTable, xml);
            }
            xml.WriteEndElement();
            return writer.ToString();
        }

        /// <summary>
        /// Given a datarow from a sql results list this converts the data into alertxml (the common format)
        /// </summary>
        /// <param name="drAlert">The row</param>
        /// <param name="dtUsers">The users, we must lookup the user account</param>
        /// <param name="xmlWriter">The XML writer</param>
        private void GetAlertXML(DataRow drAlert, DataTable dtUsers, XmlTextWriter xmlWriter)
        {
            // exclude system alerts
            string sUserId = drAlert["UserId"].ToString();
            // Such rows are skipped entirely, so no Alert element is written for them.
            if (sUserId == "0")
            {
                return;
            }

            // Get the users login
            string sUser = "";
            // A linear scan over the site users finds the login; if no tp_ID matches, User is
            // written as an empty string.
            string sUserProperties = "";
            foreach (DataRow dr in dtUsers.Rows)
            {
                if (dr["tp_ID"].ToString() == sUserId)
                {
                    sUser = dr["tp_Login"].ToString();
                    break;
                }
            }
                        
            // write the start element of the alert
            xmlWriter.WriteStartElement("Alert");
            // write the alert xml
            xmlWriter.WriteAttributeString("ID", drAlert["Id"].ToString());
            xmlWriter.WriteAttributeString("ListID", drAlert["ListId"].ToString());
            xmlWriter.WriteAttributeString("ListUrl", drAlert["ListUrl"].ToString());
            if (drAlert["WebUrl"] != null)
            {
                xmlWriter.WriteAttributeString("WebUrl", drAlert["WebUrl"].ToString());
            }
            xmlWriter.WriteAttributeString("User", sUser);
                        
            string sAlertType;
            // 2003 subscription rows carry no alert type, title, filter or status columns. The
            // type is inferred from whether ItemId is null, a title is built from the list title,
            // and Filter, Status and DynamicRecipient get fixed values.
            if (base.SharePointVersion.IsSharePoint2003)
            {
                string sTitle = "";                
                if (drAlert["ItemId"] != DBNull.Value)
                {
                    sAlertType = "Item";
                }
                else
                {
                    sAlertType = "List";
                }
                if (sAlertType == "List")
                {
                    sTitle = drAlert["ListTitle"].ToString() + ": All items";
                }
                else
                {
                    sTitle = drAlert["ListTitle"].ToString() + ": Item " + drAlert["ItemId"].ToString();
                }
                xmlWriter.WriteAttributeString("Title", sTitle);
                
                xmlWriter.WriteAttributeString("Filter", "");
                xmlWriter.WriteAttributeString("Status", "On");

                xmlWriter.WriteAttributeString("DynamicRecipient", "");
            }
            else
            {                
                // Stored type "0" maps to List and "1" to Item; any other value is written as the
                // raw number.
                if (drAlert["AlertType"].ToString() == "0")
                {
                    sAlertType = "List";
                }
                else if (drAlert["AlertType"].ToString() == "1")
                {
                    sAlertType = "Item";
                }
                else
                {
                    sAlertType = drAlert["AlertType"].ToString();
                }
                xmlWriter.WriteAttributeString("Title", drAlert["AlertTitle"].ToString());

                xmlWriter.WriteAttributeString("AlertTemplate", drAlert["AlertTemplateName"].ToString());
                xmlWriter.WriteAttributeString("Filter", drAlert["Filter"].ToString());
                xmlWriter.WriteAttributeString("SiteUrl", drAlert["SiteUrl"].ToString());                
                // A stored status of "0" is reported as On; every other value is reported as Off.
                xmlWriter.WriteAttributeString("Status", drAlert["Status"].ToString() == "0" ? "On" : "Off");

                // The column check comes first because DynamicRecipient may not be in the result
                // at all, and indexing a missing column would throw.
                if (drAlert.Table.Columns.Contains("DynamicRecipient") && (drAlert["DynamicRecipient"] != DBNull.Value))
                {
                    xmlWriter.WriteAttributeString("DynamicRecipient", drAlert["DynamicRecipient"].ToString());
                }
                else
                {
                    xmlWriter.WriteAttributeString("DynamicRecipient", "");
                }
            }

            xmlWriter.WriteAttributeString("AlertType", sAlertType);                
            if (sAlertType == "Item")
            {
                // Only Item alerts get ItemID, with ItemGUID always written empty.
                xmlWriter.WriteAttributeString("ItemID", drAlert["ItemId"] != null ? drAlert["ItemId"].ToString() : "");
                xmlWriter.WriteAttributeString("ItemGUID", "");
            }
            if (drAlert["EventType"] != null)
            {
                xmlWriter.WriteAttributeString("EventType", drAlert["EventType"].ToString());
            }

            // see if we got a sched subscriptions
            if ((drAlert.Table.Columns.Contains("NotifyFreq") && (drAlert["NotifyFreq"] != DBNull.Value)))
            {
                xmlWriter.WriteAttributeString("AlwaysNotify", "false");
                // Frequency "1" becomes Daily and "2" becomes Weekly; anything else is reported as
                // Immediate even though the row is scheduled.
                if (drAlert["NotifyFreq"].ToString() == "1")
                {
                    xmlWriter.WriteAttributeString("AlertFrequency", "Daily");
                }
                else if (drAlert["NotifyFreq"].ToString() == "2")
                {
                    xmlWriter.WriteAttributeString("AlertFrequency", "Weekly");
                }
                else
                {
                    xmlWriter.WriteAttributeString("AlertFrequency", "Immediate");
                }

                // 2003 rows have no NotifyTime to read, so the current UTC time is used as
                // AlertTime.
                DateTime alertDt = DateTime.UtcNow;
                if (base.SharePointVersion.IsSharePoint2007OrLater)
                {
                    alertDt = (DateTime)drAlert["NotifyTime"];
                }
                xmlWriter.WriteAttributeString("AlertTime", Utils.FormatDateToUTC(alertDt));
            }
            else
            {
                xmlWriter.WriteAttributeString("AlertFrequency", "Immediate");
                xmlWriter.WriteAttributeString("AlwaysNotify", "true");
            }

            // write the property bag            
            xmlWriter.WriteStartElement("PropertyBag");

            if (base.SharePointVersion.IsSharePoint2003)
            {
                // 2003 does not have a nice way of exporting an email address or anything about the user (afaik)
                                
                // a bit of a weird mapping from the value we pull out of the SQL to the eventtypeindex
                // -1 = all, 0 = delete, 1 = add, 2 = update, 3 = discussion, 4 = allitemchange
                string sEventType = drAlert["EventType"].ToString();
                // Values not listed in the mapping comment above pass through unchanged.
                if (sEventType == "-1")
                {
                    sEventType = "0";
                }
                else if (sEventType == "4")
                {
                    sEventType = "3";
                }
                else if (sEventType == "4080")
                {
                    sEventType = "4";
                }

                xmlWriter.WriteAttributeString("eventtypeindex", sEventType);
                // filterindex is always "0" for 2003 alerts.
                xmlWriter.WriteAttributeString("filterindex", "0");
            }
            else
            {
                // The stored Properties string is parsed as XML, and each child's name and value
                // attributes become attributes of PropertyBag. Every child must carry both
                // attributes or the lookup throws.
                string sProperties = drAlert["Properties"].ToString();
                XmlNode properties = XmlUtility.StringToXmlNode(sProperties);
                foreach (XmlNode n in properties)
                {                    
                    xmlWriter.WriteAttributeString(n.Attributes["name"].Value, n.Attributes["value"].Value);
                }                
            }
            // stop the property bag
            xmlWriter.WriteEndElement();

            // get the other users
            // horrible in that we need to do this every time (we could do them all before hand and just work a lookup dictionary when we need to)
            sUserProperties = GetSiteUsers();
            // GetSiteUsers returns XML whose User elements carry a LoginName attribute; the first
            // User whose LoginName equals the alert's login is copied whole into UserDetails.
            XmlDocument uDoc = new XmlDocument();
            uDoc.LoadXml(sUserProperties);

            // get the site users
            XmlNodeList xUsers = uDoc.SelectNodes("//User");
            // When no user matches, for example when the login was empty, the alert has no
            // UserDetails element.
            foreach (XmlNode xUser in xUsers)
            {
                if (sUser == xUser.Attributes["LoginName"].Value)
                {
                    xmlWriter.WriteStartElement("UserDetails");
                    XmlAttributeCollection attribs = xUser.Attributes;
                    foreach (XmlAttribute attrib in attribs)
                    {
                        xmlWriter.WriteAttributeString(attrib.Name, attrib.Value);
                    }
                    xmlWriter.WriteEndElement();
                    break;
                }
            }

            //stop the alert
            xmlWriter.WriteEndElement();            
        }

        /// <summary>
        /// True when the current web's NavNodes has a node pointing at a document of this list.
        /// Only the first matching row is inspected. On 2013 or later a list whose first node sits
        /// under RECENT_QUICK_LAUNCH_ID counts as not on the quick launch.
        /// </summary>
        private bool IsOnQuickLaunch(string sListID)
        {
            DataTable qlData = new DataTable("List");
            DataRow qlDataRow = null;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                // Fill opens and closes the connection itself, so there is no explicit Open call.
                using (SqlCommand qlCmd = GetSqlCommand("select n.EidParent from NavNodes n, Docs d where n.webid = @WebID and n.DocId = d.Id and d.listid = @ListID", conn))
                {
                    qlCmd.Parameters.Add(new SqlParameter("WebID", WebID));
                    qlCmd.Parameters.Add(new SqlParameter("ListID", sListID));
                    using (SqlDataAdapter qlAdapt = new SqlDataAdapter(qlCmd))
                    {
                        qlAdapt.Fill(qlData);
                    }
                }
                if (qlData.Rows.Count > 0)
                {
                    qlDataRow = qlData.Rows[0];
                }
            }
            if (qlDataRow != null)
            {                
                // The parent id is compared as a string, so a DBNull EidParent becomes an empty
                // string and does not match.
                if (base.SharePointVersion.IsSharePoint2013OrLater && Convert.ToString(qlDataRow["EidParent"]) == RECENT_QUICK_LAUNCH_ID)
                {
                    return false;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the next available id for the column
        /// </summary>
        /// <param name="sListID"></param>
        /// <returns></returns>
        public int GetNextAvailableID(string sListID)
        {
            // Returns the list's next free item id; callers get an exception unless exactly one
            // row is found.
            DataTable data = new DataTable("List");
            DataRow dr = null;
            using (SqlConnection conn = new SqlConnection(this.ConnectionString))
            {
                // Up to 2007 the counter lives in Lists; later it lives in AllListsAux. It is
                // aliased so both queries return the column tp_NextAvailableID.
                string sql = base.SharePointVersion.IsSharePoint2007OrEarlier ? "select tp_NextAvailableID from Lists where tp_Id = @ListID" : "select NextAvailableId as tp_NextAvailableID from AllListsAux where ListId = @ListID";
                using (SqlCommand cmd = GetSqlCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("ListID", sListID));
                    using (SqlDataAdapter adapt = new SqlDataAdapter(cmd))
                    {
                        adapt.Fill(data);
                    }
                }

                if (data.Rows.Count != 1)
                {
                    throw new Exception("List does not exist");
                }
                dr = data.Rows[0];
            }
            // The unboxing cast expects the column to be a SQL int.
            return (int)dr["tp_NextAvailableID"];
        }

        /// <summary>
        /// Returns a list of views that together create the overall view schema
        /// </summary>
        /// <param name="sListID"></param>
        /// <returns></returns>
        public string GetViews(string sListID)
        {
            // Builds one View element per shared view web part of the list. Personal views are
            // excluded by tp_UserID IS NULL, and only tp_Type values below 2 are read.
            DataTable viewsTable = new DataTable("Views");
            using (SqlConnection conn = new SqlConnection(this.ConnectionString))
            {
                string selectStatement = null;
                if (base.SharePointVersion.IsSharePoint2013OrLater)
                {
                    // 2013 or later reads AllWebParts and keeps only the current version of page
                    // version 0. Older versions read the webparts table; 2003 also joins Lists to
                    // get tp_ServerTemplate for the calendar check below.
                    selectStatement = "select w.tp_ID, w.tp_Type, w.tp_Flags, w.tp_BaseViewID, w.tp_DisplayName, w.tp_View, '/' + d.DirName + '/' + d.LeafName as ViewUrl, tp_ContentTypeId from AllWebParts w, AllDocs d where w.tp_PageVersion = 0 AND w.tp_IsCurrentVersion = 1 and w.tp_ListId = @ListID and w.tp_UserID is null and w.tp_Type < 2 and w.tp_PageUrlID = d.Id";
                }
                else
                {
                    selectStatement = "select w.tp_ID, w.tp_Type, w.tp_Flags, w.tp_BaseViewID, w.tp_DisplayName, w.tp_View, '/' + d.DirName + '/' + d.LeafName as ViewUrl " + (base.SharePointVersion.IsSharePoint2007OrLater ? ", tp_ContentTypeId" : string.Empty) + (base.SharePointVersion.IsSharePoint2003 ? ", L.tp_ServerTemplate" : string.Empty) + " from webparts w, " + (base.SharePointVersion.IsSharePoint2007OrLater ? "AllDocs" : "Docs") + " d " + (base.SharePointVersion.IsSharePoint2003 ? ", Lists L " : string.Empty) + "where w.tp_ListId = @ListID and w.tp_UserID is null and w.tp_Type < 2 and w.tp_PageUrlID = d.Id" + (base.SharePointVersion.IsSharePoint2003 ? " and L.tp_ID = @ListID" : string.Empty);
                }
                SqlCommand viewsCommand = GetSqlCommand(selectStatement, conn);
                try
                {
                    viewsCommand.Parameters.Add(new SqlParameter("ListID", sListID));
                    SqlDataAdapter adapter = new SqlDataAdapter(viewsCommand);
                    try
                    {
                        adapter.Fill(viewsTable);
                    } finally
                    {
                        if (adapter != null)
                        {
                            ((IDisposable)adapter).Dispose();
                        }
                    }
                }
                finally
                {
                    if (viewsCommand != null)
                    {
                        ((IDisposable)viewsCommand).Dispose();
                    }
                }
            }
           
            StringWriter writer = new StringWriter(new StringBuilder(1024));
            XmlTextWriter xmlWriter = new XmlTextWriter(writer);
            xmlWriter.WriteStartElement("Views");

            // The list's base template id and template XML are fetched lazily on the first view
            // row and reused for every later row, so the lookup happens at most once per call.
            int? listBaseTemplateID = null;
            string xmlTemplate = null;
            foreach (DataRow dr in viewsTable.Rows)
            {
                xmlWriter.WriteStartElement("View");
                xmlWriter.WriteAttributeString("DisplayName", dr["tp_DisplayName"].ToString());

                // tp_Type 0 marks the default view; DefaultView is omitted for every other value.
                if (!(dr["tp_Type"] is DBNull) && dr["tp_Type"].ToString() == "0")
                {
                    xmlWriter.WriteAttributeString("DefaultView", "True");
                }
                if (!(dr["tp_ID"] is DBNull))
                {
                    xmlWriter.WriteAttributeString("Name", dr["tp_ID"].ToString());
                }

                // The flag bits are tested in order, and the first set bit decides the type:
                // 524288 gives Calendar, then 131072 Chart, 67108864 Gantt and 2048 Grid. If none
                // is set the type stays Html. On 2003 only, a server template of 106 with base
                // view 2 gives CALENDAR.
                int iFlags = (int)dr["tp_Flags"];
                string sType = "Html";
                if ((iFlags & 524288) > 0)
                {
                    sType = "Calendar";
                }
                else if ((iFlags & 131072) > 0)
                {
                    sType = "Chart";
                }
                else if ((iFlags & 67108864) > 0)
                {
                    sType = "Gantt";
                }
                else if ((iFlags & 2048) > 0)
                {
                    sType = "Grid";
                }
                else if (base.SharePointVersion.IsSharePoint2003)
                {
                    if (dr["tp_ServerTemplate"] != DBNull.Value && (int)dr["tp_ServerTemplate"] == 106)
                    {
                        if (dr["tp_BaseViewID"] != DBNull.Value && Convert.ToInt32(dr["tp_BaseViewID"]) == 2)
                        {
                            sType = "CALENDAR";
                        }
                    }
                }

                xmlWriter.WriteAttributeString("Type", sType);

                // These flag tests are independent of the type above, so a view can be both Hidden
                // and ReadOnly.
                if ((iFlags & 8) > 0)
                {
                    xmlWriter.WriteAttributeString("Hidden", "TRUE");
                }
                if ((iFlags & 32) > 0)
                {
                    xmlWriter.WriteAttributeString("ReadOnly", "TRUE");
                }
                if ((iFlags & 8192) > 0)
                {
                    xmlWriter.WriteAttributeString("RecurrenceRowset", "TRUE");
                }

                // Scope is always written, and it is an empty string when neither scope bit is
                // set.
                var viewScope = GetViewScope(iFlags);
                xmlWriter.WriteAttributeString("Scope", viewScope);

                if ((iFlags & 8388608) > 0)
                {
                    xmlWriter.WriteAttributeString(XmlAttributeNames.IsClientRendered.ToString(), "TRUE");
                }
                if ((iFlags & 16777216) > 0)
                {
                    xmlWriter.WriteAttributeString(XmlAttributeNames.IsXslView.ToString(), "TRUE");
                }

                if (base.SharePointVersion.IsSharePoint2007OrLater)
                {
                    // Content type ids exist only from 2007 on; WriteDataRowColumn writes the
                    // column under the name ContentTypeID.
                    WriteDataRowColumn(dr, viewsTable.Columns["tp_ContentTypeId"], "ContentTypeID", xmlWriter);
                }

                object viewUrlObject = dr["ViewUrl"];
                if (!(viewUrlObject is DBNull))
                {                    
                    xmlWriter.WriteAttributeString("Url", viewUrlObject.ToString());                    
                }

                string viewContent = null;

                if (!(dr["tp_View"] is DBNull))
                {
                    // tp_View may be stored compressed as bytes, which are inflated to an XML
                    // string, or stored as plain text.
                    viewContent = dr["tp_View"] is byte[] ? DecompressToXmlString((byte[])dr["tp_View"]) : dr["tp_View"].ToString();
                } else
                {
                    // A null view body is flagged with IsFromTemplate. viewContent stays null and
                    // is left for GetListViewXmlFromListTemplate to resolve from the list
                    // template.
                    xmlWriter.WriteAttributeString("IsFromTemplate", true.ToString());
                }

                if (!listBaseTemplateID.HasValue)
                {
                    try
                    {
                        int listBaseTemplateIdTemp;
                        this.GetListBaseTemplateID(sListID, out listBaseTemplateIdTemp, out xmlTemplate);
                        listBaseTemplateID = listBaseTemplateIdTemp;
                    }
                    catch
                    {
                        listBaseTemplateID = -1;
                    }
                }
                
                // GetListViewXmlFromListTemplate receives the stored body, which may be null,
                // along with the template data and base view id. Its result is written raw inside
                // the View element, so it must already be well-formed XML. Views without a base
                // view id get no body at all.
                if (dr["tp_BaseViewID"] != null && dr["tp_BaseViewID"] != DBNull.Value)
                {
                    var baseViewId = Convert.ToInt32(dr["tp_BaseViewID"]);
                    xmlWriter.WriteAttributeString("BaseViewID", baseViewId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    viewContent = this.GetListViewXmlFromListTemplate(viewContent, listBaseTemplateID.Value, xmlTemplate, baseViewId);
                    if (!string.IsNullOrEmpty(viewContent))
                    {
                        xmlWriter.WriteRaw(viewContent);
                    }           
                }
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
            return writer.ToString();
        }

        /// <summary>
        /// Masks the flags with 2101248, which is the sum of the two scope bits 2097152 and 4096,
        /// and names the combination. Both bits set gives Recursive, only 2097152 gives FilesOnly,
        /// only 4096 gives RecursiveAll, and neither gives an empty string. For example, flags
        /// 2097160 mask to 2097152, which gives FilesOnly.
        /// </summary>
        private static string GetViewScope(int iFlags)
        {
            string scope;
            switch (iFlags & 2101248)
            {
                case 2097152:
                    scope = "FilesOnly";
                    break;
                case 2101248:
                    scope = "Recursive";
                    break;
                case 4096:
                    scope = "RecursiveAll";
                    break;
                default:
                    scope = "";
                    break;
            }
            return scope;
        }
    }
}
