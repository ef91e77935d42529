// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public class SPRoleDefinition
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        public SPRoleType Type { get; set; }
        public SPBasePermissions BasePermissions { get; set; }
    }
}
