// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>Which changes to read from the change log: kinds of change, kinds of object, and the span between two tokens.</summary>
    public class SPChangeQuery
    {
        public SPChangeQuery(bool allChangeTypes, bool allObjectTypes)
        {
            Add = Delete = Move = Navigation = Rename = Restore = RoleAssignmentAdd = RoleAssignmentDelete = RoleDefinitionAdd = RoleDefinitionDelete
                = RoleDefinitionUpdate = SystemUpdate = Update = GroupMembershipAdd = GroupMembershipDelete = allChangeTypes;
            Alert = ContentType = Field = File = Folder = Group = Item = List = SecurityPolicy = Site = User = View = Web = allObjectTypes;
        }

        /// <summary>Changes after this token (from the log's start when null) ...</summary>
        public SPChangeToken ChangeTokenStart { get; set; }
        /// <summary>... up to and with this one (to the log's end when null).</summary>
        public SPChangeToken ChangeTokenEnd { get; set; }
        /// <summary>At most this many changes are read; the caller goes on from the collection's LastChangeToken.</summary>
        public int FetchLimit { get; set; } = 1000;

        // Kinds of change.
        public bool Add { get; set; }
        public bool Delete { get; set; }
        public bool Move { get; set; }
        public bool Navigation { get; set; }
        public bool Rename { get; set; }
        public bool Restore { get; set; }
        public bool RoleAssignmentAdd { get; set; }
        public bool RoleAssignmentDelete { get; set; }
        public bool RoleDefinitionAdd { get; set; }
        public bool RoleDefinitionDelete { get; set; }
        public bool RoleDefinitionUpdate { get; set; }
        public bool SystemUpdate { get; set; }
        public bool Update { get; set; }
        public bool GroupMembershipAdd { get; set; }
        public bool GroupMembershipDelete { get; set; }

        // Kinds of object.
        public bool Alert { get; set; }
        public bool ContentType { get; set; }
        public bool Field { get; set; }
        public bool File { get; set; }
        public bool Folder { get; set; }
        public bool Group { get; set; }
        public bool Item { get; set; }
        public bool List { get; set; }
        public bool SecurityPolicy { get; set; }
        public bool Site { get; set; }
        public bool User { get; set; }
        public bool View { get; set; }
        public bool Web { get; set; }

        /// <summary>Whether the query asks for this change: its kind of change, its kind of object, and the span.</summary>
        internal bool Matches(SPChange change)
        {
            return (ChangeTokenStart == null || ChangeTokenStart.Precedes(change)) && (ChangeTokenEnd == null || !ChangeTokenEnd.Precedes(change))
                   && AsksFor(change.ChangeType) && AsksFor(change);
        }

        private bool AsksFor(SPChangeType changeType)
        {
            switch (changeType)
            {
                case SPChangeType.Add: return Add;
                case SPChangeType.Update: return Update;
                case SPChangeType.Delete: return Delete;
                case SPChangeType.Rename: return Rename;
                case SPChangeType.MoveAway: case SPChangeType.MoveInto: return Move;
                case SPChangeType.Restore: return Restore;
                case SPChangeType.RoleAdd: return RoleDefinitionAdd;
                case SPChangeType.RoleDelete: return RoleDefinitionDelete;
                case SPChangeType.RoleUpdate: return RoleDefinitionUpdate;
                case SPChangeType.AssignmentAdd: return RoleAssignmentAdd;
                case SPChangeType.AssignmentDelete: return RoleAssignmentDelete;
                case SPChangeType.MemberAdd: return GroupMembershipAdd;
                case SPChangeType.MemberDelete: return GroupMembershipDelete;
                case SPChangeType.SystemUpdate: return SystemUpdate;
                case SPChangeType.Navigation: return Navigation;
                default: return false;
            }
        }

        private bool AsksFor(SPChange change)
        {
            return change is SPChangeItem ? Item : change is SPChangeFile ? File : change is SPChangeFolder ? Folder : change is SPChangeList ? List
                 : change is SPChangeView ? View : change is SPChangeField ? Field : change is SPChangeContentType ? ContentType
                 : change is SPChangeAlert ? Alert : change is SPChangeGroup ? Group : change is SPChangeUser ? User : change is SPChangeWeb && Web;
        }
    }
}
