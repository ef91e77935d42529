/*
 * Custom field keys numbered 0 to 3; default(CustomFields) is ProfileId.
 */
namespace Brabefen.Cloud.Scm.Common.Enumerations
{ 
    public enum CustomFields {
        ProfileId = 0,
        FolderLocation = 1,
        TenantJobId = 2,
        UserContext = 3
    }
}
