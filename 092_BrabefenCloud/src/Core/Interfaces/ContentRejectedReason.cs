/*
 * Numbered explicitly from 1, so the default value 0 matches no reason; Unknown is 6.
 */
namespace Brabefen.Cloud.Core.Interfaces
{
    public enum ContentRejectedReason
    {
        BlockedFileExtension = 1,
        PathTooDeep = 2,
        FileNameTooLong = 3,
        PathContainsUnsupportedCharacters = 4,
        AlreadyExists = 5,
        Unknown = 6,
        FileNameTooShort = 7,
        InvalidName = 8,
        InvalidNameLength = 9,
        // (088 OneDrive / SharePoint Online)
        NameTooLong = 10,
        TypeBlocked = 11,
        Other = 12
    }
}
