using System;
using System.Collections.Generic;

namespace UpgradeObjects.Lightweight
{
    /// <summary>
    /// User's Partial Backup Set Metadata
    /// </summary>
    [Serializable]
    public class UpgradePartialBackupSetMetadata
    {
        /// <summary>
        /// Gets or sets the Id of the task this Partial Backup Set Metadata is for
        /// </summary>
        public Guid OperationGuid { get; set; }
        /// <summary>
        /// Gets or sets the name of the task this Partial Backup Set Metadata is for
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the description of the task this Partial Backup Set Metadata is for
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the start time of the task this Partial Backup Set Metadata is for
        /// </summary>
        public DateTime StartDate { get; set; }
        /// <summary>
        /// Gets or sets the end time of the task this Partial Backup Set Metadata is for
        /// </summary>
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Gets or sets the status of the task this Partial Backup Set Metadata is for
        /// </summary>
        public int OperationStatus { get; set; }
        /// <summary>
        /// Gets or sets the user running the task this Partial Backup Set Metadata is for
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// Gets or sets the list of web applications this Partial Backup Set Metadata is for
        /// </summary>
        public List<UpgradePBWebApplication> OperationData { get; set; }
        /// <summary>
        /// Gets or sets the Id of the backup set of this Partial Backup Set Metadata
        /// </summary>
        public Guid BackupSetGuid { get; set; }
        /// <summary>
        /// Gets or sets the compressed size of the backup set of this Partial Backup Set Metadata
        /// </summary>
        public long CompressedBytes { get; set; }
        /// <summary>
        /// Gets or sets the uncompressed size of the backup set of this Partial Backup Set Metadata
        /// </summary>
        public long UncompressedBytes { get; set; }
        /// <summary>
        /// Gets or sets the network path the backup set of this Partial Backup Set Metadata
        /// </summary>
        public string BackupSetRoot { get; set; }
    }

    /// <summary>
    /// Root construct of a partial backup for interaction with backup to disk
    /// </summary>
    [Serializable]
    public sealed class UpgradePBFile : UpgradePBSerializedObject
    {
        /// <summary>
        /// Parent Folder Id
        /// </summary>
        public Guid ParentFolder { get; set; }
    }

    /// <summary>
    /// Top level object encapsulating UpgradePBFolder Properties
    /// </summary>
    [Serializable]
    public sealed class UpgradePBFolder : UpgradePBSerializedObject
    {
        /// <summary>
        /// Gets or sets the files
        /// </summary>
        public List<UpgradePBFile> Files { get; set; }
        /// <summary>
        /// Gets or sets the subFolders
        /// </summary>
        public List<UpgradePBFolder> SubFolders { get; set; }

        /// <summary>
        /// Id of the document library containing this folder
        /// </summary>
        public Guid ContainingDocumentLibrary { get; set; }

        /// <summary>
        /// Id of the parent folder
        /// </summary>
        public Guid? ParentFolder { get; set; }

        /// <summary>
        /// The parent list
        /// </summary>
        public Guid ParentList { get; set; }

        /// <summary>
        /// Id of the parent web
        /// </summary>
        public Guid ParentWeb { get; set; }

        /// <summary>
        /// Folder.RootFolder.Url
        /// </summary>
        public string WebRelativeUrl { get; set; }

        /// <summary>
        /// Folder.IsListsFolder
        /// </summary>
        public Boolean IsListsFolder { get; set; }
    }

    /// <summary>
    /// Top level object of a List
    /// </summary>
    [Serializable]
    public sealed class UpgradePBList : UpgradePBSerializedObject
    {
        /// <summary>
        /// Title of the List
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Gets or sets the folders
        /// </summary>
        public List<UpgradePBListItem> Folders { get; set; }
        /// <summary>
        /// Gets or sets the item list
        /// </summary>
        public List<UpgradePBListItem> Items { get; set; }
        /// <summary>
        /// Description of the List
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Id of the web containing this list
        /// </summary>
        public Guid ParentWeb { get; set; }

        /// <summary>
        /// Root Folder Server Relative Url
        /// </summary>
        public string RootFolderServerRelativeUrl { get; set; }
    }

    /// <summary>
    /// Contains Files and Folders
    /// </summary>
    [Serializable]
    public sealed class UpgradePBListItem : UpgradePBSerializedObject
    {
        /// <summary>
        /// OrdinalId of the item
        /// </summary>
        public int OrdinalId { get; set; }

        /// <summary>
        /// Parent List Id
        /// </summary>
        public Guid ParentList { get; set; }

        /// <summary>
        /// Item.NativeFile.Folder.Url
        /// </summary>
        public string WebRelativeUrl { get; set; }
    }

    /// <summary>
    /// Base object for selectable PB actions
    /// </summary>
    [Serializable]
    public abstract class UpgradePBSerializedObject
    {
        /// <summary>
        /// Gets or sets a value indicating whether [selected].
        /// </summary>
        /// <value><c>true</c> if [selected]; otherwise, <c>false</c>.</value>
        public bool? Selected { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether selected -operation is allowed.
        /// </summary>
        /// <value><c>true</c> if operation is allowed; otherwise, <c>false</c>.</value>
        public bool SelectedAllowed { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// For use in data serialization of SPSite properties in remoting scenarios
    /// All other property sets are accessed from the topology file
    /// </summary>
    [Serializable]
    public class UpgradePBSite : UpgradePBSerializedObject
    {
        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        /// <value>The URL.</value>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the root web.
        /// </summary>
        /// <value>The root web.</value>
        public UpgradePBWeb RootWeb { get; set; }

        /// <summary>
        /// Gets or sets all webs.
        /// </summary>
        /// <value>All webs.</value>
        public List<UpgradePBWeb> AllWebs { get; set; }

        /// <summary>
        /// Gets or sets the web application id.
        /// </summary>
        /// <value>The web application id.</value>
        public Guid WebApplicationId { get; set; }

        /// <summary>
        /// Gets or sets the root web id.
        /// </summary>
        /// <value>The root web id.</value>
        public Guid RootWebId { get; set; }

        /// <summary>
        /// Gets or sets the owner.
        /// </summary>
        /// <value>The owner.</value>
        public string Owner { get; set; }

        /// <summary>
        /// Gets or sets the secondary contact.
        /// </summary>
        /// <value>The secondary contact.</value>
        public string SecondaryContact { get; set; }

        /// <summary>
        /// Gets or sets the name of the web application.
        /// </summary>
        /// <value>The name of the web application.</value>
        public string WebApplicationName { get; set; }

        /// <summary>
        /// Gets or sets the site admins.
        /// </summary>
        /// <value>The site admins.</value>
        public List<string> SiteAdmins { get; set; }
    }

    /// <summary>
    /// Top level object encapsulating UpgradePBWeb Properties
    /// </summary>
    [Serializable]
    public sealed class UpgradePBWeb : UpgradePBSerializedObject
    {
        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        /// <value>The URL.</value>
        public string AbsoluteUrl { get; set; }
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title { get; set; }
        /// <summary>
        /// Gets or sets the webs.
        /// </summary>
        /// <value>The webs.</value>
        public List<UpgradePBWeb> Webs { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this web is a root web.
        /// </summary>
        /// <value><c>true</c> if this web is a root web; otherwise, <c>false</c>.</value>
        public bool IsRootWeb { get; set; }
        /// <summary>
        /// Gets or sets the site id.
        /// </summary>
        /// <value>The site id.</value>
        public Guid SiteId { get; set; }

        /// <summary>
        /// Gets or sets the id of the parent web.
        /// </summary>
        /// <value>The parent web.</value>
        public Guid? ParentWeb { get; set; }

        /// <summary>
        /// Gets or sets the root folder.
        /// </summary>
        /// <value>The root folder.</value>
        public UpgradePBFolder RootFolder { get; set; }

        /// <summary>
        /// Gets or sets the web application id.
        /// </summary>
        /// <value>The web application id.</value>
        public Guid WebApplicationId { get; set; }

        /// <summary>
        /// Gets or sets the name of the web application.
        /// </summary>
        /// <value>The name of the web application.</value>
        public string WebApplicationName { get; set; }

        /// <summary>
        /// Gets or sets the server relative URL.
        /// </summary>
        /// <value>The server relative URL.</value>
        public string ServerRelativeUrl { get; set; }

        /// <summary>
        /// Gets or sets the web admins.
        /// </summary>
        /// <value>The web admins.</value>
        public List<string> WebAdmins { get; set; }

        /// <summary>
        /// Document Lists in this web
        /// </summary>
        public List<UpgradePBList> Lists { get; set; }

        /// <summary>
        /// Gets or sets the site admins.
        /// </summary>
        /// <value>The site admins.</value>
        public List<string> SiteAdmins { get; set; }
    }

    /// <summary>
    /// For use in data serialization of SPWebApplication properties in remoting scenarios
    /// </summary>
    [Serializable]
    public sealed class UpgradePBWebApplication : UpgradePBSerializedObject
    {
        /// <summary>
        /// Gets or sets the sites.
        /// </summary>
        /// <value>The sites.</value>
        public List<UpgradePBSite> Sites { get; set; }

        /// <summary>
        /// Gets or sets the web service id.
        /// </summary>
        /// <value>The web service id.</value>
        public Guid WebServiceId { get; set; }
    }

    /// <summary>
    /// Search result object used when displaying search results
    /// </summary>
    [Serializable]
    public class UpgradeSearchResult
    {
        /// <summary>
        /// Id of the backup set this search is for
        /// </summary>
        public Guid RequestBackupSetGuid { get; set; }
        /// <summary>
        /// Top level object containing this search result (SPWeb or SPFolder)
        /// </summary>
        public UpgradePBSerializedObject TopLevelObject { get; set; }
        /// <summary>
        /// Id of the item being searched
        /// </summary>
        public Guid SearchResultObjectId { get; set; }
    }
}
