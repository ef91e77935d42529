// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public enum SPChangeType
    {
        NoChange = 0, Add = 1, Update = 2, Delete = 3, Rename = 4, MoveAway = 5, MoveInto = 6, Restore = 7, RoleAdd = 8, RoleDelete = 9, RoleUpdate = 10, AssignmentAdd = 11, AssignmentDelete = 12, MemberAdd = 13, MemberDelete = 14, SystemUpdate = 15, Navigation = 16
    }
}
