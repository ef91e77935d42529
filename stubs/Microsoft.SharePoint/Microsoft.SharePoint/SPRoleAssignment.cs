// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public class SPRoleAssignment
    {
        public SPRoleAssignment(SPPrincipal member) { Member = member; }
        public SPPrincipal Member { get; private set; }
        public SPRoleDefinitionBindingCollection RoleDefinitionBindings { get; } = new SPRoleDefinitionBindingCollection();

        /// <summary>Commits the changed bindings; the assignment held by its collection holds them at once.</summary>
        public void Update() { }
    }
}
