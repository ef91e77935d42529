/*
 * Inserts migrated workflow instances directly into a SharePoint content database and answers
 * related lookups. AddWorkflow parses the instance XML, has MapWorkflowData rewrite its ids to the
 * target item, list, web, site and author, inserts the instance through proc_AddWorkflow under a
 * new id, then patches the remaining Workflow columns and relinks task and history list rows from
 * the old instance id to the new one. Errors from those later steps are gathered and thrown
 * together; otherwise the parent association's InstanceCount is decremented and the rewritten XML
 * is returned. Other methods test document externalization per SharePoint version and list item
 * IDs.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Xml;
using System.Management.Instrumentation;
using System.Text;

using Brabefen;
using Brabefen.Connectivity.Connectors;
using Brabefen.Core;
using Brabefen.Permissions;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Adapters.DB;
using Brabefen.Utilities;
using Brabefen.Utilities.Versions;

using Brabefen.SharePoint.Adapters.Expert;

namespace Brabefen.SharePoint.Adapters.DB {
    #region class DBAdapter

    public partial class DBAdapter
        : SharePointAdapter,
        IDBWriter,
        IDBReader,
        ISharePointReader,
        IDB2013CheckOverride,
        ISharePointAdapterCommand,
        IMigrationExpertReports
    {
        /// <summary>
        /// Returns the input XML after MapWorkflowData and the instance id swap have rewritten it,
        /// so the caller sees the target's ids and the new instance Id. All steps run on one open
        /// connection in a fixed order: map ids, insert, patch columns, relink the task list,
        /// relink the history list, then adjust InstanceCount.
        /// </summary>
        public string AddWorkflow(string sListId, string sWorkflowXml)
        {
            XmlDocument workflowDoc = new XmlDocument();
            // LoadXml throws XmlException on malformed input before any connection is opened.
            workflowDoc.LoadXml(sWorkflowXml);
            XmlNode workflow = workflowDoc.DocumentElement;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                Guid newWorkflowInstanceId = Guid.Empty;
                // An ItemId of -1 marks a workflow attached to a web rather than to a list item;
                // this flag picks the queries and the GUID generation used below.
                bool isWebWorkflow = workflow.Attributes["ItemId"].Value == "-1";
                // Must run before any parameter is read: it replaces source ids in the XML with
                // target ones and adds Level, Version, RowOrdinal, HistoryListId and BaseId, which
                // the later steps read.
                MapWorkflowData(workflow, isWebWorkflow, conn);
                // Stays null when the XML has no Id attribute; the relink queries then fall back
                // to reading Id directly.
                string oldWorkflowInstanceId = null;
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandTimeout = AdapterConfigurationVariables.SQLQueryTimeoutTime;
                    cmd.Connection = conn;
                    cmd.CommandText = "proc_AddWorkflow";
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Attributes read through .Value throw NullReferenceException when missing,
                    // and new Guid throws FormatException on bad text, so a malformed XML fails
                    // here before the insert.
                    cmd.Parameters.Add("@WorkflowTemplateId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@WorkflowTemplateId"].Value = new Guid(workflow.Attributes["TemplateId"].Value);
                    // List workflow ids must survive a UTF-16 string round trip (see
                    // GenerateValidListWorkflowGuid); web workflow ids take any new GUID.
                    if (!isWebWorkflow)
                    {
                        newWorkflowInstanceId = GenerateValidListWorkflowGuid();
                    }
                    else
                    {
                        newWorkflowInstanceId = Guid.NewGuid();
                    }
                    if (workflow.Attributes["Id"] != null)
                    {
                        //backup the workflow instance Id, because it is needed for relinking the task and history lists.
                        oldWorkflowInstanceId = workflow.Attributes["Id"].Value;
                        // Writing the new id into the XML means the returned OuterXml carries the
                        // target instance id.
                        workflow.Attributes["Id"].Value = newWorkflowInstanceId.ToString();
                    }
                    cmd.Parameters.Add("@WorkflowInstanceId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@WorkflowInstanceId"].Value = newWorkflowInstanceId;
                    cmd.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@SiteId"].Value = new Guid(workflow.Attributes["SiteId"].Value);
                    cmd.Parameters.Add("@WebId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@WebId"].Value = new Guid(workflow.Attributes["WebId"].Value);
                    cmd.Parameters.Add("@ListId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@ListId"].Value = new Guid(workflow.Attributes["ListId"].Value);
                    cmd.Parameters.Add("@ItemId", SqlDbType.Int);
                    // For a list workflow ItemId, Level, Version and RowOrdinal come from the
                    // target item's latest row via MapWorkflowData; for a web workflow
                    // MapWorkflowData sets ItemId to -1 and the other three to 0.
                    cmd.Parameters["@ItemId"].Value = Convert.ToInt32(workflow.Attributes["ItemId"].Value);
                    cmd.Parameters.Add("@Level", SqlDbType.TinyInt);
                    cmd.Parameters["@Level"].Value = Convert.ToByte(workflow.Attributes["Level"].Value);
                    cmd.Parameters.Add("@Version", SqlDbType.Int);
                    cmd.Parameters["@Version"].Value = Convert.ToInt32(workflow.Attributes["Version"].Value);
                    cmd.Parameters.Add("@TaskListId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@TaskListId"].Value = new Guid(workflow.Attributes["TaskListId"].Value);
                    cmd.Parameters.Add("@AdminTaskListId", SqlDbType.UniqueIdentifier);
                    // Admin task list, processing id and instance data are left empty for the
                    // insert; instance data is written by the Workflow update further down.
                    cmd.Parameters["@AdminTaskListId"].Value = DBNull.Value;
                    cmd.Parameters.Add("@Author", SqlDbType.Int);
                    int authorId = 0;
                    // An Author that is not an integer falls back to the fixed id 1073741823; this
                    // happens when MapWorkflowData found no target row and left the source login,
                    // or found no UserInfo match and left an empty string.
                    if (Int32.TryParse(workflow.Attributes["Author"].Value, out authorId))
                    {
                        cmd.Parameters["@Author"].Value = authorId;
                    }
                    else
                    {
                        cmd.Parameters["@Author"].Value = 1073741823;
                    }
                    cmd.Parameters.Add("@ProcessingId", SqlDbType.UniqueIdentifier);
                    cmd.Parameters["@ProcessingId"].Value = DBNull.Value;
                    cmd.Parameters.Add("@InstanceData", SqlDbType.Image);
                    cmd.Parameters["@InstanceData"].Value = DBNull.Value;
                    cmd.Parameters.Add("@InstanceDataSize", SqlDbType.Int);
                    cmd.Parameters["@InstanceDataSize"].Value = 0;
                    cmd.Parameters.Add("@Modifications", SqlDbType.NText);
                    cmd.Parameters["@Modifications"].Value = "";
                    cmd.Parameters.Add("@StatusFieldOrdinal", SqlDbType.Int);
                    // RowOrdinal was appended by MapWorkflowData; StatusColumnName is optional and
                    // becomes NULL when absent.
                    cmd.Parameters["@StatusFieldOrdinal"].Value = Convert.ToInt32(workflow.Attributes["RowOrdinal"].Value);
                    cmd.Parameters.Add("@StatusField", SqlDbType.NVarChar, 64);
                    cmd.Parameters["@StatusField"].Value = (workflow.Attributes["StatusColumnName"] != null) ? (object)workflow.Attributes["StatusColumnName"].Value : DBNull.Value;

                    #region SharePoint 2013
                    // The @CorrelationId parameter is added only for 2013 or later targets; older
                    // targets call the procedure without it.
                    if (this.SharePointVersion.IsSharePoint2013OrLater)
                    {
                        cmd.Parameters.Add("@CorrelationId", SqlDbType.UniqueIdentifier);
                        cmd.Parameters["@CorrelationId"].Value = DBNull.Value;
                    }
                    #endregion

                    // A procedure failure is rethrown with its message prefixed and the original
                    // kept as InnerException; none of the follow-up steps run.
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(string.Format("The proc_AddWorkflow stored procedure failed to add the workflow instance to the database: {0}", ex.Message), ex);
                    }
                }
                {
                    /* Manually update the Workflow Instance Table fields that the AddWorkflow proc could not deal with
                     * Fields that need manual updating:
                     *		Modified
                     *		Created
                     *		InternalState
                     *		LockMachinePID
                     *		InstanceDataVersion
                     *		InstanceDataSize
                     *		InstanceData
                     *		StatusVersion
                     *		Status1
                     *		Status2
                     *		Status3
                     *		Status4
                     *		Status5
                     *		Status6
                     *		Status7
                     *		Status8
                     *		Status9
                     *		Status10
                     *		TextStatus1
                     *		TextStatus2
                     *		TextStatus3
                     *		TextStatus4
                     *		TextStatus5
                     */
                    string updateWorkflowString = "";
                    // Each of the three follow-up steps has its own try so a failure in one still
                    // lets the others run; their messages are gathered in updateWorkflowString and
                    // thrown together afterwards.
                    try
                    {
                        // Matches on the new instance id, so it touches only the row
                        // proc_AddWorkflow just inserted.
                        string sqlWorkflowInstance = "Update Workflow\nSet Modified = @Modified, Created = @Created, InternalState = @InternalState, LockMachinePID = @LockMachinePID, InstanceDataVersion = @InstanceDataVersion, InstanceDataSize = @InstanceDataSize, InstanceData = @InstanceData, StatusVersion = @StatusVersion, Status1 = @Status1,Status2 = @Status2,Status3 = @Status3,Status4 = @Status4,Status5 = @Status5,Status6 = @Status6,Status7 = @Status7,Status8 = @Status8,Status9 = @Status9,Status10 = @Status10,TextStatus1 = @TextStatus1,TextStatus2 = @TextStatus2,TextStatus3 = @TextStatus3,TextStatus4 = @TextStatus4,TextStatus5 = @TextStatus5\nWhere Id=@WorkflowInstanceId \n";
                        using (SqlCommand executeCmd = GetSqlCommand(sqlWorkflowInstance, conn))
                        {
                            // Dates are parsed as UTC by Utils.ParseDateAsUtc; the other values
                            // are passed as strings and left to SQL Server to convert to the
                            // column types.
                            executeCmd.Parameters.Add(new SqlParameter("Modified", Utils.ParseDateAsUtc(workflow.Attributes["Modified"].Value)));
                            executeCmd.Parameters.Add(new SqlParameter("Created", Utils.ParseDateAsUtc(workflow.Attributes["Created"].Value)));
                            executeCmd.Parameters.Add(new SqlParameter("InternalState", workflow.Attributes["InternalState"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("LockMachinePID", workflow.Attributes["LockMachinePID"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("InstanceDataVersion", workflow.Attributes["InstanceDataVersion"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("InstanceDataSize", workflow.Attributes["InstanceDataSize"].Value));
                            byte[] instanceData = null;
                            // InstanceData is Base64 in the XML; when absent the column is set to
                            // NULL, and invalid Base64 throws FormatException, which is recorded
                            // like any other failure of this update.
                            if (workflow.Attributes["InstanceData"] != null)
                            {
                                instanceData = Convert.FromBase64String(workflow.Attributes["InstanceData"].Value);
                            }
                            executeCmd.Parameters.Add("InstanceData", SqlDbType.VarBinary).Value = (object)instanceData ?? DBNull.Value;
                            executeCmd.Parameters.Add(new SqlParameter("StatusVersion", workflow.Attributes["StatusVersion"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("Status1", workflow.Attributes["Status1"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("Status2", workflow.Attributes["Status2"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("Status3", workflow.Attributes["Status3"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("Status4", workflow.Attributes["Status4"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("Status5", workflow.Attributes["Status5"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("Status6", workflow.Attributes["Status6"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("Status7", workflow.Attributes["Status7"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("Status8", workflow.Attributes["Status8"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("Status9", workflow.Attributes["Status9"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("Status10", workflow.Attributes["Status10"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("TextStatus1", workflow.Attributes["TextStatus1"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("TextStatus2", workflow.Attributes["TextStatus2"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("TextStatus3", workflow.Attributes["TextStatus3"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("TextStatus4", workflow.Attributes["TextStatus4"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("TextStatus5", workflow.Attributes["TextStatus5"].Value));
                            executeCmd.Parameters.Add(new SqlParameter("WorkflowInstanceId", newWorkflowInstanceId));
                            executeCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception exception)
                    {
                        updateWorkflowString += "\nException thrown by workflow instance metadata update: " + exception.Message;
                    }

                    // Task list relinking runs only when the XML names a backup column; task rows
                    // whose value in that column equals the old instance id get the new one in
                    // tp_WorkflowInstanceID.
                    if (workflow.Attributes["TaskListWorkflowInstanceIDBackupColumn"] != null && !string.IsNullOrEmpty(workflow.Attributes["TaskListWorkflowInstanceIDBackupColumn"].Value))
                        try
                        {
                            string sqlTaskListRowString = null;
                            // The column name is bracket-quoted because it is inserted into the
                            // SQL text rather than passed as a parameter.
                            string backupColumn = QuoteWorkflowColumnName(workflow.Attributes["TaskListWorkflowInstanceIDBackupColumn"].Value);
                            // For a list workflow, uniqueidentifier1 on each matched task row is
                            // also set to the target list id; web workflow tasks keep that column
                            // unchanged.
                            if (isWebWorkflow)
                            {
                                sqlTaskListRowString = "Update AllUserData\nSet tp_WorkflowInstanceID = @WorkflowInstanceId Where tp_ListId=@TaskListId AND " + backupColumn + " = @OldWorkflowInstanceId\n";

                            }
                            else
                            {
                                sqlTaskListRowString = "Update AllUserData\nSet tp_WorkflowInstanceID = @WorkflowInstanceId, uniqueidentifier1  = @ListId\n Where tp_ListId=@TaskListId AND " + backupColumn + " = @OldWorkflowInstanceId\n";

                            }
                            using (SqlCommand executeCmd = GetSqlCommand(sqlTaskListRowString, conn))
                            {
                                if (!isWebWorkflow)
                                {
                                    // GUIDs are passed as text wrapped in braces, which SQL Server
                                    // converts when comparing or storing them in uniqueidentifier
                                    // columns.
                                    executeCmd.Parameters.Add(new SqlParameter("ListId", "{" + workflow.Attributes["ListId"].Value + "}"));
                                }
                                executeCmd.Parameters.Add(new SqlParameter("WorkflowInstanceId", "{" + newWorkflowInstanceId.ToString() + "}"));
                                executeCmd.Parameters.Add(new SqlParameter("TaskListId", "{" + workflow.Attributes["TaskListId"].Value + "}"));
                                // Uses the saved old id; when the XML had no Id, reading Id here
                                // throws and the failure is recorded by the catch below.
                                executeCmd.Parameters.Add(new SqlParameter("OldWorkflowInstanceId", "{" + (oldWorkflowInstanceId != null ? oldWorkflowInstanceId : workflow.Attributes["Id"].Value) + "}"));
                                executeCmd.ExecuteNonQuery();
                            }
                        }
                        catch (Exception exception)
                        {
                            updateWorkflowString += "\nException thrown by task list linking: " + exception.Message;
                            updateWorkflowString += "\nEXCEPTION DETAILS: \n";
                            updateWorkflowString = updateWorkflowString + "\n Task list workflow instance ID backup column name: " + workflow.Attributes["TaskListWorkflowInstanceIDBackupColumn"].Value;
                            updateWorkflowString = updateWorkflowString + "\n New WorkflowInstanceId string value: " + newWorkflowInstanceId.ToString();
                            updateWorkflowString = updateWorkflowString + "\n New ListId string value: " + workflow.Attributes["ListId"].Value;
                            updateWorkflowString = updateWorkflowString + "\n New TaskListId string value: " + workflow.Attributes["TaskListId"].Value;
                            updateWorkflowString = updateWorkflowString + "\n Old WorkflowInstanceId string value: " + workflow.Attributes["Id"].Value;
                        }
                    try
                    {
                        // History list rows hold workflow ids as text in nvarchar3 to nvarchar6;
                        // rows whose nvarchar3 equals the brace-wrapped old instance id get the
                        // new instance id, association id (TemplateId), base id and list id. The
                        // match is a text comparison, so only rows storing the id in that brace
                        // form are relinked.
                        string sqlLibraryRowString = "Update AllUserData\nSet nvarchar3  = @WorkflowInstanceId, nvarchar4  = @WorkflowAssociationId, nvarchar5  = @WorkflowBaseId, nvarchar6  = @ListId\nWhere tp_ListId=@HistoryListId AND nvarchar3=@OldWorkflowInstanceId\n";
                        using (SqlCommand executeCmd = GetSqlCommand(sqlLibraryRowString, conn))
                        {
                            executeCmd.Parameters.Add(new SqlParameter("WorkflowInstanceId", "{" + newWorkflowInstanceId.ToString() + "}"));
                            executeCmd.Parameters.Add(new SqlParameter("WorkflowAssociationId", "{" + workflow.Attributes["TemplateId"].Value + "}"));
                            // BaseId and HistoryListId exist only if MapWorkflowData found the
                            // association or the input carried them; otherwise reading them throws
                            // and the failure is recorded.
                            executeCmd.Parameters.Add(new SqlParameter("WorkflowBaseId", "{" + workflow.Attributes["BaseId"].Value + "}"));
                            executeCmd.Parameters.Add(new SqlParameter("ListId", "{" + workflow.Attributes["ListId"].Value + "}"));
                            executeCmd.Parameters.Add(new SqlParameter("HistoryListId", "{" + workflow.Attributes["HistoryListId"].Value + "}"));
                            executeCmd.Parameters.Add(new SqlParameter("OldWorkflowInstanceId", "{" + (oldWorkflowInstanceId != null ? oldWorkflowInstanceId : workflow.Attributes["Id"].Value) + "}"));
                            executeCmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception exception)
                    {
                        updateWorkflowString += "\nException thrown by history list linking: " + exception.Message;
                        updateWorkflowString += "\nEXCEPTION DETAILS: \n";
                        updateWorkflowString = updateWorkflowString + "\n New WorkflowInstanceId string value: " + newWorkflowInstanceId.ToString();
                        updateWorkflowString = updateWorkflowString + "\n New WorkflowAssociationId string value: " + workflow.Attributes["TemplateId"].Value;
                        updateWorkflowString = updateWorkflowString + "\n New WorkflowAssociation base ID string value: " + workflow.Attributes["BaseId"].Value;
                        updateWorkflowString = updateWorkflowString + "\n New ListId string value: " + workflow.Attributes["ListId"].Value;
                        updateWorkflowString = updateWorkflowString + "\n New HistoryListId string value: " + workflow.Attributes["HistoryListId"].Value;
                        updateWorkflowString = updateWorkflowString + "\n Old WorkflowInstanceId string value: " + workflow.Attributes["Id"].Value;
                    }
                    // By this point the instance row from proc_AddWorkflow already exists; the
                    // thrown exception reports the failed steps but does not remove that row.
                    if (!string.IsNullOrEmpty(updateWorkflowString))
                        throw new Exception(updateWorkflowString);

                    // An empty ParentAssociationId skips the count update.
                    string parentAssociationId = workflow.GetAttributeValueAsString("ParentAssociationId");

                    // update the "InstanceCount" value in the WorkflowAssociation table on DB level
                    if (!string.IsNullOrEmpty(parentAssociationId))
                    {
                        // Runs on the same open connection; any failure inside is swallowed, so it
                        // never makes AddWorkflow fail.
                        UpdateWorkflowInstanceCount(parentAssociationId, workflow.GetAttributeValueAsString("SiteId"), workflow.OuterXml, conn);
                    }
                }
            }
            // Returns the XML with the target ids, the new Id and the attributes MapWorkflowData
            // appended.
            return workflow.OuterXml;
        }

        // update the "InstanceCount" value in the WorkflowAssociation table on DB level
        public void UpdateWorkflowInstanceCount(string parentAssociationId, string siteId, string workflowXml, SqlConnection conn)
        {
            // Decrements InstanceCount by one on the association row matching both id and site,
            // e.g. 5 becomes 4; a missing row changes nothing, and every exception is ignored.
            try
            {
                string sqlParentAssociationUpdate = "UPDATE WorkflowAssociation SET [InstanceCount] = ([InstanceCount] - 1) where [Id] = @ParentAssociationId AND [SiteId] = @SiteId ";
                using (SqlCommand cmd = GetSqlCommand(sqlParentAssociationUpdate, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("ParentAssociationId ", parentAssociationId));
                    cmd.Parameters.Add(new SqlParameter("SiteId ", siteId));
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Looks up the target rows matching the workflow's item GUID (list workflow) or web id
        /// (web workflow), plus the author's UserInfo id by login, and rewrites the workflow node
        /// and its Event nodes in place with target ids. It then reads the association's
        /// HistoryListId and BaseId. Callers see its effect only through the XML node.
        /// </summary>
        private void MapWorkflowData(XmlNode ndWorkflow, bool bIsWebWorkflow, SqlConnection conn)
        {
            DataTable dtWorkflowData = new DataTable("WorkflowData");
            string sqlString = null;
            if (bIsWebWorkflow)
            {
                // The web query returns at most one row per web id; UserId is NULL when no
                // UserInfo row in that site has the Author login.
                sqlString = "select Id as tp_WebId, SiteId as tp_SiteId, (select tp_ID from UserInfo u where u.tp_Login = @Author AND u.tp_SiteId = w.SiteId) as UserId from Webs w where Id = @WebId";
            }
            else
            {
                // An item GUID can have several rows, one per version; ordering by tp_Version
                // descending puts the latest version in Rows[0], which all later reads use.
                sqlString = "select tp_ID, tp_ListId, tp_SiteId,(Select tp_WebId from AllLists l where l.tp_ID = u.tp_ListId) as tp_WebId, tp_Level, tp_Version, tp_RowOrdinal, (select tp_ID from UserInfo i where i.tp_Login = @Author AND i.tp_SiteId = u.tp_SiteId) as UserId from AllUserData u where tp_GUID = @ItemGUID order by tp_Version desc";
            }
            using (SqlCommand cmd = GetSqlCommand(sqlString, conn))
            {
                cmd.Parameters.Add(new SqlParameter("Author", ndWorkflow.Attributes["Author"].Value));
                if (bIsWebWorkflow)
                {
                    cmd.Parameters.Add(new SqlParameter("WebId", ndWorkflow.Attributes["WebId"].Value));
                }
                else
                {
                    cmd.Parameters.Add(new SqlParameter("ItemGUID", ndWorkflow.Attributes["ItemGUID"].Value));
                }
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    da.Fill(dtWorkflowData);
                }
            }

            // If no target row is found, the workflow node and its events keep their source
            // values.
            if (dtWorkflowData.Rows.Count != 0)
            {
                XmlNodeList nlEvents = ndWorkflow.SelectNodes(".//Event");
                foreach (XmlNode ndEvent in nlEvents)
                {
                    // An event whose ContextObjectId, or when that is absent its
                    // ContextCollectionId, equals the workflow's item GUID takes the item's target
                    // tp_ID; any other event gets its own lookup below.
                    if ((ndEvent.Attributes["ContextObjectId"] != null && ndEvent.Attributes["ContextObjectId"].Value == ndWorkflow.Attributes["ItemGUID"].Value) ||
                        (ndEvent.Attributes["ContextObjectId"] == null && (ndEvent.Attributes["ContextCollectionId"] != null && ndEvent.Attributes["ContextCollectionId"].Value == ndWorkflow.Attributes["ItemGUID"].Value)))
                    {
                        ndEvent.Attributes["ItemId"].Value = dtWorkflowData.Rows[0]["tp_ID"].ToString();
                    }
                    else
                    {
                        DataTable dtItemID = new DataTable("ItemID");
                        // Other events are resolved by their own GUID, ContextObjectId first and
                        // ContextCollectionId otherwise, against all list item rows; if none is
                        // found the event keeps its source ItemId.
                        string sqlItemString = sqlString = "select tp_ID from alluserdata where tp_GUID = @ItemGUID";
                        using (SqlCommand cmd = GetSqlCommand(sqlString, conn))
                        {
                            if (ndEvent.Attributes["ContextObjectId"] != null)
                            {
                                cmd.Parameters.Add("@ItemGUID", SqlDbType.UniqueIdentifier);
                                cmd.Parameters["@ItemGUID"].Value = new Guid(ndEvent.Attributes["ContextObjectId"].Value);
                            }
                            else
                            {
                                cmd.Parameters.Add("@ItemGUID", SqlDbType.UniqueIdentifier);
                                cmd.Parameters["@ItemGUID"].Value = new Guid(ndEvent.Attributes["ContextCollectionId"].Value);
                            }
                            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                            {
                                da.Fill(dtItemID);
                            }
                        }
                        if (dtItemID.Rows.Count > 0)
                        {
                            ndEvent.Attributes["ItemId"].Value = dtItemID.Rows[0]["tp_ID"].ToString();
                        }
                    }
                    // HostId is compared with the workflow's ListId before that attribute is
                    // overwritten below, so this sees the source list id; a match is replaced with
                    // the target web id for web workflows or the target list id for list
                    // workflows.
                    if (ndEvent.Attributes["HostId"].Value == ndWorkflow.Attributes["ListId"].Value)
                    {
                        ndEvent.Attributes["HostId"].Value = dtWorkflowData.Rows[0][bIsWebWorkflow ? "tp_WebId" : "tp_ListId"].ToString();
                    }
                    // Every event gets the target site and web ids whether or not its item was
                    // resolved.
                    ndEvent.Attributes["SiteId"].Value = dtWorkflowData.Rows[0]["tp_SiteId"].ToString();
                    ndEvent.Attributes["WebId"].Value = dtWorkflowData.Rows[0]["tp_WebId"].ToString();
                }
                // Web workflows keep ItemId -1 and take the web id as ListId, with Level, Version
                // and RowOrdinal fixed at 0; list workflows take all of these from the latest
                // version row. Attributes.Append removes an existing attribute of the same name,
                // so these replace values already in the XML.
                if (bIsWebWorkflow)
                {
                    ndWorkflow.Attributes["ItemId"].Value = "-1";
                    ndWorkflow.Attributes["ListId"].Value = dtWorkflowData.Rows[0]["tp_WebId"].ToString();
                    XmlAttribute ndLevel = ndWorkflow.OwnerDocument.CreateAttribute("Level");
                    ndLevel.Value = "0";
                    XmlAttribute ndVersion = ndWorkflow.OwnerDocument.CreateAttribute("Version");
                    ndVersion.Value = "0";
                    XmlAttribute ndRowOrdinal = ndWorkflow.OwnerDocument.CreateAttribute("RowOrdinal");
                    ndRowOrdinal.Value = "0";
                    ndWorkflow.Attributes.Append(ndLevel);
                    ndWorkflow.Attributes.Append(ndVersion);
                    ndWorkflow.Attributes.Append(ndRowOrdinal);
                }
                else
                {
                    ndWorkflow.Attributes["ItemId"].Value = dtWorkflowData.Rows[0]["tp_ID"].ToString();
                    ndWorkflow.Attributes["ListId"].Value = dtWorkflowData.Rows[0]["tp_ListId"].ToString();
                    XmlAttribute ndLevel = ndWorkflow.OwnerDocument.CreateAttribute("Level");
                    ndLevel.Value = dtWorkflowData.Rows[0]["tp_Level"].ToString();
                    XmlAttribute ndVersion = ndWorkflow.OwnerDocument.CreateAttribute("Version");
                    ndVersion.Value = dtWorkflowData.Rows[0]["tp_Version"].ToString();
                    XmlAttribute ndRowOrdinal = ndWorkflow.OwnerDocument.CreateAttribute("RowOrdinal");
                    ndRowOrdinal.Value = dtWorkflowData.Rows[0]["tp_RowOrdinal"].ToString();
                    ndWorkflow.Attributes.Append(ndLevel);
                    ndWorkflow.Attributes.Append(ndVersion);
                    ndWorkflow.Attributes.Append(ndRowOrdinal);
                }
                ndWorkflow.Attributes["SiteId"].Value = dtWorkflowData.Rows[0]["tp_SiteId"].ToString();
                ndWorkflow.Attributes["WebId"].Value = dtWorkflowData.Rows[0]["tp_WebId"].ToString();
                // Author becomes the target user id as text, or an empty string when UserId is
                // NULL, which AddWorkflow then replaces with its fallback id.
                ndWorkflow.Attributes["Author"].Value = dtWorkflowData.Rows[0]["UserId"].ToString();
            }

            // Get the WorkflowAssociation data for the workflow
            {
                DataTable dtWorkflowAssocData = new DataTable("WorkflowData");
                // The association lookup runs even when no item or web row was found.
                sqlString = "select HistoryListId, BaseId from WorkflowAssociation where Id =@TemplateId";
                using (SqlCommand cmd = GetSqlCommand(sqlString, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("TemplateId", ndWorkflow.Attributes["TemplateId"].Value));
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dtWorkflowAssocData);
                    }
                }
                // Without a matching association this method adds no HistoryListId or BaseId, and
                // the history list relink in AddWorkflow depends on them.
                if (dtWorkflowAssocData.Rows.Count > 0)
                {
                    XmlAttribute ndHistoryListId = ndWorkflow.OwnerDocument.CreateAttribute("HistoryListId");
                    XmlAttribute ndBaseId = ndWorkflow.OwnerDocument.CreateAttribute("BaseId");

                    // HistoryListId is read as a byte array and turned into a Guid from those
                    // bytes; BaseId is converted with ToString.
                    ndHistoryListId.Value = new Guid((byte[])dtWorkflowAssocData.Rows[0]["HistoryListId"]).ToString();
                    ndBaseId.Value = dtWorkflowAssocData.Rows[0]["BaseId"].ToString();

                    ndWorkflow.Attributes.Append(ndHistoryListId);
                    ndWorkflow.Attributes.Append(ndBaseId);
                }
            }
        }

        /// <summary>
        /// Wraps a name in T-SQL brackets, doubling any closing bracket so it cannot end the
        /// identifier early: Status]X becomes [Status]]X].
        /// </summary>
        private static string QuoteWorkflowColumnName(string columnName)
        {
            return "[" + columnName.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Draws new GUIDs until one whose 16 bytes decode as UTF-16 text and re-encode to the same
        /// bytes. UnicodeEncoding's default decoder replaces unpaired surrogates with U+FFFD, so
        /// such a GUID comes back different and the loop tries again. Exceptions in an attempt are
        /// ignored and the loop simply retries.
        /// </summary>
        private Guid GenerateValidListWorkflowGuid()
        {
            Guid guid = Guid.Empty;
            Guid result = Guid.Empty;
            string s = null;
            do
            {
                try
                {
                    guid = Guid.NewGuid();
                    byte[] bytes = guid.ToByteArray();
                    UnicodeEncoding encoding1 = new UnicodeEncoding();
                    s = encoding1.GetString(bytes);
                    UnicodeEncoding encoding = new UnicodeEncoding();
                    result = new Guid(encoding.GetBytes(s));
                }
                catch { }
            } while (result != guid);
            return result;
        }

        /// <summary>
        /// Reads the DocFlags of one UI version of a document and lets
        /// ExternalizationUtils.IsExternalized judge the first row; 2003 targets and versions with
        /// no row return false. It opens its own connection rather than sharing one.
        /// </summary>
        private bool DocumentVersionIsExternalized(string sDocId, int iVersion)
        {
            if (this.SharePointVersion.IsSharePoint2003)
                return false;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                DataTable dt = new DataTable("Externalization");
                string sqlString;
                // Table and column names differ by version: 2013 and later read AllDocVersions
                // only, 2010 also picks RbsId from the AllDocStreams row with the same internal
                // version, and earlier versions use DocVersions.Version. The version number is
                // written into the SQL text as a quoted integer, so 3 becomes '3'.
                if (this.SharePointVersion.IsSharePoint2013OrLater)
                {
                    sqlString =
                        "Select DocFlags as _DocFlags \n" +
                        "From AllDocVersions v with (nolock) \n" +
                        "Where v.ID = @DocId And v.UIVersion='" + iVersion.ToString() + "'";

                }
                else if (this.SharePointVersion.IsSharePoint2010OrLater)
                {
                    sqlString =
                        "Select DocFlags as _DocFlags, " +
                        "(Select RbsId from AllDocStreams s with (nolock) where s.Id=v.Id and v.InternalVersion=s.InternalVersion) as RbsId \n" +
                        "From AllDocVersions v with (nolock) \n" +
                        "Where v.ID = @DocId And v.UIVersion='" + iVersion.ToString() + "'";
                }
                else
                {
                    sqlString =
                        "Select DocFlags as _DocFlags \n" +
                        "From DocVersions with (nolock) \n" +
                        "Where ID = @DocId And Version='" + iVersion.ToString() + "'";
                }
                using (SqlCommand cmd = GetSqlCommand(sqlString, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("DocId", sDocId));
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                }
                if (dt.Rows.Count == 0)
                    return false;
                return ExternalizationUtils.IsExternalized(dt.Rows[0]);
            }
        }

        /// <summary>
        /// Same pattern for the document at a given level: reads DocFlags, plus RbsId on 2010 and
        /// later, from the document joined to its stream rows, and judges the first row. 2003
        /// targets and documents with no row return false.
        /// </summary>
        private bool DocumentIsExternalized(string sDocId, int iLevel)
        {
            if (this.SharePointVersion.IsSharePoint2003)
                return false;
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                DataTable dt = new DataTable("Externalization");
                string sqlString;
                // 2013 and later join DocStreams by DocId; 2010 joins AllDocStreams on id and
                // internal version; earlier versions join on id and filter the level on the stream
                // table.
                if (this.SharePointVersion.IsSharePoint2013OrLater)
                {
                    sqlString =
                        "Select d.DocFlags as _DocFlags, s.RbsId \n" +
                        "From DocStreams s with (nolock) join AllDocs d with (nolock) on s.DocId=d.Id   \n" +
                        "Where d.ID=@DocId and d.Level='" + iLevel + "'";
                }
                else if (this.SharePointVersion.IsSharePoint2010OrLater)
                {
                    sqlString =
                        "Select d.DocFlags as _DocFlags, s.RbsId \n" +
                        "From AllDocStreams s with (nolock) join AllDocs d with (nolock) on s.InternalVersion=d.InternalVersion and s.Id=d.Id  \n" +
                        "Where d.ID=@DocId and d.Level='" + iLevel + "'";
                }
                else
                {
                    sqlString =
                        "Select d.DocFlags as _DocFlags \n" +
                        "From AllDocStreams s with (nolock) join AllDocs d with (nolock) on s.Id=d.Id \n" +
                        "Where d.ID=@DocId and s.Level='" + iLevel + "'";
                }
                using (SqlCommand cmd = GetSqlCommand(sqlString, conn))
                {

                    cmd.Parameters.Add(new SqlParameter("DocId", sDocId));
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dt);

                    }
                }
                // With several stream rows only the first is examined; the SQL has no ORDER BY, so
                // the server decides which row comes first.
                if (dt.Rows.Count == 0)
                    return false;
                return ExternalizationUtils.IsExternalized(dt.Rows[0]);
            }
        }

        /// <summary>
        /// Builds the item query with BuildListItemsQuery for the list, folder, recursion flag and
        /// item type filter, runs it, and joins the ID column of every returned row with commas, so
        /// IDs 4, 9 and 15 give "4,9,15". Returns null, not an empty string, when no rows come
        /// back.
        /// </summary>
        public string GetListItemIDs(string sListID, string sParentFolder, bool bRecursive, ListItemQueryType itemTypes)
        {
            Dictionary<string, string> paramTypeDict;
            List<string> nestedAttributes;
            Dictionary<String, String> queryParams;
            string sql = this.BuildListItemsQuery(sListID, null, null, sParentFolder, ListType.None, bRecursive, itemTypes, out paramTypeDict, out nestedAttributes, out queryParams, null);
            DataTable dtListItems = new DataTable("ListItemIDs");
            using (SqlConnection objConn = new SqlConnection(ConnectionString))
            {
                using (SqlCommand cmd = GetSqlCommand(sql, objConn))
                {
                    // The connection is opened after the command is built but before Fill;
                    // SqlDataAdapter leaves an already open connection open, and the using blocks
                    // close it.
                    objConn.Open();
                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dtListItems);
                    }
                }
            }
            if (dtListItems.Rows.Count == 0)
                return null;
            StringBuilder sb = new StringBuilder(1024);
            foreach (DataRow row in dtListItems.Rows)
            {
                if (sb.Length > 0)
                {
                    sb.Append(",");
                }
                // Each ID is appended in its string form; a DBNull value becomes an empty entry
                // between commas.
                sb.Append(row["ID"]);
            }
            return sb.ToString();
        }

    }

    #endregion
}
