// Stand-in for CSOM's object model (Microsoft.SharePoint.Client: Site, Web, List, ListItem, Folder, File, versions, recycle
// bin, users, groups, roles; .Utilities; .UserProfiles; Microsoft.Online.SharePoint.TenantAdministration.Tenant): the
// members 088 calls. Properties read what the server sent; methods queue calls for ExecuteQuery (see ClientRuntime.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum BaseType { None = -1, GenericList = 0, DocumentLibrary = 1, Unused = 2, DiscussionBoard = 3, Survey = 4, Issue = 5 }
    public enum FileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }
    public enum MoveOperations { None = 0, Overwrite = 1, AllowBrokenThickets = 8, BypassApprovePermission = 64 }
    public enum RecycleBinItemType { None = 0, File = 1, FileVersion = 2, ListItem = 3, List = 4, Folder = 5, FolderWithLists = 6, Attachment = 7, ListItemVersion = 8, CascadeParent = 9, Web = 10 }
    public enum RecycleBinOrderBy { Default = 0, Title = 1, DeletedBy = 2, DeletedDate = 3, Size = 4 }
    public enum RecycleBinItemState { None = 0, FirstStageRecycleBin = 1, SecondStageRecycleBin = 2 }
    public enum RoleType { None = 0, Guest = 1, Reader = 2, Contributor = 3, WebDesigner = 4, Administrator = 5, Editor = 6 }

    public enum PermissionKind
    {
        EmptyMask = 0, ViewListItems = 1, AddListItems = 2, EditListItems = 3, DeleteListItems = 4, ApproveItems = 5, OpenItems = 6,
        ViewVersions = 7, DeleteVersions = 8, CancelCheckout = 9, ManagePersonalViews = 10, ManageLists = 12, ViewFormPages = 13,
        AnonymousSearchAccessList = 14, Open = 17, ViewPages = 18, AddAndCustomizePages = 19, ApplyThemeAndBorder = 20,
        ApplyStyleSheets = 21, ViewUsageData = 22, CreateSSCSite = 23, ManageSubwebs = 24, CreateGroups = 25, ManagePermissions = 26,
        BrowseDirectories = 27, BrowseUserInfo = 28, AddDelPrivateWebParts = 29, UpdatePersonalWebParts = 30, ManageWeb = 31,
        AnonymousSearchAccessWebLists = 32, UseClientIntegration = 37, UseRemoteAPIs = 38, ManageAlerts = 39, CreateAlerts = 40,
        EditMyUserInfo = 41, EnumeratePermissions = 63, FullMask = 65,
    }

    public sealed class ResourcePath
    {
        private ResourcePath(string decodedUrl) { DecodedUrl = decodedUrl; }
        public string DecodedUrl { get; set; }
        public static ResourcePath FromDecodedUrl(string decodedUrl) => new ResourcePath(decodedUrl);
        public override string ToString() => DecodedUrl;
    }

    public class BasePermissions
    {
        public long High { get; set; }
        public long Low { get; set; }

        public bool Has(PermissionKind perm)
        {
            if (perm == PermissionKind.EmptyMask) return true;
            if (perm == PermissionKind.FullMask) return High == 0x7FFFFFFF && Low == -1;
            var bit = (int)perm - 1;
            return bit < 32 ? (Low & (1L << bit)) != 0 : (High & (1L << (bit - 32))) != 0;
        }

        public void Set(PermissionKind perm)
        {
            if (perm == PermissionKind.FullMask) { High = 0x7FFFFFFF; Low = -1; return; }
            if (perm == PermissionKind.EmptyMask) { High = 0; Low = 0; return; }
            var bit = (int)perm - 1;
            if (bit < 32) Low |= 1L << bit; else High |= 1L << (bit - 32);
        }
    }

    public class FieldUserValue
    {
        public int LookupId { get; set; }
        public string LookupValue { get; set; }
        public string Email { get; set; }
    }

    public class ListItemCollectionPosition
    {
        public string PagingInfo { get; set; }
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }
        public string FolderServerRelativeUrl { get; set; }
        public ResourcePath FolderServerRelativePath { get; set; }
    }

    public class ListItemCreationInformationUsingPath
    {
        public FileSystemObjectType UnderlyingObjectType { get; set; }
        public ResourcePath LeafName { get; set; }
        public ResourcePath FolderPath { get; set; }
    }

    public class FileCollectionAddParameters
    {
        public bool Overwrite { get; set; }
    }

    public class GroupCreationInformation
    {
        public string Title { get; set; }
        public string Description { get; set; }
    }

    public class RoleDefinitionCreationInformation
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public BasePermissions BasePermissions { get; set; }
        public int Order { get; set; }
    }

    public class Site : ClientObject
    {
        public string Url => Get<string>(nameof(Url));
        public Web RootWeb => Nav<Web>(nameof(RootWeb));
    }

    public class Web : ClientObject
    {
        public string Url => Get<string>(nameof(Url));
        public string Title => Get<string>(nameof(Title));
        public Guid Id => Get<Guid>(nameof(Id));
        public string Description => Get<string>(nameof(Description));
        public DateTime Created => Get<DateTime>(nameof(Created));
        public DateTime LastItemModifiedDate => Get<DateTime>(nameof(LastItemModifiedDate));
        public string ServerRelativeUrl => Get<string>(nameof(ServerRelativeUrl));
        public BasePermissions EffectiveBasePermissions => Get<BasePermissions>(nameof(EffectiveBasePermissions));
        public User Author => Nav<User>(nameof(Author));
        public User CurrentUser => Nav<User>(nameof(CurrentUser));
        public Folder RootFolder => Nav<Folder>(nameof(RootFolder));
        public WebCollection Webs => Nav<WebCollection>(nameof(Webs));
        public ListCollection Lists => Nav<ListCollection>(nameof(Lists));
        public GroupCollection SiteGroups => Nav<GroupCollection>(nameof(SiteGroups));
        public RoleDefinitionCollection RoleDefinitions => Nav<RoleDefinitionCollection>(nameof(RoleDefinitions));
        public RegionalSettings RegionalSettings => Nav<RegionalSettings>(nameof(RegionalSettings));

        public File GetFileByServerRelativePath(ResourcePath serverRelativePath) => Call<File>(nameof(GetFileByServerRelativePath), serverRelativePath);
        public Folder GetFolderByServerRelativePath(ResourcePath serverRelativePath) => Call<Folder>(nameof(GetFolderByServerRelativePath), serverRelativePath);
        public List GetListUsingPath(ResourcePath path) => Call<List>(nameof(GetListUsingPath), path);
        public List GetList(string strUrl) => Call<List>(nameof(GetList), strUrl);
        public ListItem GetListItemUsingPath(ResourcePath path) => Call<ListItem>(nameof(GetListItemUsingPath), path);
        public User EnsureUser(string logonName) => Act<User>(nameof(EnsureUser), logonName);

        public RecycleBinItemCollection GetRecycleBinItems(string pagingInfo, int rowLimit, bool isAscending, RecycleBinOrderBy orderBy, RecycleBinItemState itemState)
            => Call<RecycleBinItemCollection>(nameof(GetRecycleBinItems), pagingInfo, rowLimit, isAscending, orderBy, itemState);

        internal ClientResult<Utilities.PrincipalInfo> ResolvePrincipal(string input, Utilities.PrincipalType scopes, Utilities.PrincipalSource sources, bool inputIsEmailOnly)
            => ActResult<Utilities.PrincipalInfo>(nameof(ResolvePrincipal), input, scopes, sources, inputIsEmailOnly);

        /// <summary>The URL of the web that holds the folder or file at the given URL, asked of the server at once.</summary>
        public static Uri WebUrlFromFolderUrlDirect(ClientRuntimeContext context, Uri folderFullUrl)
        {
            var answer = context.Send(new JObject { ["ops"] = new JArray(new JObject { ["id"] = 0, ["k"] = "call", ["p"] = new JObject { ["o"] = "web" }, ["m"] = "WebUrlFromFolderUrl", ["a"] = new JArray(folderFullUrl.ToString()) }) });
            if (answer["error"] != null) throw new ServerException((string)answer["error"]["message"], (int?)answer["error"]["code"] ?? -1, (string)answer["error"]["type"]);
            return new Uri((string)answer["results"]["0"]);
        }
    }

    public class WebCollection : ClientObjectCollection<Web> { }

    public class RegionalSettings : ClientObject
    {
        public TimeZone TimeZone => Nav<TimeZone>(nameof(TimeZone));
    }

    public class TimeZone : ClientObject
    {
        public ClientResult<DateTime> UTCToLocalTime(DateTime date) => ActResult<DateTime>(nameof(UTCToLocalTime), date);
    }

    public class List : ClientObject
    {
        public string Title => Get<string>(nameof(Title));
        public Guid Id => Get<Guid>(nameof(Id));
        public string Description => Get<string>(nameof(Description));
        public bool Hidden => Get<bool>(nameof(Hidden));
        public BaseType BaseType => Get<BaseType>(nameof(BaseType));
        public int BaseTemplate => Get<int>(nameof(BaseTemplate));
        public DateTime Created => Get<DateTime>(nameof(Created));
        public DateTime LastItemModifiedDate => Get<DateTime>(nameof(LastItemModifiedDate));
        public BasePermissions EffectiveBasePermissions => Get<BasePermissions>(nameof(EffectiveBasePermissions));
        public Folder RootFolder => Nav<Folder>(nameof(RootFolder));

        public ListItemCollection GetItems(CamlQuery query)
        {
            var items = Call<ListItemCollection>(nameof(GetItems), query);
            items.Owner = this;
            return items;
        }

        public ListItem AddItemUsingPath(ListItemCreationInformationUsingPath parameters)
        {
            if (parameters?.LeafName == null || string.IsNullOrEmpty(parameters.LeafName.DecodedUrl) || parameters.LeafName.DecodedUrl.Length > 400)
                throw new ArgumentException("The 'parameters.LeafName' argument is invalid.");
            var item = Act<ListItem>(nameof(AddItemUsingPath), parameters);
            item.Owner = this;
            return item;
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        public List GetByTitle(string title) => Call<List>(nameof(GetByTitle), title);
    }

    public class ListItem : ClientObject
    {
        private readonly Dictionary<string, object> _fieldValues = new Dictionary<string, object>();

        public int Id => Get<int>(nameof(Id));
        public FileSystemObjectType FileSystemObjectType => Get<FileSystemObjectType>(nameof(FileSystemObjectType));
        public bool HasUniqueRoleAssignments => Get<bool>(nameof(HasUniqueRoleAssignments));
        public Dictionary<string, object> FieldValues => _fieldValues;
        public RoleAssignmentCollection RoleAssignments => Nav<RoleAssignmentCollection>(nameof(RoleAssignments));

        /// <summary>The list the item was read from (items of List.GetItems), else the server's.</summary>
        public List ParentList => (Owner as List) ?? (Owner?.Owner as List) ?? Nav<List>(nameof(ParentList));

        public object this[string fieldName]
        {
            get => _fieldValues.TryGetValue(fieldName, out var value) ? value : throw new PropertyOrFieldNotInitializedException(fieldName);
            set
            {
                _fieldValues[fieldName] = value;
                Act("SetFieldValue", fieldName, value is DateTime d ? (object)d.ToString("o") : value);
            }
        }

        public void Update() => Act(nameof(Update));
        public void UpdateOverwriteVersion() => Act(nameof(UpdateOverwriteVersion));
        public void DeleteObject() => Act(nameof(DeleteObject));
        public ClientResult<Guid> Recycle() => ActResult<Guid>(nameof(Recycle));
        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes) => Act(nameof(BreakRoleInheritance), copyRoleAssignments, clearSubscopes);

        internal override void Fill(JObject json)
        {
            if (json["FieldValues"] is JObject fields)
            {
                json.Remove("FieldValues");
                foreach (var pair in fields)
                    _fieldValues[pair.Key] = pair.Value is JObject o && (string)o["$type"] == "FieldUserValue" ? o.ToObject<FieldUserValue>()
                        : pair.Value is JValue v ? v.Value : (object)pair.Value.ToString();
            }
            base.Fill(json);
        }
    }

    public enum SharingLinkKind { Uninitialized = 0, Direct = 1, OrganizationView = 2, OrganizationEdit = 3, AnonymousView = 4, AnonymousEdit = 5, Flexible = 6 }

    public class SharingLinkInfo
    {
        public SharingLinkKind LinkKind { get; set; }
        public string Url { get; set; }
    }

    public class ObjectSharingInformation : ClientObject
    {
        public IList<SharingLinkInfo> SharingLinks => Get<List<SharingLinkInfo>>(nameof(SharingLinks));

        public static ObjectSharingInformation GetObjectSharingInformation(ClientRuntimeContext context, ClientObject securableObject, bool excludeCurrentUser,
            bool excludeSiteAdmin, bool excludeSecurityGroups, bool retrieveAnonymousLinks, bool retrieveUserInfoDetails, bool checkForAccessRequests, bool retrievePermissionLevels)
            => Create<ObjectSharingInformation>(context, new JObject { ["of"] = securableObject.Path, ["m"] = nameof(GetObjectSharingInformation), ["a"] = new JArray(retrieveAnonymousLinks) });
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        public ListItemCollectionPosition ListItemCollectionPosition => Get<ListItemCollectionPosition>(nameof(ListItemCollectionPosition));
    }

    public class Folder : ClientObject
    {
        public string Name => Get<string>(nameof(Name));
        public string ServerRelativeUrl => Get<string>(nameof(ServerRelativeUrl));
        public ResourcePath ServerRelativePath => ResourcePath.FromDecodedUrl(Get<JObject>(nameof(ServerRelativePath))?["DecodedUrl"]?.ToString());
        public FileCollection Files => Nav<FileCollection>(nameof(Files));
        public ListItem ListItemAllFields => Nav<ListItem>(nameof(ListItemAllFields));
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        public File AddUsingPath(ResourcePath path, FileCollectionAddParameters parameters, Stream contentStream) => Act<File>(nameof(AddUsingPath), path, parameters, contentStream);
    }

    public class File : ClientObject
    {
        public string Name => Get<string>(nameof(Name));
        public long Length => Get<long>(nameof(Length));
        public DateTime TimeCreated => Get<DateTime>(nameof(TimeCreated));
        public DateTime TimeLastModified => Get<DateTime>(nameof(TimeLastModified));
        public string ServerRelativeUrl => Get<string>(nameof(ServerRelativeUrl));
        public ResourcePath ServerRelativePath => ResourcePath.FromDecodedUrl(Get<JObject>(nameof(ServerRelativePath))?["DecodedUrl"]?.ToString());
        public ListItem ListItemAllFields => Nav<ListItem>(nameof(ListItemAllFields));
        public User Author => Nav<User>(nameof(Author));
        public User ModifiedBy => Nav<User>(nameof(ModifiedBy));
        public FileVersionCollection Versions => Nav<FileVersionCollection>(nameof(Versions));

        public void MoveTo(string newUrl, MoveOperations flags) => Act(nameof(MoveTo), newUrl, flags);
        public ClientResult<Stream> OpenBinaryStream() => ActResult<Stream>(nameof(OpenBinaryStream));
        public ClientResult<long> StartUpload(Guid uploadId, Stream stream) => ActResult<long>(nameof(StartUpload), uploadId, stream);
        public ClientResult<long> ContinueUpload(Guid uploadId, long fileOffset, Stream stream) => ActResult<long>(nameof(ContinueUpload), uploadId, fileOffset, stream);
        public File FinishUpload(Guid uploadId, long fileOffset, Stream stream) => Act<File>(nameof(FinishUpload), uploadId, fileOffset, stream);
    }

    public class FileVersion : ClientObject
    {
        public string Url => Get<string>(nameof(Url));
        public string VersionLabel => Get<string>(nameof(VersionLabel));
        public DateTime Created => Get<DateTime>(nameof(Created));
        public int Size => Get<int>(nameof(Size));
        public User CreatedBy => Nav<User>(nameof(CreatedBy));
        public ClientResult<Stream> OpenBinaryStream() => ActResult<Stream>(nameof(OpenBinaryStream));
    }

    public class FileVersionCollection : ClientObjectCollection<FileVersion> { }

    public class RecycleBinItem : ClientObject
    {
        public Guid Id => Get<Guid>(nameof(Id));
        public string Title => Get<string>(nameof(Title));
        public string LeafName => Get<string>(nameof(LeafName));
        public string DirName => Get<string>(nameof(DirName));
        public long Size => Get<long>(nameof(Size));
        public DateTime DeletedDate => Get<DateTime>(nameof(DeletedDate));
        public RecycleBinItemType ItemType => Get<RecycleBinItemType>(nameof(ItemType));
    }

    public class RecycleBinItemCollection : ClientObjectCollection<RecycleBinItem> { }

    public class Principal : ClientObject
    {
        public int Id => Get<int>(nameof(Id));
        public string LoginName => Get<string>(nameof(LoginName));
        public string Title => Get<string>(nameof(Title));
        public Utilities.PrincipalType PrincipalType => Get<Utilities.PrincipalType>(nameof(PrincipalType));
    }

    public class User : Principal
    {
        public string Email => Get<string>(nameof(Email));
        public bool IsSiteAdmin => Get<bool>(nameof(IsSiteAdmin));
    }

    public class UserCollection : ClientObjectCollection<User>
    {
        public void Remove(User user) => Act(nameof(Remove), user);
        public User AddUser(User user) => Act<User>(nameof(AddUser), user);
    }

    public class Group : Principal
    {
        public UserCollection Users => Nav<UserCollection>(nameof(Users));
    }

    public class GroupCollection : ClientObjectCollection<Group>
    {
        public Group Add(GroupCreationInformation parameters) => Act<Group>(nameof(Add), parameters);
    }

    public class RoleDefinition : ClientObject
    {
        public string Name => Get<string>(nameof(Name));
        public RoleType RoleTypeKind => Get<RoleType>(nameof(RoleTypeKind));
        public BasePermissions BasePermissions => Get<BasePermissions>(nameof(BasePermissions));
    }

    public class RoleDefinitionCollection : ClientObjectCollection<RoleDefinition>
    {
        public RoleDefinition Add(RoleDefinitionCreationInformation parameters) => Act<RoleDefinition>(nameof(Add), parameters);
        public RoleDefinition GetByName(string name) => Call<RoleDefinition>(nameof(GetByName), name);
    }

    public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition>
    {
        private RoleDefinitionBindingCollection() { }

        /// <summary>A new set of bindings, sent by value with the call that takes it.</summary>
        public RoleDefinitionBindingCollection(ClientRuntimeContext context)
        {
            Context = context;
            Path = new JObject { ["o"] = "bindings", ["a"] = new JArray() };
            Fill(new JObject());
        }

        public void Add(RoleDefinition roleDefinition)
        {
            AddLocal(roleDefinition);
            if ((string)Path["o"] == "bindings") ((JArray)Path["a"]).Add(new JObject { ["$obj"] = roleDefinition.Path });
            else Act(nameof(Add), roleDefinition);
        }

        public void RemoveAll() => Act(nameof(RemoveAll));
    }

    public class RoleAssignment : ClientObject
    {
        public Principal Member => Nav<Principal>(nameof(Member));
        public RoleDefinitionBindingCollection RoleDefinitionBindings => Nav<RoleDefinitionBindingCollection>(nameof(RoleDefinitionBindings));
        public void Update() => Act(nameof(Update));
        public void DeleteObject() => Act(nameof(DeleteObject));
    }

    public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment>
    {
        public RoleAssignment Add(Principal principal, RoleDefinitionBindingCollection roleBindings) => Act<RoleAssignment>(nameof(Add), principal, roleBindings);
        public RoleAssignment GetByPrincipal(Principal principalToFind) => Call<RoleAssignment>(nameof(GetByPrincipal), principalToFind);
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    public enum PrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }
    public enum PrincipalSource { None = 0, UserInfoList = 1, Windows = 2, MembershipProvider = 4, RoleProvider = 8, All = 15 }

    public class PrincipalInfo
    {
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public PrincipalType PrincipalType { get; set; }
    }

    public static class Utility
    {
        public static ClientResult<PrincipalInfo> ResolvePrincipal(ClientRuntimeContext context, Web web, string input, PrincipalType scopes, PrincipalSource sources, UserCollection usersContainer, bool inputIsEmailOnly)
            => web.ResolvePrincipal(input, scopes, sources, inputIsEmailOnly);
    }
}

namespace Microsoft.SharePoint.Client.UserProfiles
{
    public class PeopleManager : ClientObject
    {
        private readonly ClientObject _root;

        public PeopleManager(ClientRuntimeContext context) { _root = Create<ClientObject>(context, new JObject { ["o"] = "people" }); }

        public PersonProperties GetPropertiesFor(string accountName)
            => Create<PersonProperties>(_root.Context, new JObject { ["of"] = _root.Path, ["m"] = nameof(GetPropertiesFor), ["a"] = new JArray(accountName) });
    }

    public class PersonProperties : ClientObject
    {
        public string AccountName => Get<string>(nameof(AccountName));
        public string DisplayName => Get<string>(nameof(DisplayName));
        public string Email => Get<string>(nameof(Email));
        public string PersonalUrl => Get<string>(nameof(PersonalUrl));
        public string Title => Get<string>(nameof(Title));
        public Dictionary<string, string> UserProfileProperties => Get<Dictionary<string, string>>(nameof(UserProfileProperties));
    }
}

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    using Microsoft.SharePoint.Client;

    public class Tenant : ClientObject
    {
        private readonly Root _root;

        public Tenant(ClientRuntimeContext context) { _root = Create<Root>(context, new JObject { ["o"] = "tenant" }); }

        public void SetSiteAdmin(string siteUrl, string loginName, bool isSiteAdmin) => _root.Run(nameof(SetSiteAdmin), siteUrl, loginName, isSiteAdmin);

        private class Root : ClientObject
        {
            public void Run(string method, params object[] args) => Act(method, args);
        }
    }
}
