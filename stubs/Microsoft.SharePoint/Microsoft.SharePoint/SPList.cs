// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    /// <summary>A list: its settings as stored values, its items (folders included) kept in memory, its folder tree
    /// under RootFolder.</summary>
    public partial class SPList : ISecurableObject
    {
        public SPList(string title) { Title = title; ContentTypes = new SPContentTypeCollection(this); Fields = new SPFieldCollection(this); }

        public string Title { get; set; }

        /// <summary>Commits the list's changes; this in-memory list holds them at once.</summary>
        public void Update() { }
        public SPContentTypeCollection ContentTypes { get; }

        // Added for the desktop framework's object-model adapter.
        public System.Guid ID { get; } = System.Guid.NewGuid();
        public SPBaseType BaseType { get; set; }
        public SPFieldCollection Fields { get; }

        private readonly List<SPListItem> m_all = new List<SPListItem>();
        private int m_lastId;

        /// <summary>The list's items, folders excepted (a snapshot).</summary>
        public SPListItemCollection Items { get { return new SPListItemCollection(this, m_all.FindAll(i => i.FileSystemObjectType != SPFileSystemObjectType.Folder)); } }

        private SPFolder m_rootFolder;
        public SPFolder RootFolder
        {
            get
            {
                if (m_rootFolder == null)
                {
                    m_rootFolder = new SPFolder(this, RootFolderUrl ?? (BaseType == SPBaseType.DocumentLibrary ? Title : "Lists/" + Title));
                    if (BaseType != SPBaseType.DocumentLibrary) m_rootFolder.SubFolders.Create("Attachments", null);
                }
                if (m_rootFolder.Parent == null && ParentWeb != null)
                    ParentWeb.Lists.AttachRootFolder(ParentWeb, m_rootFolder);
                return m_rootFolder;
            }
        }

        // Added for the content backup provider.
        /// <summary>Web-relative URL of the root folder, when given at creation.</summary>
        internal string RootFolderUrl { get; set; }

        public SPWeb ParentWeb { get; internal set; }
        public string ParentWebUrl { get { return ParentWeb == null ? null : ParentWeb.ServerRelativeUrl; } }

        private SPListTemplateType? m_baseTemplate;
        public SPListTemplateType BaseTemplate
        {
            get { return m_baseTemplate ?? (BaseType == SPBaseType.DocumentLibrary ? SPListTemplateType.DocumentLibrary : SPListTemplateType.GenericList); }
            set { m_baseTemplate = value; }
        }

        public string Description { get; set; }
        public SPAlertTemplate AlertTemplate { get; set; }
        public bool Hidden { get; set; }
        public bool AllowDeletion { get; set; } = true;
        public bool AllowEveryoneViewItems { get; set; }
        public bool AllowMultiResponses { get; set; }
        public SPBasePermissions AnonymousPermMask64 { get; set; }
        public bool ContentTypesEnabled { get; set; }
        public Guid DefaultContentApprovalWorkflowId { get; set; }
        public DefaultItemOpen DefaultItemOpen { get; set; }
        public string Direction { get; set; } = "none";
        public DraftVisibilityType DraftVersionVisibility { get; set; } = DraftVisibilityType.Reader;
        public string EmailAlias { get; set; }
        public bool EnableAssignToEmail { get; set; }
        public bool EnableAttachments { get; set; } = true;
        public bool EnableDeployingList { get; set; } = true;
        public bool EnableDeployWithDependentList { get; set; } = true;
        public bool EnableFolderCreation { get; set; }
        public bool EnableMinorVersions { get; set; }
        public bool EnableModeration { get; set; }
        public bool EnableSchemaCaching { get; set; }
        public bool EnableSyndication { get; set; } = true;
        public bool EnableVersioning { get; set; }
        public string EventSinkAssembly { get; set; }
        public string EventSinkClass { get; set; }
        public string EventSinkData { get; set; }
        public bool ForceCheckout { get; set; }
        public bool IrmEnabled { get; set; }
        public bool IrmExpire { get; set; }
        public bool IrmReject { get; set; }
        public int MajorVersionLimit { get; set; }
        public int MajorWithMinorVersionsLimit { get; set; }
        public bool MultipleDataList { get; set; }
        public bool NoCrawl { get; set; }
        public bool OnQuickLaunch { get; set; }
        public bool Ordered { get; set; }
        public int ReadSecurity { get; set; } = 1;
        public int WriteSecurity { get; set; } = 1;
        public bool RequestAccessEnabled { get; set; } = true;
        public string SendToLocationName { get; set; }
        public string SendToLocationUrl { get; set; }
        public bool ShowUser { get; set; } = true;
        public Guid TemplateFeatureId { get; set; }
        public SPEventReceiverDefinitionCollection EventReceivers { get; } = new SPEventReceiverDefinitionCollection();
        public SPWorkflowAssociationCollection WorkflowAssociations { get; } = new SPWorkflowAssociationCollection();
        private SPViewCollection m_views;
        public SPViewCollection Views { get { return m_views ?? (m_views = new SPViewCollection(this)); } }

        /// <summary>Adds the association to the list's workflow associations and returns it.</summary>
        public SPWorkflowAssociation AddWorkflowAssociation(SPWorkflowAssociation workflowAssociation)
        {
            if (workflowAssociation.Id == Guid.Empty) workflowAssociation.Id = Guid.NewGuid();
            WorkflowAssociations.Add(workflowAssociation);
            return workflowAssociation;
        }

        /// <summary>Replaces the association with the same id.</summary>
        public void UpdateWorkflowAssociation(SPWorkflowAssociation workflowAssociation)
        {
            int index = WorkflowAssociations.FindIndex(a => a.Id == workflowAssociation.Id);
            if (index < 0) throw new ArgumentException("The workflow association does not exist in this list.");
            WorkflowAssociations[index] = workflowAssociation;
        }

        /// <summary>The list's changes; this in-memory list keeps no change log of its own.</summary>
        public SPChangeCollection GetChanges(SPChangeQuery query)
        {
            return new SPChangeCollection();
        }

        // Items and folders.
        public int ItemCount { get { return m_all.Count; } }

        /// <summary>The list's folder items (a snapshot).</summary>
        public SPListItemCollection Folders { get { return new SPListItemCollection(this, m_all.FindAll(i => i.FileSystemObjectType == SPFileSystemObjectType.Folder)); } }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = m_all.Find(i => i.ID == id);
            if (item == null)
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        public SPListItem GetItemByUniqueId(Guid uniqueId)
        {
            SPListItem item = m_all.Find(i => i.UniqueId == uniqueId);
            if (item == null)
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        /// <summary>Items of the query's folder (root folder unless set): directly in it, or with Scope="Recursive" all
        /// items below it, with Scope="RecursiveAll" folders too; filtered by the Where clause (Eq, Neq, IsNull,
        /// IsNotNull, And, Or), in ID order, paged by RowLimit and ListItemCollectionPosition.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            string scope = query.ViewAttributes ?? string.Empty;
            bool recursiveAll = scope.Contains("RecursiveAll");
            bool recursive = recursiveAll || scope.Contains("Recursive");
            SPFolder folder = query.Folder ?? RootFolder;
            XElement where = string.IsNullOrEmpty(query.Query) ? null : XElement.Parse("<Query>" + query.Query + "</Query>").Element("Where");
            int afterId = 0;
            if (query.ListItemCollectionPosition != null)
            {
                string paging = query.ListItemCollectionPosition.PagingInfo ?? string.Empty;
                int at = paging.IndexOf("p_ID=", StringComparison.Ordinal);
                if (at >= 0) int.TryParse(new string(paging.Substring(at + 5).TakeWhile(char.IsDigit).ToArray()), out afterId);
            }
            List<SPListItem> matches = m_all
                .Where(i => i.ID > afterId)
                .Where(i => recursive ? (recursiveAll || i.FileSystemObjectType != SPFileSystemObjectType.Folder) && IsBelow(i.ContainingFolder, folder) : i.ContainingFolder == folder)
                .Where(i => where == null || !where.HasElements || Matches(i, where.Elements().First()))
                .OrderBy(i => i.ID).ToList();
            var result = new SPListItemCollection(this, query.RowLimit > 0 ? matches.Take((int)query.RowLimit) : matches);
            if (query.RowLimit > 0 && matches.Count > query.RowLimit)
                result.ListItemCollectionPosition = new SPListItemCollectionPosition("Paged=TRUE&p_ID=" + result[result.Count - 1].ID);
            return result;
        }

        private bool IsBelow(SPFolder folder, SPFolder ancestor)
        {
            for (SPFolder f = folder; f != null; f = f == RootFolder ? null : f.Parent)
                if (f == ancestor) return true;
            return false;
        }

        private static bool Matches(SPListItem item, XElement condition)
        {
            string name = condition.Name.LocalName;
            if (name == "And") return condition.Elements().All(c => Matches(item, c));
            if (name == "Or") return condition.Elements().Any(c => Matches(item, c));
            XElement fieldRef = condition.Element("FieldRef");
            string field = fieldRef == null ? null : (string)fieldRef.Attribute("Name");
            string value = Convert.ToString(field == null ? null : item[field]);
            string expected = (string)condition.Element("Value");
            switch (name)
            {
                case "Eq": return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
                case "Neq": return !string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
                case "IsNull": return string.IsNullOrEmpty(value);
                case "IsNotNull": return !string.IsNullOrEmpty(value);
                default: throw new NotSupportedException("CAML operator " + name + " is not supported by this stand-in.");
            }
        }

        /// <summary>The folder with this server- or web-relative URL in the list, or null.</summary>
        internal SPFolder FindFolder(string url)
        {
            return RootFolder.Find(SPFolder.WebRelative(ParentWeb, url));
        }

        /// <summary>Gives a new item its ID and keeps it; a new folder item gets its folder.</summary>
        internal void Store(SPListItem item)
        {
            item.SetId(++m_lastId);
            if (item.FileSystemObjectType == SPFileSystemObjectType.Folder && item.Folder == null)
                item.Folder = (item.ItemFolder ?? RootFolder).SubFolders.Create(item.Name, item);
            m_all.Add(item);
            item.FlushAttachments();
        }

        /// <summary>Drops the item; for a folder item, also the items below the folder.</summary>
        internal void Remove(SPListItem item)
        {
            m_all.Remove(item);
            if (item.Folder != null)
                foreach (SPListItem below in m_all.FindAll(i => IsBelow(i.ContainingFolder, item.Folder)))
                    below.Delete();
        }

        // Security: a list shares its web's role assignments until it breaks inheritance.
        private readonly SPRoleAssignmentCollection m_roleAssignments = new SPRoleAssignmentCollection();

        public bool HasUniqueRoleAssignments { get; private set; }

        public SPRoleAssignmentCollection RoleAssignments
        {
            get { return HasUniqueRoleAssignments || ParentWeb == null ? m_roleAssignments : ParentWeb.RoleAssignments; }
        }

        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            if (HasUniqueRoleAssignments) return;
            m_roleAssignments.Clear();
            if (copyRoleAssignments && ParentWeb != null) CopyRoleAssignments(ParentWeb.RoleAssignments, m_roleAssignments);
            HasUniqueRoleAssignments = true;
        }

        public void ResetRoleInheritance()
        {
            HasUniqueRoleAssignments = false;
            m_roleAssignments.Clear();
        }

        internal static void CopyRoleAssignments(SPRoleAssignmentCollection from, SPRoleAssignmentCollection to)
        {
            foreach (SPRoleAssignment assignment in from)
            {
                var copy = new SPRoleAssignment(assignment.Member);
                copy.RoleDefinitionBindings.AddRange(assignment.RoleDefinitionBindings);
                to.Add(copy);
            }
        }
    }
}
