// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    /// <summary>An object with role assignments of its own or inherited from its parent: a web, a list, an item.</summary>
    public interface ISecurableObject
    {
        SPRoleAssignmentCollection RoleAssignments { get; }
        bool HasUniqueRoleAssignments { get; }
        void BreakRoleInheritance(bool copyRoleAssignments);
        void ResetRoleInheritance();
    }
}
