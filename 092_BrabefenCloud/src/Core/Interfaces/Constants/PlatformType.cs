namespace Brabefen.Cloud.Core.Interfaces.Constants
{
    public enum PlatformType
    {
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
        FakePlatform = 12
    }
}
