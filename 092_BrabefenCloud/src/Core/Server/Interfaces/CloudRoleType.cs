namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>
    /// enum to serve as a wrapper of existing cloud roles
    /// any new roles added to cloud must mapped to these existing roles.
    /// Any plugin should have a mapping of all its roles to any one of these cloud roles pre-defined.  
    /// </summary>
    public enum CloudRoleType
    {
        None = 0,
        //readonly
        Preview,
        //read
        View,
        //write
        Upload,
        //read/write
        Contribute,
        // read/write & admin access required to complete desired task
        Design,
        // same as owner in almost all platform with exception of sharepoint
        CoOwner,
        //complete access, read/write/delete and can add people
        Owner,
        // Box's collaboration roles (058)
        owner, coowner, editor, viewer_uploader, uploader, viewer, previewer, error,
        // SharePoint's permission levels (088)
        FullControl, MinimumOfDesign, Edit, MinimumOfContribute, Read, ViewOnly
    }
}
