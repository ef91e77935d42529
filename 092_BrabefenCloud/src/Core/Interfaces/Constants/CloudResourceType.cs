/*
 * Platform-independent kinds of resource, each with a fixed explicit number and Unknown at 0.
 */
namespace Brabefen.Cloud.Core.Interfaces.Constants
{
    public enum CloudResourceType
    {
        Unknown = 0,
        CloudFile = 1,
        CloudFolder = 2,
        CloudUser = 3,
        CloudFileVersion = 4,
        CloudComment = 5,
        CloudGroup = 6,
        CloudEmailMessage = 7,
        CloudAttachment = 8,
        CloudMailbox = 9,
        // the names the Scm portal's job routes use
        File = CloudFile,
        Folder = CloudFolder,
        SecurityPrincipal = CloudUser,
        SystemAccount = 10,
        StagingFile = 11
    }
}
