/*
 * Reads security and list-schema data straight from a SharePoint content database and returns it
 * as XML strings, or patches list field and view XML in place. Each public reader opens its own
 * SqlConnection from ConnectionString, fills DataTables through GetSqlCommand, and writes elements
 * with an XmlTextWriter into a StringWriter whose text is returned. The SiteID and WebID values
 * bound into every query set which site and web is read. Most readers branch on
 * SharePointVersion.IsSharePoint2007OrLater: later schemas use the Groups, Roles and
 * RoleAssignment tables, and earlier ones use SiteGroups and WebGroups, with permission masks
 * taken from GetRoleDictionary.
 */
using System;
using System.IO;
using System.Data;
using System.Xml;
using System.Data.SqlClient;
using System.Web;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Compression;

using Brabefen;
using Brabefen.Utilities;
using Brabefen.Connectivity;

using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Adapters.Expert;

namespace Brabefen.SharePoint.Adapters.DB
{
	public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride, ISharePointAdapterCommand, IMigrationExpertReports
	{
		/// <summary>
		/// Merges hard-coded field definitions into a Fields node. A field whose Name is not there
		/// yet is added whole. A field that already exists only gains a ColName it lacks, and all
		/// its other attributes are kept.
		/// </summary>
		private void AddFieldsToXML(XmlNode fieldsXMLNode, XmlNode hardCodedFields)
		{
			// A null hardCodedFields leaves fieldsXMLNode unchanged.
			if(hardCodedFields != null)
			{
				XmlNodeList fieldNodes1 = fieldsXMLNode.SelectNodes("./Field");

				// The path starts with "//", so it is evaluated from the root of the document that
				// owns hardCodedFields and finds every Fields/Field pair there, not only those
				// under the given node.
				XmlNodeList hardCodedFieldNodeList = hardCodedFields.SelectNodes("//Fields/Field");
				string nameAttribute;
				foreach(XmlNode newFieldNode in hardCodedFieldNodeList)
				{
					nameAttribute = newFieldNode.GetAttributeValueAsString("Name");
					// Only direct Field children of fieldsXMLNode are matched, by exact Name.
					XmlNode xmlNode = fieldsXMLNode.SelectSingleNode("./Field[@Name='" + nameAttribute + "']");
					if (xmlNode == null)
					{
						// The new field is appended by reparsing InnerXml with its markup added.
						// For example, with existing field A and hard-coded fields A and B, only B
						// is appended.
						fieldsXMLNode.InnerXml += newFieldNode.OuterXml;
					}
					else if (xmlNode.Attributes["ColName"] == null && newFieldNode.Attributes["ColName"] != null)
					{
						// The attribute is created from the existing node's own document so it can
						// be attached there. An existing ColName is never overwritten.
						XmlAttribute colName = xmlNode.OwnerDocument.CreateAttribute("ColName");
						colName.Value = newFieldNode.GetAttributeValueAsString("ColName");
						xmlNode.Attributes.Append(colName);
					}
				}
			}
		}

		/// <summary>
		/// Points each FieldRef in a view at a field's real internal name, by trying the Name first
		/// and then the display name.
		/// </summary>
		private void AddInternalNamesToFieldRefs(XmlNode viewNode, XmlNode fieldsNode)
		{
			string sFieldInternalName;
			string sFieldDisplayName;
			XmlNode recordedField;
			// The "//" path searches the whole document that owns viewNode, so FieldRefs outside
			// this view are rewritten too.
			XmlNodeList fieldRefNodes = viewNode.SelectNodes("//FieldRef");
			foreach(XmlNode fieldRef in fieldRefNodes)
			{				
				sFieldInternalName = fieldRef.Attributes["Name"].Value;
				// XmlConvert.DecodeName turns escaped sequences back into characters. For example,
				// "My_x0020_Field" becomes "My Field", which is the form compared against
				// DisplayName below.
				sFieldDisplayName = System.Xml.XmlConvert.DecodeName(sFieldInternalName);
								
				// A FieldRef whose Name already matches a field is left unchanged. The "//Field"
				// search also runs over the whole document of fieldsNode.
				recordedField = XmlUtility.MatchFirstAttributeValue("Name", sFieldInternalName, fieldsNode.SelectNodes("//Field"));
				if(recordedField == null)
				{
					recordedField = XmlUtility.MatchFirstAttributeValue("DisplayName", sFieldDisplayName, fieldsNode.SelectNodes("//Field"));
					if(recordedField != null)
					{
						// Only a display-name match renames the reference. A FieldRef that matches
						// nothing keeps its original Name.
						fieldRef.Attributes["Name"].Value = recordedField.Attributes["Name"].Value;
					}
				}
			}
		}

		/// <summary>
		/// Fills in a recorded list's views with any child elements they lack, copying them from
		/// the matching views of the list's base template.
		/// </summary>
		private void AddBaseViews(XmlNode viewXMLNode, int iBaseTemplate, string sListUrl, string featureId)
		{
            SPListTemplate baseTemplate = FindTemplateByID(iBaseTemplate, featureId);

			// When no template is found for this ID and feature, the views stay as they are.
			if(baseTemplate == null)
			{
				return;
			}
			
			foreach(XmlNode baseTemplateView in baseTemplate.ViewXML.ChildNodes)
			{
				try
				{
					if(baseTemplateView.Attributes["Url"] != null)
					{
						// A recorded view matches when its Url equals sListUrl plus the template
						// view's Url. For example, "Lists/Tasks/" plus "AllItems.aspx" must equal
						// the recorded view's Url exactly.
						XmlNode recordedView = XmlUtility.MatchFirstAttributeValue("Url",sListUrl + baseTemplateView.Attributes["Url"].Value, viewXMLNode.SelectNodes("./View"));
  						if(recordedView == null)
						{
							// Template views that have no recorded counterpart are not added. Only
							// existing views are completed.
							continue;
						}
						else 
						{
							foreach(XmlNode templateViewChild in baseTemplateView)
							{
								// Children are copied by element name only when the recorded view
								// has no child of that name, so recorded settings always win over
								// template ones.
								if(recordedView.SelectSingleNode("./" + templateViewChild.Name) == null)
								{
									XmlUtility.CloneXMLNodeInto(templateViewChild, recordedView, false);
								}
							}
						}
					}					               
				} 
				catch(Exception e)
				{
  					// A failure on one template view is caught here, and its message kept in a
  					// local, so the remaining views are still processed.
  					string message = e.Message;												
				}
			}			
		}
      

		/// <summary>
		/// Adds TargetListName to visible Lookup and LookupMulti fields, and for lookups into
		/// another web also adds TargetWebSRURL and TargetWebName.
		/// </summary>
		private void AddListNamesToLookups(XmlNode xmlFieldNode)
		{
			string sListID;	
			string sTargetWeb;
            XmlAttribute targetWebUrl;
            XmlAttribute targetWebName;
			string sListName;
			XmlAttribute xmlListName;

			// The "//" path scans every Field in the owning document, not only the children of
			// xmlFieldNode.
			XmlNodeList lookupFieldNodeList = xmlFieldNode.SelectNodes("//Field[@Type='Lookup' or @Type='LookupMulti']");
			foreach(XmlNode lookupField in lookupFieldNodeList)
			{
				// The mere presence of a Hidden attribute skips the field, whatever its value.
				if(lookupField.Attributes["Hidden"] == null)
				{
					sListID = lookupField.Attributes["List"].Value;
					// Lookups whose List value is not a GUID are left untouched.
					if(Utils.IsGuid(sListID))
					{
                        sTargetWeb = lookupField.Attributes["WebId"] != null ? lookupField.Attributes["WebId"].Value : null;
						if(!string.IsNullOrEmpty(sTargetWeb) && Utils.IsGuid(sTargetWeb))
						{
                            string sTargetWebUrl = null;
                            string sTargetWebName = null;

                            GetWebNameAndUrl(sTargetWeb, out sTargetWebName, out sTargetWebUrl, false);
                            // If the target web resolves to neither a name nor a URL, the field is
                            // skipped completely, so it gets no TargetListName either.
                            if (sTargetWebName == null && sTargetWebUrl == null)
                            {
                                continue;
                            }

                            targetWebUrl = xmlFieldNode.OwnerDocument.CreateAttribute("TargetWebSRURL");
                            targetWebUrl.Value = sTargetWebUrl;
                            lookupField.Attributes.Append(targetWebUrl);

                            targetWebName = xmlFieldNode.OwnerDocument.CreateAttribute("TargetWebName");
                            targetWebName.Value = sTargetWebName;
                            lookupField.Attributes.Append(targetWebName);

                            // The list name is resolved inside the target web rather than the
                            // current one.
                            sListName = GetListNameByID(sListID, sTargetWeb);
						}
						else
						{
                            XmlAttribute webId = lookupField.Attributes["WebId"];
                            if (webId != null)
                            {
                                // A WebId that is empty or not a GUID is stripped, so the lookup
                                // is treated as pointing into the current web.
                                lookupField.Attributes.Remove(webId);
                            }

							sListName = GetListNameByID(sListID);
						}

						// GetListNameByID returns null unless exactly one list matched, and then
						// no TargetListName is written.
						if(sListName != null)
						{
							xmlListName = lookupField.OwnerDocument.CreateAttribute("TargetListName");
							xmlListName.Value = sListName;
							lookupField.Attributes.Append(xmlListName);
						}
                    }
				}
			}
		}

		
		/// <summary>
		/// Resolves the list in the adapter's current web.
		/// </summary>
		public string GetListNameByID(string sListID)
		{
			return GetListNameByID(sListID, WebID);
		}

        /// <summary>
        /// Returns the leaf name of the list's root folder in Docs, which is the URL segment of the
        /// list, not its title.
        /// </summary>
        public string GetListNameByID(string sListID, string sWebID)
        {
            if (sWebID == null)
            {
                // A null web ID falls back to the adapter's current WebID.
                sWebID = WebID;
            }

            if (!Utils.IsGuid(sListID))
            {
                // A list ID that is not a GUID throws before any database call is made.
                throw new Exception("Invalid GUID supplied to GetListTitleByByID()");
            }

            DataTable dt = new DataTable("List");
            DataRow dr = null;

            using (SqlConnection sqlConn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand sqlComm = GetSqlCommand("select d.LeafName from Lists l, Docs d where l.tp_RootFolder = d.Id and l.tp_WebId=@WebID and tp_ID = @ListID", sqlConn))
                {
                    sqlComm.Parameters.Add(new SqlParameter("WebID", sWebID));
                    sqlComm.Parameters.Add(new SqlParameter("ListID", new System.Guid(sListID)));
                    using (SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlComm))
                    {
                        sqlAdapter.Fill(dt);
                    }
                }

                // Zero or several matching rows both yield null.
                if (dt.Rows.Count != 1)
                    return null;
                dr = dt.Rows[0];
            }

            return dr["LeafName"].ToString();
        }        

        /// <summary>
        /// Turns a stored byte array into text. It first tries to inflate it as deflate data after
        /// a 14-byte prefix and decode the result as UTF-8.
        /// </summary>
        private static string DecompressToXmlString(byte[] input)
        {
            try
            {
                byte[] data;
                using (var msOutput = new MemoryStream())
                {
                    msOutput.Position = 0;
                    List<byte> inflatedBytes = new List<byte>();
                    // The input stream starts at offset 14, so the first 14 bytes are never fed to
                    // the inflater.
                    using (var msInput = new MemoryStream(input, 14, input.Length - 14))
                    {
                        msInput.Position = 0;
                        using (var inflater = new DeflateStream(msInput, CompressionMode.Decompress, true))
                        {
                            int nextByte;
                            // Bytes are read one at a time until ReadByte returns -1 at the end of
                            // the inflated stream.
                            while ((nextByte = inflater.ReadByte()) != -1)
                            {
                                inflatedBytes.Add((byte)nextByte);
                            }
                        }
                    }
                    inflatedBytes.TrimExcess();
                    msOutput.Write(inflatedBytes.ToArray(), 0, inflatedBytes.Count);
                    data = msOutput.ToArray();
                }
                return Encoding.UTF8.GetString(data);
            }
            catch (InvalidDataException)
            {
                // Input that is not valid deflate data is decoded whole, including the first 14
                // bytes, as UTF-16 little-endian text.
                return Encoding.Unicode.GetString(input);
            }
        }

		/// <summary>
		/// Builds a Groups XML document for the current site. Each group is written with its
		/// settings, its owner and its Member logins, by merging two result sets that are both
		/// ordered by group ID.
		/// </summary>
		public string GetGroups()
		{
			StringWriter sw = new StringWriter(new StringBuilder(1024));
			XmlWriter xmlWriter = new XmlTextWriter(sw);

			using(SqlConnection conn = new SqlConnection(ConnectionString))
			{
				//Groups in a sight
				DataTable dtGroups = new DataTable("Groups");				
				//Who is in group?
				DataTable dtMembers = new DataTable("Members");
			
				//SP3.0 - Changes
				string strTableName = SharePointVersion.IsSharePoint2007OrLater ? "Group" : "SiteGroup";
				//SP3.0 - Changes
				//SharePoint3.0 Columns 
				// ,G.Flags ,G.RequestEmail

				string sqlString;
				// Only 2007 and later schemas have the Flags and RequestEmail columns, so the
				// query text differs by version.
				if (SharePointVersion.IsSharePoint2007OrLater)
				{
					// The owner comes from one of two joins. If OwnerIsUser is 1, U is the owning
					// user and G2 is the group itself. If it is 0, G2 is the owning group and U is
					// the user with tp_ID 1 (0 plus 1), so every group still joins to a row.
					sqlString = "Select G.ID, G.Title, G.Description, G.Owner, G.OwnerIsUser, G2.Title as GroupOwnerName, U.tp_Login as UserOwnerLogin, G.Flags, G.RequestEmail "
					+ "from ("+ strTableName + "s G join UserInfo U on (((G.OwnerIsUser=1 and G.Owner=U.tp_ID) or "
					 + "(G.OwnerIsUser=0 and G.OwnerIsUser+1=U.tp_ID)) and G.SiteId=U.tp_SiteId) join "
					 + strTableName + "s G2 on (((G.OwnerIsUser=0 and G.Owner=G2.ID)or "
					 + "(G.OwnerIsUser=1 and G.ID=G2.ID)) and G.SiteId = G2.SiteId)) Where G.SiteId=@SiteID Order By G.ID";
				}
				else
				{
					sqlString = "Select G.ID, G.Title, G.Description, G.Owner, G.OwnerIsUser, G2.Title as GroupOwnerName, U.tp_Login as UserOwnerLogin from ("
						+ strTableName + "s G join UserInfo U on (((G.OwnerIsUser=1 and G.Owner=U.tp_ID) or "
						+ "(G.OwnerIsUser=0 and G.OwnerIsUser+1=U.tp_ID)) and G.SiteId=U.tp_SiteId) join "
						+ strTableName + "s G2 on (((G.OwnerIsUser=0 and G.Owner=G2.ID)or "
						+ "(G.OwnerIsUser=1 and G.ID=G2.ID)) and G.SiteId = G2.SiteId)) Where G.SiteId=@SiteID Order By G.ID";
				}

				using (SqlCommand comm = GetSqlCommand(sqlString, conn))
				{
					comm.Parameters.Add(new SqlParameter("SiteID", SiteID));
					using (var adapter = new SqlDataAdapter(comm))
					{
						adapter.Fill(dtGroups);
					}
				}

                // Membership rows are sorted by group ID as well. The merge loop below depends on
                // both tables having the same order.
                sqlString = "Select G.ID as GroupID, U.tp_Login as Login from ("
					+ strTableName + "s G join (" + strTableName + "Membership M join UserInfo U on M.MemberId=U.tp_ID and M.SiteId=U.tp_SiteID) on G.ID=M.GroupId and G.SiteId=M.SiteId) Where G.SiteId=@SiteID Order By G.ID";
				using (SqlCommand comm = GetSqlCommand(sqlString, conn))
				{
					comm.Parameters.Add(new SqlParameter("SiteID", SiteID));
					using (var adapter = new SqlDataAdapter(comm))
					{
						adapter.Fill(dtMembers);
					}
				}

				//Combine the data

				int iMemberIndex = 0;
				xmlWriter.WriteStartElement("Groups");
			    DataTable dtGroupDesc = null;
                if (SharePointVersion.IsSharePoint2007OrLater)
                {
                    // Descriptions are fetched only for 2007 and later. Before that, null is
                    // passed to GetGroupDescFromDataTable.
                    dtGroupDesc = GetGroupsDescription();
                }
				foreach(DataRow dtGroupRow in dtGroups.Rows)
				{
					xmlWriter.WriteStartElement("Group");

					xmlWriter.WriteAttributeString("Name", GetResourceName(dtGroupRow["Title"].ToString()));

					var desc = GetGroupDescFromDataTable(dtGroupDesc, dtGroupRow);
				    xmlWriter.WriteAttributeString("Description", desc);
					xmlWriter.WriteAttributeString("OwnerIsUser", dtGroupRow["OwnerIsUser"].ToString());
					//SP3.0 -Changes
					xmlWriter.WriteAttributeString("ID", dtGroupRow["ID"].ToString());

					//SP3.0 - Changes
					Int32 group2_flags = 0;
					string group2_requestEmail = "";

					// These defaults are what pre-2007 groups report, because their table has no
					// Flags column.
					bool onlyAllowMemersViewMembership = true;
					bool allowMembersEditMembership = false;
					bool AllowRequestToJoinLeave = false;
					bool AutoAcceptRequestToJoinLeave = false;


					if (SharePointVersion.IsSharePoint2007OrLater)
					{
						// A DBNull Flags value counts as 0. Each bit sets one option. For example,
						// Flags 5 (1 plus 4) gives view-membership-only and allow-join-requests,
						// while edit-membership and auto-accept stay false.
						group2_flags = dtGroupRow["Flags"] is System.DBNull ? 0 : System.Convert.ToInt32(dtGroupRow["Flags"]);
						group2_requestEmail = dtGroupRow["RequestEmail"].ToString();
						onlyAllowMemersViewMembership = (group2_flags & 1) > 0;
						allowMembersEditMembership = (group2_flags & 2) > 0;
						AllowRequestToJoinLeave = (group2_flags & 4) > 0;
						AutoAcceptRequestToJoinLeave = (group2_flags & 8) > 0;

					}
					xmlWriter.WriteAttributeString("OnlyAllowMembersViewMembership", onlyAllowMemersViewMembership.ToString());
					xmlWriter.WriteAttributeString("AllowMembersEditMembership", allowMembersEditMembership.ToString());
					xmlWriter.WriteAttributeString("AllowRequestToJoinLeave", AllowRequestToJoinLeave.ToString());
					xmlWriter.WriteAttributeString("AutoAcceptRequestToJoinLeave", AutoAcceptRequestToJoinLeave.ToString());
					xmlWriter.WriteAttributeString("RequestToJoinLeaveEmailSetting", group2_requestEmail);

					// OwnerIsUser selects which joined name becomes the Owner attribute: a user
					// login or a group title.
					if((bool)dtGroupRow["OwnerIsUser"] == true)
					{
						xmlWriter.WriteAttributeString("Owner", dtGroupRow["UserOwnerLogin"].ToString());
					}
					else
					{
						xmlWriter.WriteAttributeString("Owner", dtGroupRow["GroupOwnerName"].ToString());
					}

					// This skips membership rows whose group ID is below the current group's. For
					// example, with groups 3 and 5 and member rows for groups 2, 3, 3 and 5, the
					// row for group 2 is passed over here.
					while((dtMembers.Rows.Count > iMemberIndex) && (System.Convert.ToInt32(dtMembers.Rows[iMemberIndex]["GroupID"]) < System.Convert.ToInt32(dtGroupRow["ID"])))
					{
						iMemberIndex++;
					}

					// This writes every consecutive member row of the current group and leaves
					// iMemberIndex on the first row of a later group. In the example above, group
					// 3 gets two members and group 5 gets one.
					while((dtMembers.Rows.Count > iMemberIndex) && (dtMembers.Rows[iMemberIndex]["GroupID"].ToString() == dtGroupRow["ID"].ToString()))
					{
						xmlWriter.WriteStartElement("Member");
						xmlWriter.WriteAttributeString("Login", dtMembers.Rows[iMemberIndex]["Login"].ToString());
						xmlWriter.WriteEndElement();
						iMemberIndex++;
					}

					xmlWriter.WriteEndElement();
				}
				if(dtGroupDesc != null)
				{
					// The description table is disposed only after every group has been written,
					// because each iteration reads from it.
					dtGroupDesc.Dispose();
				}
				xmlWriter.WriteEndElement();
			}

			return sw.ToString();
		}

		/// <summary>
		/// Returns a Roles XML document. For 2007 and later it lists the role definitions that
		/// apply to the current web. Earlier versions get one Role per user, site group or web
		/// group that appears in the permission dictionary.
		/// </summary>
		public string GetRoles(string sListId)
		{
			StringWriter sw = new StringWriter(new StringBuilder(1024));
			XmlWriter xmlWriter = new XmlTextWriter(sw);

			using(SqlConnection conn = new SqlConnection(ConnectionString))
			{
				xmlWriter.WriteStartElement("Roles");
				conn.Open();
				// The version is written on the root so the reader can tell which attribute set
				// follows.
				xmlWriter.WriteAttributeString("SharePointVersion", SharePointVersion.ToString());
				if (SharePointVersion.IsSharePoint2007OrLater)
				{
					
					DataTable dt = new DataTable("Roles");
					// Role definitions are taken from the web named by RoleDefWebId in the Perms
					// row for the current web's scope. Only the WebId parameter is referenced by
					// this text.
					using (SqlCommand sqlComm = GetSqlCommand("Select * from Roles where WebId=(Select RoleDefWebId from Perms where ScopeId=(Select ScopeId from Webs where Id=@WebId))", conn))
					{
					    sqlComm.Parameters.Add(new SqlParameter("SiteID", SiteID));
					    sqlComm.Parameters.Add(new SqlParameter("WebID", WebID));
						using (SqlDataAdapter adapter = new SqlDataAdapter(sqlComm))
						{
							adapter.Fill(dt);
						}
					}

					foreach(DataRow dr_role in dt.Rows)
					{
						xmlWriter.WriteStartElement("Role");
						xmlWriter.WriteAttributeString("RoleId", dr_role["RoleId"].ToString());
						xmlWriter.WriteAttributeString("Name", GetResourceName(dr_role["Title"].ToString()));
						xmlWriter.WriteAttributeString("Description", GetResourceName(dr_role["Description"].ToString()));
						xmlWriter.WriteAttributeString("PermMask", dr_role["PermMask"].ToString());
						xmlWriter.WriteAttributeString("Hidden", dr_role["Hidden"].ToString());
						xmlWriter.WriteAttributeString("RoleOrder", dr_role["RoleOrder"].ToString());
						xmlWriter.WriteAttributeString("Type", dr_role["Type"].ToString());
						xmlWriter.WriteEndElement();
					}
				}
				else
				{
					Dictionary<int, int> dictUserIDPermMask;
					// The dictionary maps principal IDs to permission masks and is filled by
					// GetRoleDictionary. Its return value drives both the IsPortal attribute and
					// the query choice below.
					bool isPortal = GetRoleDictionary(sListId, conn, out dictUserIDPermMask);

					// The attribute holds the negation of the value GetRoleDictionary returned.
					xmlWriter.WriteAttributeString("IsPortal", (!isPortal).ToString());
					// With an empty dictionary, only the root element and its attributes are
					// written, and no queries run.
					if (dictUserIDPermMask.Keys.Count > 0)
					{
						// The dictionary keys are inlined as an SQL IN list. For example, keys 3,
						// 7 and 12 produce "(3,7,12)".
						string userIDString = "(";
						foreach (int ksIndex in dictUserIDPermMask.Keys)
						{
							if (userIDString.Length > 1)
							{
								userIDString += ",";
							}
							userIDString += ksIndex.ToString();
						}
						userIDString += ")";
						DataTable dt = new DataTable("Users");
                        // Each ID is looked up in UserInfo, SiteGroups and WebGroups. An ID
                        // present in more than one table yields a Role from each.
                        using (SqlCommand comm = GetSqlCommand("Select tp_Login as Login, tp_Title as Name, tp_Id as ID from UserInfo where tp_SiteId=@SiteID and tp_Id in " + userIDString, conn))
						{
						    comm.Parameters.Add(new SqlParameter("SiteID", SiteID));
							using (SqlDataAdapter adapter = new SqlDataAdapter(comm))
							{
								adapter.Fill(dt);
							}
						}
						DataTable dtCrossGroups = new DataTable("CrossSiteGroups");
                        using (SqlCommand comm = GetSqlCommand("Select Title as Name, ID, Description from SiteGroups where SiteId=@SiteID and Id in " + userIDString, conn))
						{
						    comm.Parameters.Add(new SqlParameter("SiteID", SiteID));
							using (SqlDataAdapter adapter = new SqlDataAdapter(comm))
							{
								adapter.Fill(dtCrossGroups);
							}
						}						
						DataTable dt2 = new DataTable("Groups");
						string sqlStr;
						// In this case the group set depends on the web's SecurityProvider. If one
						// is set, groups of the site's root web (no parent) are read. Otherwise
						// groups of the web's first unique ancestor are read.
						if (IsPortal && !isPortal)
						{
							//Only Root Group could have security role in portal.
							sqlStr = @"Declare @RoleWebId uniqueidentifier
Declare @SecurityProviderIsRoot bit
Declare @SecurityProvider uniqueidentifier
Select @SecurityProvider=SecurityProvider from Webs where Id=@WebId
if @SecurityProvider is not null
    Set @SecurityProviderIsRoot = '1'
else
    Set @SecurityProviderIsRoot = '0'
if @SecurityProviderIsRoot='1'
    Select @RoleWebId=Id from Webs where SiteId=@SiteId and ParentWebId is null
else
    Select @RoleWebId=FirstUniqueAncestorWebId from Webs where SiteId=@SiteId and Id=@WebId
Select G.Title as Name, G.ID as ID, G.Description as Description, G.Type as Type from WebGroups G join Webs w on w.Id=G.WebId where w.SiteId=@SiteId and w.Id=@RoleWebId and G.ID in " + userIDString;
						}
						else
						{
							// Groups come from the first unique ancestor of the current web, which
							// is where its web groups are defined.
							sqlStr = "Select G.Title as Name, G.ID as ID, G.Description as Description, G.Type as Type from WebGroups G join (Webs w join Webs w2 on w.FirstUniqueAncestorWebId=w2.Id) on w2.Id=G.WebId where W.Id=@WebID and G.ID in " + userIDString;
						}
                        using (SqlCommand comm = GetSqlCommand(sqlStr, conn))
						{
						    comm.Parameters.Add(new SqlParameter("WebID", WebID));
						    comm.Parameters.Add(new SqlParameter("SiteID", SiteID));
							using (SqlDataAdapter adapter = new SqlDataAdapter(comm))
							{
								adapter.Fill(dt2);
							}
						}
						foreach(DataRow dr in dt.Rows)
						{
							xmlWriter.WriteStartElement("Role");
							xmlWriter.WriteAttributeString("Name", dr["Login"].ToString());
							xmlWriter.WriteAttributeString("Description", GetResourceName(dr["Name"].ToString()));
							// The permission mask comes from the dictionary by the row's ID. The
							// IN list limits rows to IDs that are keys.
							xmlWriter.WriteAttributeString("PermMask", dictUserIDPermMask[(int)dr["ID"]].ToString());
							xmlWriter.WriteAttributeString("IsUserRole", "True");
							xmlWriter.WriteAttributeString("Hidden", "false");
							xmlWriter.WriteEndElement();
						}
						foreach(DataRow dr in dtCrossGroups.Rows)
						{
							xmlWriter.WriteStartElement("Role");
							xmlWriter.WriteAttributeString("Name", GetResourceName(dr["Name"].ToString()));
							xmlWriter.WriteAttributeString("Description", GetResourceName(dr["Description"].ToString()));
							xmlWriter.WriteAttributeString("PermMask", dictUserIDPermMask[(int)dr["ID"]].ToString());
							xmlWriter.WriteAttributeString("IsUserRole", "False");
							xmlWriter.WriteAttributeString("Hidden", "false");
							xmlWriter.WriteEndElement();
						}
						foreach(DataRow dr in dt2.Rows)
						{
							xmlWriter.WriteStartElement("Role");
							xmlWriter.WriteAttributeString("Name", GetResourceName(dr["Name"].ToString()));
							xmlWriter.WriteAttributeString("Description", GetResourceName(dr["Description"].ToString()));
							xmlWriter.WriteAttributeString("PermMask", dictUserIDPermMask[(int)dr["ID"]].ToString());
							xmlWriter.WriteAttributeString("IsUserRole", "False");
							xmlWriter.WriteAttributeString("GroupId", dr["ID"].ToString());
							// A web group is reported as Hidden exactly when its Type byte equals
							// 1.
							xmlWriter.WriteAttributeString("Hidden", (((byte)dr["Type"]) == 1).ToString());
							xmlWriter.WriteEndElement();
						}
					}
				}

				xmlWriter.WriteEndElement();
			}
			return sw.ToString();
		}

		/// <summary>
		/// Wraps the role assignments of a web, a list or a list item in a RoleAssignments element.
		/// The helper for the schema version writes the children over one open connection.
		/// </summary>
		public string GetRoleAssignments(string sListId, int iItemId)
		{
			StringWriter sw = new StringWriter(new StringBuilder(1024));
			XmlTextWriter xmlWriter = new XmlTextWriter(sw);

			xmlWriter.WriteStartElement("RoleAssignments");

			System.Data.SqlClient.SqlConnection conn;
			using(conn = new SqlConnection(ConnectionString))
			{
				conn.Open();
				if(SharePointVersion.IsSharePoint2007OrLater)
				{
					GetRoleAssignmentsForSharePoint3(sListId, iItemId, conn, xmlWriter);
				}
				else
				{
					GetRoleAssignmentsForSharePoint2(sListId, iItemId, conn, xmlWriter);
				}
			}

			xmlWriter.WriteEndElement();

			return sw.ToString();
		}

		/// <summary>
		/// Lists pre-2007 role assignments as pairs of a role name and a principal name, built in a
		/// single SQL batch around a table variable.
		/// </summary>
		private void GetRoleAssignmentsForSharePoint2(string sListId, int iItemId, System.Data.SqlClient.SqlConnection conn, XmlTextWriter xmlWriter)
		{
			Dictionary<int, int> dictUserIDPermMask;
			bool isPortal = GetRoleDictionary(sListId, conn, out dictUserIDPermMask);
			// Nothing is written when the permission dictionary is empty.
			if (dictUserIDPermMask.Keys.Count > 0)
			{
				string userIDString = "(";
				foreach (int ksIndex in dictUserIDPermMask.Keys)
				{
					if (userIDString.Length > 1)
					{
						userIDString += ",";
					}
					userIDString += ksIndex.ToString();
				}
				userIDString += ")";
				DataTable dtRoleName = new DataTable("Members");
				// The insert fills columns by position. Both selected columns hold the login, so
				// each user is recorded as its own role and principal.
				string sqlStr = "Declare @MemberTable Table(RoleName nvarchar(256), PrincipalName nvarchar(256))\n"
					 + "Insert Into @MemberTable Select tp_Login as PrincipalName, tp_login as RoleName from UserInfo where tp_SiteId=@SiteID and tp_Id in "
					 + userIDString + "\n";
				// The same portal rule as in GetRoles chooses between root-web groups and
				// first-unique-ancestor groups. Each web group's role name is paired with the
				// member user logins and member site-group titles.
				if (IsPortal && !isPortal)
				{
					//Can only has Root role if under a portal.
				sqlStr += @"Declare @RoleWebId uniqueidentifier
Declare @SecurityProviderIsRoot bit
Declare @SecurityProvider uniqueidentifier
Select @SecurityProvider=SecurityProvider from Webs where Id=@WebId
if @SecurityProvider is not null
    Set @SecurityProviderIsRoot = '1'
else
    Set @SecurityProviderIsRoot = '0'
if @SecurityProviderIsRoot='1'
    Select @RoleWebId=Id from Webs where SiteId=@SiteId and ParentWebId is null
else
    Select @RoleWebId=FirstUniqueAncestorWebId from Webs where SiteId=@SiteId and Id=@WebId
Insert Into @MemberTable Select G.Title as RoleName, U.tp_Login as PrincipalName from UserInfo U join (WebGroupMembership M join WebGroups G on M.GroupId=G.ID and M.WebId=G.WebId join Webs w on w.Id=G.WebId) on M.MemberId=U.tp_Id and U.tp_SiteId=w.SiteId where w.SiteId=@SiteID and w.Id=@RoleWebId and G.ID in " + userIDString + "\n"
+ "Insert Into @MemberTable Select G.Title as RoleName, SG.Title as PrincipalName from SiteGroups SG join (WebGroupMembership M join WebGroups G on M.GroupId=G.ID and M.WebId=G.WebId join Webs w on w.Id=G.WebId) on M.MemberId=SG.ID and SG.SiteId=w.SiteId where w.SiteId=@SiteID and w.Id=@RoleWebId and G.ID in " + userIDString + "\n";
                }
                else
				{
					// Site groups in the dictionary become their own role, with the same title in
					// both columns.
					sqlStr += @"Insert Into @MemberTable Select Title as PrincipalName, Title as RoleName from SiteGroups where SiteId=@SiteID and Id in "									 + userIDString + "\n";
					sqlStr += @"Insert Into @MemberTable Select G.Title as RoleName, U.tp_Login as PrincipalName from UserInfo U join (WebGroupMembership M join WebGroups G on M.GroupId=G.ID and M.WebId=G.WebId join (Webs w join Webs w2 on w.FirstUniqueAncestorWebId=w2.Id) on w2.Id=G.WebId) on M.MemberId=U.tp_Id and U.tp_SiteId=w2.SiteId where W.Id=@WebId and w.SiteId=@SiteID and G.ID in " + userIDString + "\n";
					// Member site groups whose own ID is in the dictionary are left out here,
					// since the insert above already gave them their own row.
					sqlStr += @"Insert Into @MemberTable Select G.Title as RoleName, SG.Title as PrincipalName from SiteGroups SG join (WebGroupMembership M join WebGroups G on M.GroupId=G.ID and M.WebId=G.WebId join (Webs w join Webs w2 on w.FirstUniqueAncestorWebId=w2.Id) on w2.Id=G.WebId) on M.MemberId=SG.ID and SG.SiteId=w2.SiteId where w.SiteId=@SiteID and w.Id=@WebId and G.ID in " + userIDString + " and SG.ID not in " + userIDString + "\n";
				}

				// The batch ends by returning every collected row to the adapter.
				sqlStr += "Select * from @MemberTable";

				using (SqlCommand comm = GetSqlCommand(sqlStr, conn))
				{
				    comm.Parameters.Add(new SqlParameter("WebID", WebID));
				    comm.Parameters.Add(new SqlParameter("SiteID", SiteID));
					using (SqlDataAdapter adapter = new SqlDataAdapter(comm))
					{
						adapter.Fill(dtRoleName);
					}
				}
				foreach (DataRow dr in dtRoleName.Rows)
				{
					xmlWriter.WriteStartElement("RoleAssignment");
					// The role name is passed through GetResourceName, while the principal name is
					// written as stored.
					xmlWriter.WriteAttributeString("RoleName", GetResourceName(dr["RoleName"].ToString()));
					xmlWriter.WriteAttributeString("PrincipalName", dr["PrincipalName"].ToString());
					xmlWriter.WriteEndElement();
				}
			}
		}

		/// <summary>
		/// Lists 2007-and-later role assignments for the chosen scope, then resolves each principal
		/// ID to a login or group title with one extra query.
		/// </summary>
		private void GetRoleAssignmentsForSharePoint3(string sListId, int iItemId, SqlConnection conn, XmlTextWriter xmlWriter)
		{
			//Role assignments
			DataTable dtRoleAssignment = new DataTable("RoleAssignments");
			Dictionary<int, string> dictMemberNames = new Dictionary<int, string>();

			string sqlStr;
			// The scope is chosen as follows: a list with an item ID of 0 or more reads the item's
			// Docs scope, a list with a negative item ID reads the list's scope, and a null list
			// reads the web's scope. Role titles come from the role-definition web held in Perms.
			if (sListId != null)
			{
				if (iItemId >= 0)
				{
					sqlStr = "Select RA.*, R.Title from " +
						" ((RoleAssignment RA join Docs D on RA.ScopeId=D.ScopeId)" +
						" join Perms P on D.ScopeId=P.ScopeId)" +
						" join Roles R on R.RoleId=RA.RoleId and R.WebId=P.RoleDefWebId where D.SiteId=@SiteId and D.WebId=@WebId and D.ListId=@ListId and D.DoclibRowId=@ItemId";
				}
				else
				{
					sqlStr = "Select RA.*, R.Title from " +
						" ((RoleAssignment RA join Lists L on RA.ScopeId=L.tp_ScopeId" +
						" ) join Perms P on L.tp_ScopeId=P.ScopeId)" +
						" join Roles R on R.RoleId=RA.RoleId and R.WebId=P.RoleDefWebId where L.tp_WebId=@WebId and L.tp_ID=@ListId";
				}
			}
			else
			{
				sqlStr = "Select RA.*, R.Title from " +
					" ((RoleAssignment RA join Webs W on RA.ScopeId=W.ScopeId)" +
					" join Perms P on W.ScopeId=P.ScopeId)" +
					" join Roles R on R.RoleId=RA.RoleId and R.WebId=P.RoleDefWebId where W.SiteId=@SiteId and W.Id=@WebId";
			}
			using(SqlCommand comm = GetSqlCommand(sqlStr, conn))
			{
				comm.Parameters.Add(new SqlParameter("SiteId", SiteID));
				comm.Parameters.Add(new SqlParameter("WebId", WebID));
				// Parameters are added only when a value is given, to match the placeholders of
				// the query chosen above.
				if (sListId != null)
				{
					comm.Parameters.Add(new SqlParameter("ListId", sListId));
				}
				if (iItemId >= 0)
				{
					comm.Parameters.Add(new SqlParameter("ItemId", iItemId));
				}
				using(SqlDataAdapter adapter = new SqlDataAdapter(comm))
				{
					adapter.Fill(dtRoleAssignment);
				}
			}

			//Find out unique principle names
			int iMemberId;
			// The dictionary collects each distinct principal ID once, however many roles that
			// principal holds.
			foreach(DataRow roleAssignmentRow in dtRoleAssignment.Rows)
			{
				iMemberId = (int)roleAssignmentRow["PrincipalId"];
				if (!dictMemberNames.ContainsKey(iMemberId))
				{
					// The empty string is the name written for any principal the lookup below does
					// not find.
					dictMemberNames.Add(iMemberId, "");
				}
			}
			//Get principle name with unique id.
			if (dictMemberNames.Keys.Count > 0)
			{
				DataTable dtPrincpleName = new DataTable("RoleNames");
				string idString = "(";
				foreach (int ksIndex in dictMemberNames.Keys)
				{
					if (idString.Length > 1)
					{
						idString += ",";
					}
					idString += ksIndex.ToString();
				}
				idString += ")";
				// Users are inserted before groups. If a user and a group share an ID, the name
				// assigned last in row order is kept.
				string sqlMemberStr = "Declare @MemberTable Table(MemberName nvarchar(256), ID int)\n"
						 + "Insert Into @MemberTable Select tp_Login as MemberName, tp_Id as ID from UserInfo where tp_SiteId=@SiteID and tp_Id in "
						 + idString + "\n"
						 + "Insert Into @MemberTable Select G.Title as MemberName, G.ID as ID from Groups G where G.SiteId=@SiteID and G.ID in " + idString + "\n"
						 + "Select * from @MemberTable";

				using (SqlCommand comm = GetSqlCommand(sqlMemberStr, conn))
				{
				    comm.Parameters.Add(new SqlParameter("WebID", WebID));
				    comm.Parameters.Add(new SqlParameter("SiteID", SiteID));
					using (SqlDataAdapter adapter = new SqlDataAdapter(comm))
					{
						adapter.Fill(dtPrincpleName);
					}
				}
				foreach (DataRow dr in dtPrincpleName.Rows)
				{
					dictMemberNames[(int)dr["ID"]] = dr["MemberName"].ToString();
				}
			}

			//Write to xml
			foreach(DataRow dr in dtRoleAssignment.Rows)
			{
				xmlWriter.WriteStartElement("RoleAssignment");
				xmlWriter.WriteAttributeString("RoleName", GetResourceName(dr["Title"].ToString()));
				// Every assignment row has a matching key, because the dictionary was built from
				// these same rows.
				xmlWriter.WriteAttributeString("PrincipalName", dictMemberNames[(int)dr["PrincipalId"]]);
				xmlWriter.WriteEndElement();
			}
		}
	}   
}
