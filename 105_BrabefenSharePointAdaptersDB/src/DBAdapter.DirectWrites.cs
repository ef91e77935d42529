/*
 * Reads workflow associations and their event receivers from a SharePoint content database and
 * writes them out as XML, and also writes straight to that database to reset a list's next item
 * id, look up an item's delete transaction and add a site user. The XML readers share one shape:
 * the caller opens an element, and these methods add attributes or child elements to it through
 * the same XmlWriter. Event receivers are followed from a workflow id down through ContextObjectId
 * links, with a shared list of written ids. AddSiteUser runs several stored procedures in a fixed
 * order on one connection: create the user, add or update the matching User Information List item,
 * and on 2013 or later refresh the list count.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brabefen.SharePoint.Adapters;
using Brabefen.Utilities;
namespace Brabefen.SharePoint.Adapters.DB
{
    public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride, ISharePointAdapterCommand, Brabefen.SharePoint.Adapters.Expert.IMigrationExpertReports
    {
        /// <summary>
        /// Retrieves and writes out a Xml Node of event receiver data for the workflow represented in the ADO DataRow that's passed in
        /// </summary>
        /// <param name="dr">A DataRow containing the results of a query to the UserData Table for a list item, which is a workflow in this case</param>
        /// <param name="xmlWriter">A XmlWriter to write the data to</param>
        private void WriteAllEventData(System.Data.DataRow dr, System.Xml.XmlWriter xmlWriter)
        {
            // Filled with the EventReceivers rows whose ContextCollectionId is this workflow's id.
            // Each row also carries two extra columns taken from the ScheduledWorkItems row that
            // has the same id.
            System.Data.DataTable dt = new System.Data.DataTable("ScheduledWorkItems");
            // The connection is not opened here. SqlDataAdapter.Fill opens a closed connection and
            // closes it again, and the recursive queries in WriteGranularEventData rely on the
            // same behaviour.
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(this.ConnectionString))
            {
                // The workflow id is bound twice: as a Guid to match ScheduledWorkItems.Id, and as
                // bytes to match the binary ContextCollectionId. The scalar subqueries give every
                // row the same delivery date and batch id, so reading them from row 0 is enough.
                // If there is no work item they are DBNull, and ToString writes an empty
                // attribute.
                string query = "select *, (select DeliveryDate from ScheduledWorkItems where Id = @WorkflowID) as WorkItemDeliveryDate, (select BatchId from ScheduledWorkItems where Id = @WorkflowID) as WorkItemBatchId from EventReceivers where ContextCollectionId = @WorkflowIDByteArray";
                using (System.Data.SqlClient.SqlCommand cmd = this.GetSqlCommand(query, conn))
                {
                    // dr["Id"] is turned into text and parsed back into a Guid. Text that is not
                    // in Guid form throws a FormatException before any query runs.
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("WorkflowID", new System.Guid(dr["Id"].ToString())));
                    // Guid.ToByteArray uses the same byte order that new Guid(byte[]) reads back,
                    // so these bytes line up with the way the Context columns are decoded further
                    // down.
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("WorkflowIDByteArray", new System.Guid(dr["Id"].ToString()).ToByteArray()));
                    using (System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(cmd)) da.Fill(dt);
                }

                // With no receivers nothing at all is written, not even the delivery date and
                // batch attributes, and the caller's open element is left unchanged.
                if (dt.Rows.Count == 0)
                {
                    return;
                }

                // These attributes go onto the element the caller currently has open. They must be
                // written before WriteGranularEventData adds any Event child, because XmlWriter
                // rejects attributes once content has been written.
                xmlWriter.WriteAttributeString("EventDeliveryDate", dt.Rows[0]["WorkItemDeliveryDate"].ToString());
                xmlWriter.WriteAttributeString("EventBatchId", dt.Rows[0]["WorkItemBatchId"].ToString());

                // This list is shared by the whole recursive walk. It keeps any receiver from
                // being written twice and stops walks that loop back to an earlier receiver.
                List<string> AddedEvents = new List<string>();
                this.WriteGranularEventData(conn, dt, xmlWriter, AddedEvents);
            }
        }

        /// <summary>
        /// Recursively query for event data
        /// </summary>
        /// <param name="conn">A sql database connection</param>
        /// <param name="dt">A datatable populated with [EventReceivers] data where ContextCollectionId (brabefen workflowID) is equal to a parent workflowID.</param>
        /// <param name="xmlWriter">xml writer</param>
        /// <param name="AddedEvents">Already added event Ids</param>
        private void WriteGranularEventData(System.Data.SqlClient.SqlConnection conn, System.Data.DataTable dt, System.Xml.XmlWriter xmlWriter, List<string> AddedEvents)
        {
            // Set per row. Only a row that has a ContextObjectId leads to a follow-up query for
            // the receivers linked under it.
            bool shouldQueryOtherEvents = false;
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                // Ids are compared as text. A receiver already written at this level or any
                // earlier level is skipped, along with everything below it.
                if (!AddedEvents.Contains(dr["Id"].ToString()))
                {
                    // Reset for each new row so that a flag set by the previous row cannot start a
                    // query for this one.
                    shouldQueryOtherEvents = false;
                    xmlWriter.WriteStartElement("Event");
                    xmlWriter.WriteAttributeString("Id", dr["Id"].ToString());
                    xmlWriter.WriteAttributeString("Name", dr["Name"].ToString());
                    // ItemId is always the constant "1", whatever the row holds.
                    xmlWriter.WriteAttributeString("ItemId", "1");
                    xmlWriter.WriteAttributeString("HostId", dr["HostId"].ToString());
                    xmlWriter.WriteAttributeString("HostType", dr["HostType"].ToString());
                    xmlWriter.WriteAttributeString("DirName", dr["DirName"].ToString());
                    xmlWriter.WriteAttributeString("LeafName", dr["LeafName"].ToString());
                    xmlWriter.WriteAttributeString("Type", dr["Type"].ToString());
                    xmlWriter.WriteAttributeString("SequenceNumber", dr["SequenceNumber"].ToString());
                    xmlWriter.WriteAttributeString("Assembly", dr["Assembly"].ToString());
                    xmlWriter.WriteAttributeString("Class", dr["Class"].ToString());
                    xmlWriter.WriteAttributeString("Data", dr["Data"].ToString());
                    xmlWriter.WriteAttributeString("Filter", dr["Filter"].ToString());
                    xmlWriter.WriteAttributeString("SourceId", dr["SourceId"].ToString());
                    xmlWriter.WriteAttributeString("SourceType", dr["SourceType"].ToString());
                    xmlWriter.WriteAttributeString("Credential", dr["Credential"].ToString());
                    // A null value gives an attribute with empty content, so SiteId and WebId are
                    // always present but blank.
                    xmlWriter.WriteAttributeString("SiteId", null);
                    xmlWriter.WriteAttributeString("WebId", null);

                    // The Context columns are binary. Each one is written as Guid text only when
                    // it is not DBNull, so these attributes may be missing. new Guid(byte[])
                    // throws if the value is not exactly 16 bytes.
                    if (!(dr["ContextType"] is System.DBNull))
                    {
                        xmlWriter.WriteAttributeString("ContextType", new System.Guid((byte[])dr["ContextType"]).ToString());
                    }

                    if (!(dr["ContextEventType"] is System.DBNull))
                    {
                        xmlWriter.WriteAttributeString("ContextEventType", new System.Guid((byte[])dr["ContextEventType"]).ToString());
                    }

                    if (!(dr["ContextId"] is System.DBNull))
                    {
                        xmlWriter.WriteAttributeString("ContextId", new System.Guid((byte[])dr["ContextId"]).ToString());
                    }

                    // A ContextObjectId marks this receiver as the parent of further receivers,
                    // whose ContextCollectionId holds that same object id.
                    if (!(dr["ContextObjectId"] is System.DBNull))
                    {
                        xmlWriter.WriteAttributeString("ContextObjectId", new System.Guid((byte[])dr["ContextObjectId"]).ToString());
                        shouldQueryOtherEvents = true;
                    }

                    if (!(dr["ContextCollectionId"] is System.DBNull))
                    {
                        xmlWriter.WriteAttributeString("ContextCollectionId", new System.Guid((byte[])dr["ContextCollectionId"]).ToString());
                    }

                    // The Event element is closed before the recursion, so receivers found further
                    // down come out as sibling Event elements and are not nested inside it.
                    xmlWriter.WriteEndElement();
                    // The id is recorded only after the element is complete. The recursive call
                    // below can then skip this row if a later query returns it again.
                    AddedEvents.Add(dr["Id"].ToString());

                    if (shouldQueryOtherEvents)
                    {
                        // This goes one level down the chain: it looks for receivers collected
                        // under this row's object id, reusing the raw bytes without a Guid round
                        // trip.
                        string eventQuery = "select * from EventReceivers where ContextCollectionId = @ObjectIDByteArray";
                        System.Data.DataTable eventDataTable = new System.Data.DataTable("WorkflowEvents");
                        using (System.Data.SqlClient.SqlCommand cmd = this.GetSqlCommand(eventQuery, conn))
                        {
                            cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("ObjectIDByteArray", (byte[])dr["ContextObjectId"]));
                            using (System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(cmd)) da.Fill(eventDataTable);
                        }

                        if (dt.Rows.Count == 0)
                        {
                            return;
                        }

                        // Depth follows the length of the chain. For example, receiver A with
                        // object id X finds B and C; if B's object id leads back to A, A is
                        // already in AddedEvents and the walk stops there.
                        this.WriteGranularEventData(conn, eventDataTable, xmlWriter, AddedEvents);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the UI version string of the workflow from the AllUserData table,
        /// using the list id, item id and UI version held in the workflow name.
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        private string GetWorkflowAssociationUIVersion(System.Data.DataRow dr)
        {
            // Stays empty when the query finds no row or returns DBNull, because Convert.ToString
            // turns both null and DBNull into an empty string.
            string workflowUIVersion = string.Empty;

            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(this.ConnectionString))
            {
                conn.Open();

                string listID = string.Empty;
                string tpID = string.Empty;
                string workflowUIVersionFromName = string.Empty;
                // Splits the workflow name's Cfg section into list id, item id and UI version
                // number. The caller only calls this for names that contain "<Cfg.".
                this.GetWorkflowVersionInfo(Convert.ToString(dr["Name"]), out listID, out tpID, out workflowUIVersionFromName);

                // Selects the version string of exactly one list item row, matched on list, item
                // id, site and numeric UI version, and limited by the tp_DeleteTransactionId
                // condition.
                string oldGetWorkflowItemsQuery = "select tp_UIVersionString from AllUserData where tp_ListId=@tp_ListId and tp_DeleteTransactionId = 0x and tp_Id=@tp_Id and tp_SiteId= @tp_SiteId and tp_UIVersion=@tp_UIVersion";

                using (System.Data.SqlClient.SqlCommand cmd = this.GetSqlCommand(oldGetWorkflowItemsQuery, conn))
                {
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("tp_ListId", listID));
                    // Convert.ToInt32 throws a FormatException if the item id or version taken
                    // from the name is not a whole number, and that includes an empty string.
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("tp_Id", Convert.ToInt32(tpID)));
                    // The SiteId value from the association row is passed through unchanged,
                    // without any conversion.
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("tp_SiteId", dr["SiteId"]));
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("tp_UIVersion", Convert.ToInt32(workflowUIVersionFromName)));
                    // ExecuteScalar returns the first column of the first row, or null when no row
                    // matches.
                    workflowUIVersion = Convert.ToString(cmd.ExecuteScalar());
                }

                conn.Close();
            }

            return workflowUIVersion;
        }

        /// <summary>
        /// if th workflow is sharepoint designer workflow then the workflow name contains a &lt;Cfg. section e.g
        /// &lt;Cfg.1E9DD1E1-C84D-432D-8E3E-F25F409118FE.1E9DD1E1-C84D-432D-8E3E-F25F409118FE.2&gt;
        /// The information contained in this section is in form of ListId.TpId of the row.workflowUIVersion like 1E9DD1E1-C84D-432D-8E3E-F25F409118FE.860.2
        /// This method returns the ListId.TpId of the row.workflowUIVersion like 1E9DD1E1-C84D-432D-8E3E-F25F409118FE.860.2
        /// </summary>
        /// <param name="internalName"></param>
        private void GetWorkflowVersionInfo(string internalName, out string listId, out string tpId, out string workflowUIVersion)
        {
            // Everything after the first "<Cfg." is kept, its last two characters are dropped, and
            // the rest is split on dots. For a tail of "L_1.860.3" followed by two more
            // characters, the results are listId "L-1", tpId "860" and version "3".
            string[] listIdTpIdWorkflowUIVersion = null;
            listId = string.Empty;
            tpId = string.Empty;
            workflowUIVersion = string.Empty;
            // A null or empty name leaves all three outputs empty. A non-empty name without
            // "<Cfg.", or with fewer than three dot-separated parts, throws an
            // IndexOutOfRangeException.
            if (!string.IsNullOrEmpty(internalName))
            {
                string workflowDetailsFromConfigString = internalName.Split(new string[] { "<Cfg." }, StringSplitOptions.None)[1];
                workflowDetailsFromConfigString = workflowDetailsFromConfigString.Substring(0, workflowDetailsFromConfigString.Length - 2);
                listIdTpIdWorkflowUIVersion = workflowDetailsFromConfigString.Split('.');
                // Underscores in the list part become hyphens, so the text can be matched against
                // tp_ListId in its Guid form.
                listId = listIdTpIdWorkflowUIVersion[0].Replace('_', '-');
                tpId = listIdTpIdWorkflowUIVersion[1];
                workflowUIVersion = listIdTpIdWorkflowUIVersion[2];
            }
        }

        /// <summary>
        ///  Writes an Xml fragment of information about WorkflowAssociations
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="includePreviousWorkflowVersions"></param>
        public void GetWorkflowAssociationXml(System.Data.DataRow dr, System.Xml.XmlWriter xmlWriter, bool bCreateContentTypeListAttribute, string sParentId, bool includePreviousWorkflowVersions)
        {
            // Don't get 2013 previous list items unless stated to do so in the options --
            // as these are pushed into the list as "current" workflows.
            if (!includePreviousWorkflowVersions && !WorkflowIsEnabled(dr))
            {
                // Nothing is written for a skipped association, so the caller sees no element for
                // it at all.
                return;
            }

            // Writes one self-contained WorkflowAssociation element per call. The writer must be
            // at a point where a new element is allowed.
            xmlWriter.WriteStartElement("WorkflowAssociation");
            xmlWriter.WriteAttributeString("Configuration", dr["Configuration"].ToString());
            // Modified and Created are cast straight to DateTime, so a DBNull in either one throws
            // an InvalidCastException. Each value is converted with MakeTrueUTCDateTime and then
            // formatted.
            xmlWriter.WriteAttributeString("Modified", Brabefen.SharePoint.Adapters.Utils.FormatDate(Brabefen.SharePoint.Adapters.Utils.MakeTrueUTCDateTime((System.DateTime)dr["Modified"])));
            xmlWriter.WriteAttributeString("Created", Brabefen.SharePoint.Adapters.Utils.FormatDate(Brabefen.SharePoint.Adapters.Utils.MakeTrueUTCDateTime((System.DateTime)dr["Created"])));
            xmlWriter.WriteAttributeString("ParentID", dr["ParentId"].ToString());
            xmlWriter.WriteAttributeString("AssociationData", dr["InstantiationParams"].ToString());
            xmlWriter.WriteAttributeString("Id", dr["Id"].ToString());
            // Associations on content types put their Name through
            // RemoveAssociationInformationFromWorkflowName. All other associations go through
            // GetWorkflowName.
            xmlWriter.WriteAttributeString("Name", bCreateContentTypeListAttribute ? Brabefen.SharePoint.Adapters.Utils.RemoveAssociationInformationFromWorkflowName(System.Convert.ToString(dr["Name"])) : Utils.GetWorkflowName(System.Convert.ToString(dr["Name"])));
            xmlWriter.WriteAttributeString("BaseId", dr["BaseId"].ToString());
            xmlWriter.WriteAttributeString("PermissionsManual", dr["PermissionsManual"].ToString());
            // StatusColumn is always "true", whatever the row holds.
            xmlWriter.WriteAttributeString("StatusColumn", "true");
            xmlWriter.WriteAttributeString("AutoCleanupDays", dr["AutoCleanupDays"].ToString());
            xmlWriter.WriteAttributeString("Description", dr["Description"].ToString());
            xmlWriter.WriteAttributeString("ParentContentType", dr["ContentTypeId"].ToString());
            xmlWriter.WriteAttributeString("ParentListID", dr["ListId"].ToString());
            // UIVersion needs the Cfg section that GetWorkflowVersionInfo parses, so it is written
            // only for such names. Each one costs an extra database round trip on a new
            // connection.
            if (dr["Name"].ToString().Contains("<Cfg."))
            {
                xmlWriter.WriteAttributeString("UIVersion", this.GetWorkflowAssociationUIVersion(dr));
            }

            //tp_DefaultWorkflowId may not exist in DB version 7
            if (dr.Table.Columns["tp_DefaultWorkflowId"] != null && !(dr["tp_DefaultWorkflowId"] is System.DBNull))
            {
                // The row's Id is parsed in the same way. The attribute is written only when this
                // association is itself the list's non-empty default workflow.
                System.Guid defaultWorkflowId = new System.Guid(dr["tp_DefaultWorkflowId"].ToString());
                if (defaultWorkflowId != System.Guid.Empty && defaultWorkflowId.Equals(new System.Guid(dr["Id"].ToString())))
                {
                    xmlWriter.WriteAttributeString("DefaultContentApprovalWorkflowId", defaultWorkflowId.ToString());
                }
            }

            // The list ids are stored as binary and written as Guid text. DBNull becomes an empty
            // attribute, so HistoryListId and the four attributes after it are always present.
            if (dr["HistoryListId"] is System.DBNull)
            {
                xmlWriter.WriteAttributeString("HistoryListId", "");
            }
            else
            {
                xmlWriter.WriteAttributeString("HistoryListId", new System.Guid((byte[])dr["HistoryListId"]).ToString());
            }

            if (dr["HistoryListTitle"] is System.DBNull)
            {
                xmlWriter.WriteAttributeString("HistoryListTitle", "");
            }
            else
            {
                xmlWriter.WriteAttributeString("HistoryListTitle", dr["HistoryListTitle"].ToString());
            }

            if (dr["TaskListId"] is System.DBNull)
            {
                xmlWriter.WriteAttributeString("TaskListId", "");
            }
            else
            {
                xmlWriter.WriteAttributeString("TaskListId", new System.Guid((byte[])dr["TaskListId"]).ToString());
            }

            if (dr["TaskListTitle"] is System.DBNull)
            {
                xmlWriter.WriteAttributeString("TaskListTitle", "");
            }
            else
            {
                xmlWriter.WriteAttributeString("TaskListTitle", dr["TaskListTitle"].ToString());
            }

            // The StatusFieldName column is written under the attribute name StatusColumnName.
            if (dr["StatusFieldName"] is System.DBNull)
            {
                xmlWriter.WriteAttributeString("StatusColumnName", "");
            }
            else
            {
                xmlWriter.WriteAttributeString("StatusColumnName", dr["StatusFieldName"].ToString());
            }

            // sParentId is written only for content type associations, the same case that picks
            // the name-cleaning function above.
            if (bCreateContentTypeListAttribute)
            {
                xmlWriter.WriteAttributeString("ContentTypeParentListId", sParentId);
            }

            // BaseTemplate repeats BaseId. On 2010 or later it is always written. On 2007 it is
            // left out only when the name contains both "<Xoml." and "<Cfg.".
            if (((base.SharePointVersion.IsSharePoint2007 && (!dr["Name"].ToString().Contains("<Xoml.") || !dr["Name"].ToString().Contains("<Cfg."))) || base.SharePointVersion.IsSharePoint2010OrLater))
            {
                xmlWriter.WriteAttributeString("BaseTemplate", dr["BaseId"].ToString());
            }

            if (base.SharePointVersion.IsSharePoint2010OrLater && dr["Name"].ToString().Contains("<Cfg."))
            {
                // The attribute holds the BaseId value and not a boolean, and it is written only
                // for 2010-or-later names that carry a Cfg section.
                xmlWriter.WriteAttributeString("Is2010SharePointDesignerWorkflow", dr["BaseId"].ToString());
            }

            xmlWriter.WriteEndElement();
        }


        /// <summary>
        /// Special case for SharePoint 13
        /// The 'Type' column is always 0, so we use the Configuration field to tell how the workflow runs
        /// </summary>
        /// <param name="dr">WorkflowData</param>
        /// <returns>Whether or not the workflow is enabled</returns>
        private bool WorkflowIsEnabled(System.Data.DataRow dr)
        {
            // Enum.Parse accepts either flag names or a number in text form, so a numeric
            // Configuration such as "0" parses even if it matches no named value. Text that is
            // neither throws an ArgumentException.
            WorkflowAssociationConfiguration configuration = (WorkflowAssociationConfiguration)System.Enum.Parse(typeof(WorkflowAssociationConfiguration), dr["Configuration"].ToString());
            // The association counts as enabled only when none of RunAtItem, DisallowStart and
            // UseImpersonation is set. A Configuration of "0" returns true.
            if ((configuration & (WorkflowAssociationConfiguration.RunAtItem | WorkflowAssociationConfiguration.DisallowStart | WorkflowAssociationConfiguration.UseImpersonation)) != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the bytes as Base64 on a single line with no line breaks, or an empty string for
        /// null input.
        /// </summary>
        private static string DecompressInstanceData(byte[] activityBytes)
        {
            if (activityBytes != null)
            {
                return Convert.ToBase64String(activityBytes, Base64FormattingOptions.None);
            }

            return string.Empty;
        }

        /// <summary>
        /// Updates the NextAvailableId in the database for a list.
        /// This allows new files imported into libraries to get the proper docleadrow id from the db, and not get it pushed to the end of its history
        /// </summary>
        /// <param name="iNewAvailableID">The new available id to set for the list</param>
        /// <param name="sListGUID">The GUID of the list to update</param>
        /// <returns>The old available ID before it was updated.</returns>
        public int UpdateAvailableItemID(string sListGUID, int iNewAvailableID)
        {
            // This starting value is replaced by whatever the final SELECT of the batch returns.
            int oldAvailableID = -1;
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(this.ConnectionString))
            {
                conn.Open();
                // The batch reads the current counter, changes it inside a transaction only if it
                // differs, and returns the old value. Up to 2007 the counter lives in AllLists,
                // keyed by web and list; later versions keep it in AllListsAux, keyed by list
                // alone. For example, with old value 50 and new value 120 the counter becomes 120
                // and 50 is returned; with a new value of 50 nothing is updated. If no list row
                // matches, the variable stays NULL, the comparison is not true and no update runs.
                string query = "Declare @OldAvailableID int\n" +
                    ((base.SharePointVersion.IsSharePoint2007OrEarlier) ? "Select @OldAvailableID=tp_NextAvailableId from AllLists with (rowlock) where tp_WebId=@WebId and tp_ID=@ListId\n" : "Select @OldAvailableID=NextAvailableId from AllListsAux with (rowlock) where ListId=@ListId\n") +
                    "Begin Tran IdUpdate\nif @OldAvailableID<>@NewID\nBegin\n" +
                    ((base.SharePointVersion.IsSharePoint2007OrEarlier) ? "Update alllists with (rowlock)\nSet tp_NextAvailableId=@NewId where tp_WebId=@WebId and tp_ID=@ListId\n" : "Update alllistsaux with (rowlock)\nSet NextAvailableId=@NewId where ListId=@ListId\n") + "End\nCommit Tran IdUpdate\nSelect @OldAvailableID";
                using (System.Data.SqlClient.SqlCommand cmd = this.GetSqlCommand(query, conn))
                {
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("NewId", iNewAvailableID));
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("SiteId", this.SiteID));
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("WebId", this.WebID));
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("ListId", sListGUID));
                    // The cast expects the SELECT to return an int. A NULL result from an
                    // unmatched list reaches this cast as DBNull and throws an
                    // InvalidCastException.
                    oldAvailableID = (int)cmd.ExecuteScalar();
                }
            }

            return oldAvailableID;
        }

        /// <summary>
        /// Returns the DeleteTransactionId of the AllDocs row for this list and DocLibRowId within
        /// the adapter's site and web. The nolock hint reads that row without waiting on locks held
        /// by other writers.
        /// </summary>
        public byte[] CheckForDeletedItem(string sListGUID, int iItemId)
        {
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(this.ConnectionString))
            {
                conn.Open();
                string query = "Select DeleteTransactionId from AllDocs with (nolock) where SiteId=@SiteId and WebId=@WebId and ListId=@ListId and DocLibRowId=@RowId";
                byte[] transId = null;
                using (System.Data.SqlClient.SqlCommand cmd = this.GetSqlCommand(query, conn))
                {
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("RowId", iItemId));
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("SiteId", this.SiteID));
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("WebId", this.WebID));
                    cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("ListId", sListGUID));
                    // The "as" cast turns both a missing row (null) and a DBNull value into null,
                    // so callers only ever see bytes or null.
                    transId = cmd.ExecuteScalar() as byte[];
                }

                return transId;
            }
        }

        /// <summary>
        /// Adds a site user to the User Information List
        /// </summary>
        /// <param name="user"></param>
        /// <param name="sSPSiteID"></param>
        /// <param name="sCurrentWebID"></param>
        /// <param name="sUserInfoListID"></param>
        /// <param name="currentUserName">Login name of the currently authenticated user. Only needed by 2013+ versions of this adapter</param>
        /// <returns>true if the user exists or was properly added</returns>
        public bool AddSiteUser(System.Xml.XmlNode user, System.Guid sSPSiteID, System.Guid sCurrentWebID, System.Guid sUserInfoListID, string currentUserName)
        {
            // Convert the string sid to a byte array.
            byte[] sid = null;
            // The SID is read from an attribute named "SID" first, with "Sid" as the fallback.
            string sidString = Brabefen.Utilities.XmlExtensions.GetAttributeValueAsString(user, "SID");
            if (string.IsNullOrEmpty(sidString))
            {
                sidString = Brabefen.Utilities.XmlExtensions.GetAttributeValueAsString(user, "Sid");
            }

            if (string.IsNullOrEmpty(sidString))
            {
                // The user cannot be created without a SID, so the method fails here before it
                // opens any connection.
                throw new System.Exception(string.Format("User not added. The SID for '{0}' could not be found, the user may have been removed from Active Directory", Brabefen.Utilities.XmlExtensions.GetAttributeValueAsString(user, "LoginName")));
            }

            // StringToSid turns the text SID into bytes. A null result aborts the call, which
            // means sid is never null from this point on.
            sid = this.StringToSid(sidString);
            if (sid == null)
            {
                throw new System.Exception("Failed to convert string sid to bytes");
            }

            byte[] usertoken = null;
            // A UserToken attribute is stored as UTF-16 little-endian bytes and sent later as the
            // ExternalToken.
            if (user.Attributes["UserToken"] != null)
            {
                System.Text.UnicodeEncoding encoding = new System.Text.UnicodeEncoding();
                usertoken = encoding.GetBytes(user.Attributes["UserToken"].Value);
            }

            //Add user procedure arguments
            //Added by default: Login, ExternalToken, ExternalTokenTime, IsActive, ImportDeleted, IncrementUserCount, AddedToTable(OUT param),UserIdOut(OUT param)
            using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(this.ConnectionString))
            {
                // Declared outside the try block so the outer finally can dispose whichever
                // commands were created. cmd3 is only created on 2013 or later.
                System.Data.SqlClient.SqlCommand cmd = null;
                System.Data.SqlClient.SqlCommand cmd2 = null;
                System.Data.SqlClient.SqlCommand cmd3 = null;
                try
                {
                    //proc_secaddUser 
                    cmd = new System.Data.SqlClient.SqlCommand();
                    cmd2 = new System.Data.SqlClient.SqlCommand();

                    #region Add Users Section
                    cmd.Connection = conn;
                    cmd.CommandTimeout = AdapterConfigurationVariables.SQLQueryTimeoutTime;
                    cmd.CommandText = "proc_SecAddUser";
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add("@SiteID", System.Data.SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@SiteID"].Value = sSPSiteID;
                    // SystemId is a varbinary parameter sized by
                    // SHAREPOINT_VERSION_ID_INCREMENT_VALUE and holds the SID bytes.
                    cmd.Parameters.Add("@SystemId", System.Data.SqlDbType.VarBinary, SHAREPOINT_VERSION_ID_INCREMENT_VALUE);
                    if (sid != null)
                    {
                        cmd.Parameters["@SystemId"].Value = sid;
                    }
                    else
                    {
                        cmd.Parameters["@SystemId"].Value = System.DBNull.Value;
                    }

                    cmd.Parameters.Add("@IsDomainGroup", System.Data.SqlDbType.Bit);
                    // Boolean.Parse accepts only "True" or "False", in any case. A missing
                    // IsDomainGroup attribute makes .Value throw a NullReferenceException, and the
                    // same holds for LoginName, Name, Email and Notes below.
                    cmd.Parameters["@IsDomainGroup"].Value = System.Boolean.Parse(user.Attributes["IsDomainGroup"].Value);

                    cmd.Parameters.Add("@Login", System.Data.SqlDbType.NVarChar, 255);
                    cmd.Parameters["@Login"].Value = user.Attributes["LoginName"].Value;
                    cmd.Parameters.Add("@Title", System.Data.SqlDbType.NVarChar, 255);
                    cmd.Parameters["@Title"].Value = user.Attributes["Name"].Value;
                    cmd.Parameters.Add("@Email", System.Data.SqlDbType.NVarChar, 255);
                    cmd.Parameters["@Email"].Value = user.Attributes["Email"].Value;
                    cmd.Parameters.Add("@Notes", System.Data.SqlDbType.NVarChar, 1023);
                    cmd.Parameters["@Notes"].Value = user.Attributes["Notes"].Value;

                    // On 2010 or later the procedure also takes MobilePhone and Flags. A missing
                    // MobilePhone attribute is sent as an empty string.
                    if (base.SharePointVersion.IsSharePoint2010OrLater)
                    {
                        cmd.Parameters.Add("@MobilePhone", System.Data.SqlDbType.NVarChar, 127);
                        if (user.Attributes["MobilePhone"] != null)
                        {
                            cmd.Parameters["@MobilePhone"].Value = user.Attributes["MobilePhone"].Value;
                        }
                        else
                        {
                            cmd.Parameters["@MobilePhone"].Value = "";
                        }

                        cmd.Parameters.Add("@Flags", System.Data.SqlDbType.Int);
                        cmd.Parameters["@Flags"].Value = 0;
                    }

                    cmd.Parameters.Add("@ExternalToken", System.Data.SqlDbType.Image);
                    if (usertoken != null)
                    {
                        cmd.Parameters["@ExternalToken"].Value = usertoken;
                    }
                    else
                    {
                        cmd.Parameters["@ExternalToken"].Value = System.DBNull.Value;
                    }

                    cmd.Parameters.Add("@ExternalTokenTime", System.Data.SqlDbType.DateTime);
                    // The token time is local time, taken from DateTime.Now.
                    cmd.Parameters["@ExternalTokenTime"].Value = System.DateTime.Now;
                    cmd.Parameters.Add("@IsActive", System.Data.SqlDbType.Bit);
                    cmd.Parameters["@IsActive"].Value = true;
                    cmd.Parameters.Add("@ImportDeleted", System.Data.SqlDbType.Bit);
                    cmd.Parameters["@ImportDeleted"].Value = false;
                    cmd.Parameters.Add("@IncrementUserCount", System.Data.SqlDbType.Bit);
                    // Domain groups do not raise the site's user count; individual users do.
                    if (bool.Parse(user.Attributes["IsDomainGroup"].Value))
                    {
                        cmd.Parameters["@IncrementUserCount"].Value = false;
                    }
                    else
                    {
                        cmd.Parameters["@IncrementUserCount"].Value = true;
                    }

                    if (base.SharePointVersion.IsSharePoint2013OrLater)
                    {
                        //In 2013 added a new column to determine account type, this adapter doesn't support
                        // publishing group or service accounts, so they will all be users
                        cmd.Parameters.Add("@AccountType", System.Data.SqlDbType.Int);
                        cmd.Parameters["@AccountType"].Value = 1;
                    }

                    // @UserIdOut is the output parameter that gives the new user's id. That id is
                    // later reused as the id of the User Information List item.
                    System.Data.SqlClient.SqlParameter param1 = new System.Data.SqlClient.SqlParameter("@AddedToTable", System.Data.SqlDbType.Bit, 0);
                    param1.Direction = System.Data.ParameterDirection.Output;
                    cmd.Parameters.Add(param1);
                    cmd.Parameters["@AddedToTable"].Value = true;

                    System.Data.SqlClient.SqlParameter param2 = new System.Data.SqlClient.SqlParameter("@UserIdOut", System.Data.SqlDbType.Int, 0);
                    param2.Direction = System.Data.ParameterDirection.Output;
                    cmd.Parameters.Add(param2);
                    cmd.Parameters["@UserIdOut"].Value = 0;

                    cmd.Parameters.Add("@LoginOut", System.Data.SqlDbType.NVarChar, 255);
                    cmd.Parameters["@LoginOut"].Value = "";
                    cmd.Parameters.Add("@TitleOut", System.Data.SqlDbType.NVarChar, 255);
                    cmd.Parameters["@TitleOut"].Value = "";
                    cmd.Parameters.Add("@EmailOut", System.Data.SqlDbType.NVarChar, 255);
                    cmd.Parameters["@EmailOut"].Value = "";
                    cmd.Parameters.Add("@NotesOut", System.Data.SqlDbType.NVarChar, 1023);
                    cmd.Parameters["@NotesOut"].Value = "";
                    cmd.Parameters.Add("@DeletedOut", System.Data.SqlDbType.Bit);
                    cmd.Parameters["@DeletedOut"].Value = false;

                    if (base.SharePointVersion.IsSharePoint2010OrLater)
                    {
                        cmd.Parameters.Add("@MobilePhoneOut", System.Data.SqlDbType.NVarChar, 127);
                        cmd.Parameters["@MobilePhoneOut"].Value = "";
                        cmd.Parameters.Add("@NeedtoAddToList", System.Data.SqlDbType.Bit);
                        cmd.Parameters["@NeedtoAddToList"].Value = 1;
                    }

                    #endregion

                    #region UserInformation List Item Section
                    //Add item to SiteUser Section
                    cmd2.Connection = conn;
                    // cmd2 runs proc_AddListItem on the same connection to create the user's row
                    // in the User Information List given by sUserInfoListID.
                    cmd2.CommandTimeout = AdapterConfigurationVariables.SQLQueryTimeoutTime;
                    cmd2.CommandText = "proc_AddListItem";
                    cmd2.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd2.Parameters.Add("@SiteId", System.Data.SqlDbType.UniqueIdentifier);
                    cmd2.Parameters["@SiteId"].Value = sSPSiteID;
                    cmd2.Parameters.Add("@WebId", System.Data.SqlDbType.UniqueIdentifier);
                    cmd2.Parameters["@WebID"].Value = sCurrentWebID;
                    cmd2.Parameters.Add("@ListID", System.Data.SqlDbType.UniqueIdentifier);
                    cmd2.Parameters["@ListID"].Value = sUserInfoListID;
                    cmd2.Parameters.Add("@RowOrdinal", System.Data.SqlDbType.Int);
                    cmd2.Parameters["@RowOrdinal"].Value = 0;
                    cmd2.Parameters.Add("@ItemId", System.Data.SqlDbType.Int);
                    // ItemId is null for the insert. The update fallback sets it to the new user
                    // id.
                    cmd2.Parameters["@ItemId"].Value = System.DBNull.Value;
                    cmd2.Parameters.Add("@UserId", System.Data.SqlDbType.Int);
                    cmd2.Parameters["@UserId"].Value = 1;
                    cmd2.Parameters.Add("@TimeNow", System.Data.SqlDbType.DateTime);
                    cmd2.Parameters["@TimeNow"].Value = System.DateTime.Now;
                    cmd2.Parameters.Add("@Size", System.Data.SqlDbType.Int);
                    cmd2.Parameters["@Size"].Value = 0;

                    // Before 2010 the content type is passed by name, either "DomainGroup" or
                    // "Person".
                    if (!base.SharePointVersion.IsSharePoint2010OrLater)
                    {
                        cmd2.Parameters.Add("@tp_ContentType", System.Data.SqlDbType.NVarChar, 255);
                        if (bool.Parse(user.Attributes["IsDomainGroup"].Value))
                        {
                            cmd2.Parameters["@tp_ContentType"].Value = "DomainGroup";
                        }
                        else
                        {
                            cmd2.Parameters["@tp_ContentType"].Value = "Person";
                        }
                    }

                    // The content type id is looked up by name for domain groups on any version,
                    // and for people on 2010 or later. If it is not found, the method throws
                    // before any command has run, so no user row is created.
                    if (bool.Parse(user.Attributes["IsDomainGroup"].Value))
                    {
                        cmd2.Parameters.Add("@tp_ContentTypeId", System.Data.SqlDbType.VarBinary, SHAREPOINT_VERSION_ID_INCREMENT_VALUE);
                        byte[] DomainGroupContentTypeId = GetUserContentTypeID(sSPSiteID.ToString(), conn, "DomainGroup", sUserInfoListID.ToString(), currentUserName);
                        if (DomainGroupContentTypeId != null)
                        {
                            cmd2.Parameters["@tp_ContentTypeId"].Value = DomainGroupContentTypeId;
                        }
                        else
                        {
                            throw new System.Exception("Failed to add DomainGroup: Cannot find content type ID");
                        }
                    }
                    else if (base.SharePointVersion.IsSharePoint2010OrLater)
                    {
                        cmd2.Parameters.Add("@tp_ContentTypeId", System.Data.SqlDbType.VarBinary, SHAREPOINT_VERSION_ID_INCREMENT_VALUE);
                        byte[] UserContentTypeId = GetUserContentTypeID(sSPSiteID.ToString(), conn, "Person", sUserInfoListID.ToString(), currentUserName);
                        if (UserContentTypeId != null)
                        {
                            cmd2.Parameters["@tp_ContentTypeId"].Value = UserContentTypeId;
                        }
                        else
                        {
                            throw new System.Exception("Failed to add user: Cannot find content type ID");
                        }
                    }

                    // Before 2013 the name, login and email go into separate typed column
                    // parameters. Email is sent only for users, not for domain groups.
                    if (!base.SharePointVersion.IsSharePoint2013OrLater)
                    {
                        //In 2013 these columns don't exist, it uses the tp_ColumnSet to store name/login/email
                        cmd2.Parameters.Add("@nvarchar1", System.Data.SqlDbType.NVarChar, 255);
                        cmd2.Parameters["@nvarchar1"].Value = user.Attributes["Name"].Value;
                        cmd2.Parameters.Add("@nvarchar3", System.Data.SqlDbType.NVarChar, 255);
                        cmd2.Parameters["@nvarchar3"].Value = user.Attributes["LoginName"].Value;
                        if (!bool.Parse(user.Attributes["IsDomainGroup"].Value))
                        {
                            cmd2.Parameters.Add("@nvarchar4", System.Data.SqlDbType.NVarChar, 255);
                            cmd2.Parameters["@nvarchar4"].Value = user.Attributes["Email"].Value;
                        }

                        cmd2.Parameters.Add("@bit2", System.Data.SqlDbType.Bit);
                        cmd2.Parameters["@bit2"].Value = System.Boolean.FalseString;
                        cmd2.Parameters.Add("@bit3", System.Data.SqlDbType.Bit);
                        cmd2.Parameters["@bit3"].Value = false;
                        cmd2.Parameters.Add("@bit4", System.Data.SqlDbType.Bit);
                        cmd2.Parameters["@bit4"].Value = true;
                    }
                    else
                    {
                        // On 2013 or later the same values go into one XML column set. Its bit
                        // values differ from the pre-2013 branch: bit4 is 0 and bit5 is 1.
                        System.Text.StringBuilder tp_ColumnSet = new System.Text.StringBuilder(1000);
                        tp_ColumnSet.Append("<bit2>0</bit2>");
                        tp_ColumnSet.Append("<bit3>0</bit3>");
                        tp_ColumnSet.Append("<bit4>0</bit4>");
                        tp_ColumnSet.Append("<bit5>1</bit5>");
                        // SecurityElement.Escape replaces the characters <, >, &, quote and
                        // apostrophe, so a name such as "A & B" is stored as "A &amp; B" and the
                        // XML stays well formed.
                        tp_ColumnSet.AppendFormat("<nvarchar1>{0}</nvarchar1>", System.Security.SecurityElement.Escape(user.Attributes["Name"].Value));
                        tp_ColumnSet.AppendFormat("<nvarchar3>{0}</nvarchar3>", System.Security.SecurityElement.Escape(user.Attributes["LoginName"].Value));
                        tp_ColumnSet.AppendFormat("<nvarchar4>{0}</nvarchar4>", System.Security.SecurityElement.Escape(user.Attributes["Email"].Value));

                        cmd2.Parameters.Add("@tp_ColumnSet", System.Data.SqlDbType.Xml);
                        cmd2.Parameters["@tp_ColumnSet"].Value = tp_ColumnSet.ToString();
                    }

                    cmd2.Parameters.Add("@AddNamespace", System.Data.SqlDbType.Bit);
                    cmd2.Parameters["@AddNameSpace"].Value = true;

                    if (base.SharePointVersion.IsSharePoint2013OrLater)
                    {
                        // The ItemCount on the list isn't adjusted by this as the SP object model gets an
                        // inaccurate count from the proc_GetListCounts when adding the bits. This proc resets
                        // the count to what the user count in the site is.
                        cmd3 = new System.Data.SqlClient.SqlCommand();
                        // This list count refresh runs only after the user and list item have been
                        // written. Any failure in it is ignored further down.
                        cmd3.Connection = conn;
                        cmd3.CommandTimeout = AdapterConfigurationVariables.SQLQueryTimeoutTime;
                        cmd3.CommandText = "proc_UpdateListItemCount";
                        cmd3.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd3.Parameters.Add("@SiteId", System.Data.SqlDbType.UniqueIdentifier);
                        cmd3.Parameters["@SiteId"].Value = sSPSiteID;
                        cmd3.Parameters.Add("@ListID", System.Data.SqlDbType.UniqueIdentifier);
                        cmd3.Parameters["@ListID"].Value = sUserInfoListID;
                    }
                    #endregion

                    try
                    {
                        int newUserId = -1;
                        // A single open connection serves all three commands, which run in order:
                        // the user first, then the list item, then the count.
                        conn.Open();
                        try
                        {
                            // Any failure of proc_SecAddUser, including a negative or non-int
                            // @UserIdOut, is replaced by one generic exception, and the original
                            // error detail is dropped.
                            cmd.ExecuteNonQuery();
                            newUserId = (int)param2.Value;
                            if (newUserId < 0)
                            {
                                throw new System.Exception();
                            }
                        }
                        catch (System.Exception)
                        {
                            throw new System.Exception("Failed to add user to UserInfo table");
                        }

                        //Finish our user If this was successfull, add to UserInformationlist
                        cmd2.Parameters.Add("tp_ID", System.Data.SqlDbType.Int);
                        // tp_ID is only known after proc_SecAddUser returns, which is why it is
                        // added at this point. It makes the list item id equal to the user id.
                        cmd2.Parameters["tp_ID"].Value = newUserId;
                        try
                        {
                            // If the insert fails for any reason, for example because an item with
                            // this id already exists, the code falls back to updating that item.
                            cmd2.ExecuteNonQuery();
                        }
                        catch
                        {
                            //Sometimes you have to update and not add
                            try
                            {
                                // The update procedure does not get tp_ID or AddNameSpace, and it
                                // addresses the existing row through ItemId. For example, user id
                                // 15 updates list item 15.
                                cmd2.CommandText = "proc_UpdateListItem";
                                cmd2.Parameters.Remove(cmd2.Parameters["tp_ID"]);
                                cmd2.Parameters.Remove(cmd2.Parameters["@AddNameSpace"]);
                                cmd2.Parameters["@ItemId"].Value = newUserId;
                                cmd2.ExecuteNonQuery();
                            }
                            catch (System.Exception e)
                            {
                                // Only a failure of the fallback update reaches the caller, and
                                // the update's message is passed along.
                                throw new System.Exception("Failed to add user to the site's UserInfo list: " + e.Message);
                            }
                        }

                        if (base.SharePointVersion.IsSharePoint2013OrLater)
                        {
                            try
                            {
                                // A failed count refresh is swallowed, so the user is still
                                // reported as added.
                                cmd3.ExecuteNonQuery();
                            }
                            catch (System.Exception)
                            {
                            }
                        }

                        // Every failure path throws, so this is the only return and the method
                        // never returns false.
                        return true;
                    }
                    finally
                    {
                        // The connection is closed whether the steps succeed or throw.
                        conn.Close();
                    }
                }
                finally
                {
                    // Each command that was created is disposed, including on the paths that
                    // throw.
                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }

                    if (cmd2 != null)
                    {
                        cmd2.Dispose();
                    }

                    if (cmd3 != null)
                    {
                        cmd3.Dispose();
                    }
                }
            }
        }
    }
}
