/*
 * Numbers each cloud platform a connector can target; IPlatform, IPlatformSession,
 * IPlatformFactory and IPlatformSecurityDescriptor each report or select by it.
 */
namespace Brabefen.Cloud.Core.Interfaces.Constants
{
    public enum PlatformType
    {
        /// <summary>
        /// No member is 0, so an unassigned field holds a value that has no name.
        /// </summary>
        Unknown = -1,
        Box = 1,
        OneDrive = 2,
        SharePoint = 3,
        Yammer = 4,
        Dropbox = 5,
        ExchangeOnline = 6,
        Google = 7,
        Salesforce = 8,
        AzureStorage = 9,
        BrabefenStorage = 10,
        AmazonS3 = 11,
        FakePlatform = 12,
        SharePointOnline = 13,
        SharePointOnPremises = 14,
        Office365User = 15,
        SDrive = 16,
        TontoDrive = 17,
        // members older parts use (own values, so that every member keeps its own name)
        box = 18,
        /// <summary>
        /// Differs from Dropbox and DropBox only in case but has its own value, so none of the
        /// three compares equal to another.
        /// </summary>
        dropbox = 19,
        googleDrive = 20,
        GoogleDrive = 21,
        SalesForce = 22,
        Exchange = 23,
        Outlook = 24,
        o365 = 25,
        DropBox = 26,
        GooglePlatform = 27,
    }
}
