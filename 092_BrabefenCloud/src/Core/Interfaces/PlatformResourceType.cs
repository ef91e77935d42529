/*
 * Identifies the concrete kind of item on each supported platform. Only Unknown has an explicit
 * number; every other member takes the previous value plus one, so values follow declaration
 * order.
 */
namespace Brabefen.Cloud.Core.Interfaces
{
    public enum PlatformResourceType
    {
        Unknown = 0,
        /// <summary>
        /// BoxFile is 1, BoxFolder is 2 and so on. Inserting or reordering a member shifts every
        /// later value, including any value stored as a number.
        /// </summary>
        BoxFile,
        BoxFolder,
        BoxUser,
        BoxComment,
        BoxFileVersion,
        SharePointFile,
        SharePointFolder,
        SharePointUser,
        SharePointFileVersion,
        SharePointWeb,
        SharePointList,
        OneDriveFile,
        OneDriveFolder,
        OneDriveUser,
        OneDriveFileVersion,
        YammerComment,
        YammerGroup,
        DropboxFolder,
        DropboxFile,
        ExchangeMailbox,
        ExchangeRootFolder,
        ExchangeFolder,
        ExchangeEmailMessage,
        ExchangeAttachment,
        GoogleDriveFolder,
        GoogleDriveFile,
        DropboxUser,
        GoogleDriveUser,
        GoogleDriveComment,
        GoogleDriveFileVersion,
        GoogleMailRoot,
        GoogleMailbox,
        GoogleEmailMessage,
        GoogleAttachment,
        GoogleUser,
        SalesforceFile,
        SalesforceDocument,
        SalesforceFolder,
        SalesforceDocumentFolder,
        SalesforceUser,
        AzureBlockBlob,
        AzurePageBlob,
        AzureAppendBlob,
        AzureBlobSnapshot,
        AzureBlobPrefix,
        AzureContainer,
        /// <summary>
        /// Sits apart from the other Dropbox members, so its value is 47 while DropboxFile is 19.
        /// </summary>
        DropboxFileVersion,
        OneDriveGroup,
        BoxGroup,
        DropboxGroup,
        GoogleGroup,
        ExchangeGroup,
        AmazonS3Bucket,
        AmazonS3Object,
        AmazonS3ObjectKey,
        AmazonS3ObjectVersion,
        SharePointSite,
        FakePlatformFile,
        FakePlatformFolder,
        FakePlatformUser,
        FakePlatformVersion,
        // kinds the platform connectors name (appended, so earlier values stay)
        ListItem,
        Reply,
        File,
        Folder,
        Document,
        User,
        UnknownFile,
        VirtualFolder,
        Team,
        DropBoxFile,
        DropBoxFolder,
        DropBoxUser,
        DropBoxFileVerion,
        GoogleFile,
        GoogleFolder,
        GoogleUserRoot,
        Comment,
        FileVersion,
        Mailbox,
        Attachment,
        EmailMessage,
        Parent,
        Location,
        // (027 Azure Storage)
        FolderPrefix, SimpleFile, FolderChildFile, ContainerChildFile, Container, BlockBlob, PageBlob, AppendBlob, None,
        // (066 Scm portal job routes)
        MAPILocation, SharePointGroup,
        // (090 Exchange Online)
        ExchangeOnlineUser, ExchangeOnlineMailbox, ExchangeOnlineFolder, ExchangeOnlineMessage, MailFolder, MailItem, ManagedMailFolder,
        // (088 OneDrive / SharePoint Online)
        OneDriveWeb, OneDriveLibrary, DocumentVersion, Directory, Website, Library, FolderFromSharePointWeb, FolderFromSharePointList,
    }
}
