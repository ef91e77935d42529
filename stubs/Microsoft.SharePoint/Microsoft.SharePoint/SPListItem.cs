// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>A list item: field values by internal name. Setting a field the list lacks throws, as SharePoint does;
    /// Update stores a new item in its list.</summary>
    public partial class SPListItem : SPItem, ISecurableObject
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private int m_id;
        private readonly string m_leafName;
        private SPAttachmentCollection m_attachments;
        private readonly SPModerationInformation m_moderation = new SPModerationInformation();
        private readonly SPRoleAssignmentCollection m_roleAssignments = new SPRoleAssignmentCollection();

        internal SPListItem(SPList list)
        {
            ParentList = list;
        }

        /// <summary>A new item of the given kind in a folder of the list (null: its root folder).</summary>
        internal SPListItem(SPList list, SPFolder folder, SPFileSystemObjectType type, string leafName) : this(list)
        {
            ItemFolder = folder;
            FileSystemObjectType = type;
            m_leafName = leafName;
        }

        public SPList ParentList { get; private set; }
        public override int ID { get { return m_id; } }
        internal void SetId(int id) { m_id = id; }
        public SPFile File { get; internal set; }

        /// <summary>The folder of a folder item; null for other items.</summary>
        public SPFolder Folder { get; internal set; }

        /// <summary>The folder a new item was added in (the list's root folder unless set).</summary>
        internal SPFolder ItemFolder { get; set; }

        /// <summary>The folder that holds the item, its file or its folder.</summary>
        internal SPFolder ContainingFolder
        {
            get
            {
                if (File != null) return File.ParentFolder;
                if (Folder != null) return Folder.Parent;
                return ItemFolder ?? ParentList.RootFolder;
            }
        }

        public Guid UniqueId { get; internal set; } = Guid.NewGuid();
        public SPFileSystemObjectType FileSystemObjectType { get; internal set; } = SPFileSystemObjectType.File;
        public Hashtable Properties { get; } = new Hashtable();
        public override SPFieldCollection Fields { get { return ParentList.Fields; } }
        public Microsoft.SharePoint.Workflow.SPWorkflowCollection Workflows { get { return Microsoft.SharePoint.Workflow.SPWorkflowCollection.Of(this); } }

        public string Name
        {
            get
            {
                if (File != null) return File.Name;
                if (Folder != null) return Folder.Name;
                return m_leafName ?? Convert.ToString(this["Title"]);
            }
        }

        /// <summary>The title, or the file name without its extension.</summary>
        public string DisplayName
        {
            get
            {
                string title = Convert.ToString(this["Title"]);
                if (!string.IsNullOrEmpty(title)) return title;
                return File != null ? System.IO.Path.GetFileNameWithoutExtension(File.Name) : Name;
            }
        }

        /// <summary>Web-relative: the file's or folder's URL, else "&lt;folder&gt;/&lt;ID&gt;_.000".</summary>
        public string Url
        {
            get
            {
                if (File != null) return File.Url;
                if (Folder != null) return Folder.Url;
                SPFolder folder = ItemFolder ?? ParentList.RootFolder;
                return folder.Url + "/" + (FileSystemObjectType == SPFileSystemObjectType.Folder ? m_leafName : ID + "_.000");
            }
        }

        public object this[string fieldName]
        {
            get
            {
                object value;
                return m_values.TryGetValue(fieldName, out value) ? value : null;
            }
            set
            {
                if (!ParentList.Fields.Exists(f => string.Equals(f.InternalName, fieldName, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException(string.Format("Column '{0}' does not exist. It may have been deleted by another user.", fieldName));
                m_values[fieldName] = value is SPPrincipal ? ((SPPrincipal)value).ID + ";#" + ((SPPrincipal)value).Name : value; // a user field keeps "id;#name"
            }
        }

        /// <summary>The value of the column with this id.</summary>
        public object this[Guid fieldId]
        {
            get { return this[FieldById(fieldId).InternalName]; }
            set { this[FieldById(fieldId).InternalName] = value; }
        }

        private SPField FieldById(Guid fieldId)
        {
            SPField field = ParentList.Fields.Find(f => f.Id == fieldId);
            if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
            return field;
        }

        public IEnumerable<string> FieldNames
        {
            get { return m_values.Keys; }
        }

        /// <summary>Required columns of the list that have no value.</summary>
        public bool MissingRequiredFields
        {
            get { return ParentList.Fields.Exists(f => f.Required && this[f.InternalName] == null); }
        }

        public SPAttachmentCollection Attachments
        {
            get { return m_attachments ?? (m_attachments = new SPAttachmentCollection(this)); }
        }

        internal void FlushAttachments()
        {
            if (m_attachments != null) m_attachments.Flush();
        }

        /// <summary>Content approval state; null when the list does not use content approval.</summary>
        public SPModerationInformation ModerationInformation
        {
            get { return ParentList.EnableModeration ? m_moderation : null; }
        }

        public void Update()
        {
            if (ID == 0)
                ParentList.Store(this);
            Versions.Record(this);
        }

        /// <summary>The item's versions, newest (the current one) first: each Update of a versioned list adds one.</summary>
        public SPListItemVersionCollection Versions { get; } = new SPListItemVersionCollection();

        /// <summary>The item's field values as a rowset row.</summary>
        public string Xml
        {
            get
            {
                var row = new System.Xml.Linq.XElement(System.Xml.Linq.XName.Get("row", "#RowsetSchema"));
                foreach (KeyValuePair<string, object> value in m_values)
                    row.SetAttributeValue("ows_" + value.Key, Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture));
                return row.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
            }
        }

        internal IDictionary<string, object> Values { get { return m_values; } }

        public void SystemUpdate() { Update(); }
        public void SystemUpdate(bool incrementListItemVersion) { Update(); }
        public void UpdateOverwriteVersion() { Update(); }

        /// <summary>Removes the item (with its file or folder) from the list.</summary>
        public void Delete()
        {
            ParentList.Remove(this);
            if (ID != 0) Attachments.DeleteFolder();
            if (File != null && File.ParentFolder != null) File.ParentFolder.Files.Remove(File);
            if (Folder != null && Folder.Parent != null) Folder.Parent.SubFolders.Remove(Folder);
        }

        // Security: an item shares its list's role assignments until it breaks inheritance.
        public bool HasUniqueRoleAssignments { get; private set; }

        public SPRoleAssignmentCollection RoleAssignments
        {
            get { return HasUniqueRoleAssignments ? m_roleAssignments : ParentList.RoleAssignments; }
        }

        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            if (HasUniqueRoleAssignments) return;
            m_roleAssignments.Clear();
            if (copyRoleAssignments) SPList.CopyRoleAssignments(ParentList.RoleAssignments, m_roleAssignments);
            HasUniqueRoleAssignments = true;
        }

        public void ResetRoleInheritance()
        {
            HasUniqueRoleAssignments = false;
            m_roleAssignments.Clear();
        }
    }
}
