// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint.Administration
{
    /// <summary>A policy role: the rights it grants and denies on the whole web application.</summary>
    public class SPPolicyRole
    {
        public SPPolicyRole() { }

        /// <summary>The special role of the type: full control grants every right.</summary>
        public SPPolicyRole(SPPolicyRoleType type)
        {
            Name = type.ToString();
            Type = type;
            if (type == SPPolicyRoleType.FullControl) GrantRightsMask = (SPBasePermissions)long.MaxValue;
        }

        public string Name { get; set; }
        public SPPolicyRoleType Type { get; set; }
        public SPBasePermissions GrantRightsMask { get; set; }
        public SPBasePermissions DenyRightsMask { get; set; }
    }
}
