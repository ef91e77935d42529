/*
 * Builds a serializable snapshot of one SharePoint web for backup: its settings, users, groups,
 * role definitions and assignments, features, fields, content types, alerts, event receivers, the
 * ids of its backed-up lists and the ids of its child webs. One constructor reads an upgrade
 * object, another reads a live SPWeb, and both follow the same phases in the same order, timing
 * each phase in the debug log. When a parent snapshot is given, users, groups, features and fields
 * whose key the parent already holds are taken from the parent, so the two snapshots share those
 * objects. The differential constructor snapshots the wrapper's current SPWeb the same way and
 * then records whether anything in the web changed. After construction, ProcessFolderHierarchy
 * writes the root folder tree into compressed object and data streams and hands over fileLocators,
 * which GetInternalPBFileObject later uses to read one file back.
 */
namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    using System;
    using System.Diagnostics;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using Microsoft.SharePoint;
    using Melretro.Dorvetro.Service.Backup.Partial.Compression;

    using IndexedCollections;

    using Shared = Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Service.Backup.Partial.Backup;

    /// <summary>
    /// All fields but rootFolder are readonly and set only in the constructors; rootFolder is set
    /// later by ProcessFolderHierarchy.
    /// </summary>
    [Serializable]
    internal sealed class InternalPBWeb : InternalPBFolderParent
    {
        #region Readonly properties
        /// <summary>
        /// Ids of the direct child webs only, not their descendants; created here so it is never
        /// null, and filled at the end of the two full constructors.
        /// </summary>
        private readonly List<Guid> webs = new List<Guid>();
        /// <summary>
        /// Holds only the ids of lists that passed SPObjectHelper.IsListValidForBackup, not list
        /// snapshots.
        /// </summary>
        private readonly List<Guid> lists;
        private readonly InternalPBAlertList alerts;
        private readonly bool allowAutomaticASPXPageIndexing;
        private readonly Hashtable allProperties;
        private readonly string alternateCssUrl;
        private readonly string alternateHeader;
        private readonly SPWeb.WebAnonymousState anonymousState;
        private readonly WebASPXPageIndexMode aspxPageIndexMode;
        private readonly InternalPBGroupList associatedGroups;
        private readonly InternalPBGroup associatedOwnerGroup;
        private readonly InternalPBGroup associatedVisitorGroup;
        private readonly InternalPBUser author;
        private readonly bool cacheAllSchema;
        private readonly string absoluteUrl;
        /// <summary>
        /// Paired with webTemplate in WebTemplateName.
        /// </summary>
        private readonly short configuration;
        private readonly InternalPBContentTypeList contentTypes;
        private readonly int currencyLocaleId;
        private readonly string customMasterUrl;
        private readonly string description;
        private readonly InternalPBEventReceiverDefinitionList eventReceivers;
        private readonly InternalPBFeatureList features;
        private readonly InternalPBFieldList fields;
        private readonly InternalPBGroupList groups;
        private readonly bool hasUniqueRoleDefinitions;
        private readonly bool hasUniqueRoleAssignments;
        private readonly bool includeSupportingFolders;
        private readonly bool isRootWeb;
        private readonly uint language;
        private readonly CultureInfo locale;
        private readonly string masterUrl;
        private readonly InternalPBNavigation navigation;
        private readonly bool noCrawl;
        private readonly bool parserEnabled;
        private readonly bool presenceEnabled;
        private readonly bool quickLaunchEnabled;
        private readonly InternalPBRegionalSettings regionalSettings;
        private readonly string requestAccessEmail;
        /// <summary>
        /// Stays null unless the source web has unique role assignments.
        /// </summary>
        private readonly List<InternalPBRoleAssignment> roleAssignments;
        /// <summary>
        /// Stays null unless the source web has unique role definitions.
        /// </summary>
        private readonly InternalPBRoleDefinitionList roleDefinitions;
        /// <summary>
        /// Not readonly because ProcessFolderHierarchy assigns it after construction; null until
        /// one of those overloads has run.
        /// </summary>
        private InternalPBFolder rootFolder;
        private readonly string serverRelativeUrl;
        private readonly string siteLogoDescription;
        private readonly string siteLogoUrl;
        private readonly bool syndicationEnabled;
        private readonly string theme;
        private readonly string title;
        private readonly bool treeViewEnabled;
        private readonly InternalPBUserList users;
        private readonly string webTemplate;
        /// <summary>
        /// Id of the site collection that holds this web.
        /// </summary>
        private readonly Guid site;
        /// <summary>
        /// Id of the parent web, as reported by the source.
        /// </summary>
        private readonly Guid parentWeb;
        /// <summary>
        /// Created here and handed to the root InternalPBFolder in ProcessFolderHierarchy;
        /// GetInternalPBFileObject reads from it by file id.
        /// </summary>
        private readonly InternalPBFileLocatorList fileLocators = new InternalPBFileLocatorList();

        internal string AbsoluteUrl
        {
            get
            {
                return this.absoluteUrl;
            }
        }

        /// <summary>
        /// Returns the list itself, so callers that change it change this snapshot.
        /// </summary>
        internal List<Guid> Webs
        {
            get
            {
                return this.webs;
            }
        }

        internal bool AllowAutomaticASPXPageIndexing
        {
            get
            {
                return this.allowAutomaticASPXPageIndexing;
            }
        }

        internal string AlternateCssUrl
        {
            get
            {
                return this.alternateCssUrl;
            }
        }

        internal string AlternateHeader
        {
            get
            {
                return this.alternateHeader;
            }
        }

        internal SPWeb.WebAnonymousState AnonymousState
        {
            get
            {
                return this.anonymousState;
            }
        }

        internal WebASPXPageIndexMode AspxPageIndexMode
        {
            get
            {
                return this.aspxPageIndexMode;
            }
        }

        internal bool CacheAllSchema
        {
            get
            {
                return this.cacheAllSchema;
            }
        }

        internal InternalPBContentTypeList ContentTypes
        {
            get
            {
                return this.contentTypes;
            }
        }

        internal int CurrencyLocaleId
        {
            get
            {
                return this.currencyLocaleId;
            }
        }

        internal string CustomMasterUrl
        {
            get
            {
                return this.customMasterUrl;
            }
        }

        internal string Description
        {
            get
            {
                return this.description;
            }
        }

        internal bool IncludeSupportingFolders
        {
            get
            {
                return this.includeSupportingFolders;
            }
        }

        internal uint Language
        {
            get
            {
                return this.language;
            }
        }

        internal string MasterUrl
        {
            get
            {
                return this.masterUrl;
            }
        }

        internal InternalPBNavigation Navigation
        {
            get
            {
                return this.navigation;
            }
        }

        internal bool NoCrawl
        {
            get
            {
                return this.noCrawl;
            }
        }

        internal bool ParserEnabled
        {
            get
            {
                return this.parserEnabled;
            }
        }

        internal bool PresenceEnabled
        {
            get
            {
                return this.presenceEnabled;
            }
        }

        internal bool QuickLaunchEnabled
        {
            get
            {
                return this.quickLaunchEnabled;
            }
        }

        internal string RequestAccessEmail
        {
            get
            {
                return this.requestAccessEmail;
            }
        }

        internal string ServerRelativeUrl
        {
            get
            {
                return this.serverRelativeUrl;
            }
        }

        internal string SiteLogoDescription
        {
            get
            {
                return this.siteLogoDescription;
            }
        }
        internal string SiteLogoUrl
        {
            get
            {
                return this.siteLogoUrl;
            }
        }

        internal bool SyndicationEnabled
        {
            get
            {
                return this.syndicationEnabled;
            }
        }

        internal string Title
        {
            get
            {
                return this.title;
            }
        }

        internal bool TreeViewEnabled
        {
            get
            {
                return this.treeViewEnabled;
            }
        }

        internal InternalPBUserList Users
        {
            get
            {
                return this.users;
            }
        }

        /// <summary>
        /// Null when the source author is not among the collected users, or when reading the author
        /// threw.
        /// </summary>
        internal InternalPBUser Author
        {
            get
            {
                return this.author;
            }
        }

        internal InternalPBFeatureList Features
        {
            get
            {
                return this.features;
            }
        }

        internal InternalPBGroupList Groups
        {
            get
            {
                return this.groups;
            }
        }

        /// <summary>
        /// Null when the source web has none or it could not be found in this web's or the parent's
        /// associated groups.
        /// </summary>
        internal InternalPBGroup AssociatedOwnerGroup
        {
            get
            {
                return this.associatedOwnerGroup;
            }
        }

        /// <summary>
        /// Null under the same conditions as AssociatedOwnerGroup.
        /// </summary>
        internal InternalPBGroup AssociatedVisitorGroup
        {
            get
            {
                return this.associatedVisitorGroup;
            }
        }

        internal InternalPBGroupList AssociatedGroups
        {
            get
            {
                return this.associatedGroups;
            }
        }

        internal short Configuration
        {
            get
            {
                return this.configuration;
            }
        }

        /// <summary>
        /// Returns the list itself, holding ids only.
        /// </summary>
        internal List<Guid> Lists
        {
            get
            {
                return this.lists;
            }
        }

        internal InternalPBFieldList Fields
        {
            get
            {
                return this.fields;
            }
        }

        internal Hashtable AllProperties
        {
            get
            {
                return this.allProperties;
            }
        }

        internal CultureInfo Locale
        {
            get
            {
                return this.locale;
            }
        }

        internal bool IsRootWeb
        {
            get
            {
                return this.isRootWeb;
            }
        }
        internal Guid Site
        {
            get
            {
                return this.site;
            }
        }
        internal Guid ParentWeb
        {
            get
            {
                return this.parentWeb;
            }
        }

        /// <summary>
        /// Null until ProcessFolderHierarchy has run.
        /// </summary>
        internal InternalPBFolder RootFolder
        {
            get
            {
                return this.rootFolder;
            }
        }

        /// <summary>
        /// Joins the template name and configuration number with '#': a webTemplate of "STS" with
        /// configuration 1 gives "STS#1".
        /// </summary>
        internal string WebTemplateName
        {
            get
            {
                return this.webTemplate + "#" + this.configuration;
            }
        }

        internal InternalPBAlertList Alerts
        {
            get
            {
                return this.alerts;
            }
        }

        /// <summary>
        /// Null when HasUniqueRoleDefinitions is false, since the constructors only fill it in that
        /// case.
        /// </summary>
        internal InternalPBRoleDefinitionList RoleDefinitions
        {
            get
            {
                return this.roleDefinitions;
            }
        }
        internal bool HasUniqueRoleDefinitions
        {
            get
            {
                return hasUniqueRoleDefinitions;
            }
        }

        internal bool HasUniqueRoleAssignments
        {
            get
            {
                return hasUniqueRoleAssignments;
            }
        }

        /// <summary>
        /// Null when HasUniqueRoleAssignments is false, since the constructors only fill it in that
        /// case.
        /// </summary>
        internal List<InternalPBRoleAssignment> RoleAssignments
        {
            get
            {
                return this.roleAssignments;
            }
        }

        internal InternalPBEventReceiverDefinitionList EventReceivers
        {
            get
            {
                return this.eventReceivers;
            }
        }
        /// <summary>
        /// Gets the regional settings for the web.
        /// </summary>
        /// <value>The regional settings.</value>
        internal InternalPBRegionalSettings RegionalSettings
        {
            get
            {
                return this.regionalSettings;
            }
        }

        /// <summary>
        /// Gets the web's theme.
        /// </summary>
        /// <value>The theme.</value>
        internal string Theme
        {
            get
            {
                return this.theme;
            }
        }

        /// <summary>
        /// The same list the folder pass was given, so it holds whatever that pass added.
        /// </summary>
        internal InternalPBFileLocatorList FileLocators
        {
            get
            {
                return this.fileLocators;
            }
        }

        #endregion Readonly properties

        /// <summary>Number of subwebs below this web, at any depth.</summary>
        internal int AllSubwebsCount { get; set; }

        /// <summary>The web's solution gallery (Guid.Empty where the web has none, or it needs no backup).</summary>
        internal Guid SolutionsGalleryListId { get; set; }

        /// <summary>False when a differential backup found no change of the web's own settings, lists, fields,
        /// alerts, content types, users or groups.</summary>
        private bool webChanged = true;

        /// <summary>
        /// Stays true except when the differential constructor finds neither a change type nor any
        /// change or deletion.
        /// </summary>
        internal bool IsWebChanged()
        {
            return this.webChanged;
        }

        /// <summary>The absolute URL of the web's parent: the parent web, or for a site collection's root web the
        /// address of its web application.</summary>
        internal string GetAbsoluteParentUrl()
        {
            // Trailing slashes are trimmed first so the last path segment is the web's own name;
            // for a path of /sites/a/b on a non-root web the result is the scheme and authority
            // (host and any port) followed by /sites/a.
            Uri uri = new Uri(this.absoluteUrl.TrimEnd('/'));
            string path = uri.AbsolutePath.TrimEnd('/');
            // A root web, or a web whose path is empty after trimming, has no parent path, so only
            // the scheme and authority are returned.
            if (this.isRootWeb || path.Length == 0)
            {
                return uri.GetLeftPart(UriPartial.Authority);
            }
            // A path of /a gives LastIndexOf 0 and an empty substring, so the result is the bare
            // authority as for a root web.
            return uri.GetLeftPart(UriPartial.Authority) + path.Substring(0, path.LastIndexOf('/'));
        }

        /// <summary>
        /// Counts every web below the given one at any depth: each child adds one plus its own
        /// count, so two children of which one has three children of its own give 2 + 3 = 5.
        /// </summary>
        private static int CountSubwebs(SPWeb web)
        {
            int count = 0;
            foreach (SPWeb childWeb in web.Webs)
            {
                // Each child is disposed once its subtree has been counted; the recursion
                // enumerates and disposes the grandchildren the same way.
                using (childWeb)
                {
                    count += 1 + CountSubwebs(childWeb);
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the last segment of the server-relative URL: /sites/a/b gives b, and / gives an
        /// empty string; with no slash at all LastIndexOf is -1, so the whole URL comes back.
        /// </summary>
        internal string GetSubwebUrl()
        {
            return serverRelativeUrl.Substring(serverRelativeUrl.LastIndexOf("/") + 1);
        }

        internal string GetParentUrl()
        {
            string subwebUrl = this.GetSubwebUrl();
            // Cuts the last segment off and keeps the trailing slash: /sites/a/b (10 characters,
            // segment b) gives the first 9, /sites/a/; when the segment is empty the result is
            // empty as well.
            return this.serverRelativeUrl.Substring(0, subwebUrl.Length == 0 ? 0 : this.serverRelativeUrl.Length - subwebUrl.Length);
        }

        #region Constructors

        /// <summary>
        /// Snapshot of an upgrade web object with no parent, so nothing is shared from another
        /// snapshot.
        /// </summary>
        internal InternalPBWeb(UpgradeObjects.Internal.UpgradeInternalPBWeb web) : this(web, null) { }
        /// <summary>
        /// Note that we intentionally do not throw exceptions for null parameters here because this is an internal initialization method.
        /// We trust the internal callers to pass in known-good objects here.
        /// </summary>
        internal InternalPBWeb(UpgradeObjects.Internal.UpgradeInternalPBWeb web, InternalPBWeb pbParentWeb)
            : base(web.Id, web.Name)
        {
            // One stopwatch times each phase in turn; it is stopped, logged and reset after every
            // phase so each log line covers that phase alone.
            Shared.Logger.Instance.Debug(string.Format("Backup: Web site {0}", this.Name));
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            // Scalar settings are copied first; AnonymousState and AspxPageIndexMode are cast to
            // the SharePoint enum types the fields hold.
            this.allowAutomaticASPXPageIndexing = web.AllowAutomaticASPXPageIndexing;
            this.allProperties = web.AllProperties;
            this.alternateCssUrl = web.AlternateCssUrl;
            this.alternateHeader = web.AlternateHeader;
            this.anonymousState = (SPWeb.WebAnonymousState)web.AnonymousState;
            this.aspxPageIndexMode = (WebASPXPageIndexMode)web.AspxPageIndexMode;
            this.cacheAllSchema = web.CacheAllSchema;
            this.configuration = web.Configuration;
            this.currencyLocaleId = web.CurrencyLocaleId;
            this.customMasterUrl = web.CustomMasterUrl;
            this.description = web.Description;
            this.hasUniqueRoleDefinitions = web.HasUniqueRoleDefinitions;
            this.hasUniqueRoleAssignments = web.HasUniqueRoleAssignments;
            this.includeSupportingFolders = web.IncludeSupportingFolders;
            this.isRootWeb = web.IsRootWeb;
            this.language = web.Language;
            this.locale = web.Locale;
            this.masterUrl = web.MasterUrl;
            // Navigation and regional settings are wrapped in their own snapshot types rather than
            // stored as given.
            this.navigation = new InternalPBNavigation(web.Navigation);
            this.noCrawl = web.NoCrawl;
            this.parserEnabled = web.ParserEnabled;
            this.presenceEnabled = web.PresenceEnabled;
            this.quickLaunchEnabled = web.QuickLaunchEnabled;
            this.regionalSettings = new InternalPBRegionalSettings(web.RegionalSettings);
            this.requestAccessEmail = web.RequestAccessEmail;
            this.serverRelativeUrl = web.ServerRelativeUrl;
            this.siteLogoDescription = web.SiteLogoDescription;
            this.siteLogoUrl = web.SiteLogoUrl;
            this.syndicationEnabled = web.SyndicationEnabled;
            this.theme = web.Theme;
            this.title = web.Title;
            this.treeViewEnabled = web.TreeViewEnabled;
            this.absoluteUrl = web.AbsoluteUrl;
            this.site = web.Site;
            this.webTemplate = web.WebTemplate;
            this.parentWeb = web.ParentWeb;
            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get properties for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            // A user the parent snapshot already holds, matched on Sid and login name, is taken
            // from the parent so both snapshots share one object; otherwise a new snapshot is
            // added unless this list already has a match, which drops duplicates.
            this.users = new InternalPBUserList(web.Users.Count);
            foreach (UpgradeObjects.Internal.UpgradeInternalPBUser user in web.Users)
            {
                //For sites beneath the root site collection IIS site, we get the user list from the parent site.
                if (pbParentWeb != null && pbParentWeb.Users.ContainsUser(user.Sid, user.LoginName))
                    this.users.Add(pbParentWeb.users.GetUser(user.Sid, user.LoginName));
                else if (!this.users.ContainsUser(user.Sid, user.LoginName))
                    this.users.Add(new InternalPBUser(user));
            }

            try
            {
                // The author is looked up only in the users just collected, so this must run after
                // the user loop; a missing author leaves the field null.
                if (this.users.ContainsUser(web.Author.Sid, web.Author.LoginName))
                    this.author = this.users.GetUser(web.Author.Sid, web.Author.LoginName);
            }
            catch (Exception ex)
            {
                // Any failure while reading the author is logged at debug level and construction
                // goes on without an author.
                Shared.Logger.Instance.Debug(string.Format("Could not retrieve author for web site {0} because of: {1}", web.Name, ex.Message), ex);
            }

            //Load the list of groups
            //The collection of owners are needed by the SetOwner method and must be supplied at the time of instantiation
            List<UpgradeObjects.Internal.UpgradeInternalPBGroup> tmpGroups = web.Groups;
            //the Add method in PBGroupList requires the owner to be set
            this.groups = new InternalPBGroupList(tmpGroups.Count);
            // First pass, keyed by group name: groups the parent holds are shared, others become
            // new snapshots given this web's users and group list, and repeated names are skipped.
            foreach (UpgradeObjects.Internal.UpgradeInternalPBGroup group in tmpGroups)
            {
                //First we add all the groups to the group list
                if (pbParentWeb != null && pbParentWeb.Groups.ContainsKey(group.Name))
                {
                    this.groups.Add(pbParentWeb.Groups[group.Name]);
                }
                else if (!this.groups.ContainsKey(group.Name))
                {
                    this.groups.Add(new InternalPBGroup(group, this.users, this.groups));
                }
            }
            // Second pass, run only after every group is in the list, because an owning group may
            // come later in the enumeration than the group it owns.
            foreach (UpgradeObjects.Internal.UpgradeInternalPBGroup pbGr in web.Groups)
            {
                // Every name enumerated here was added in the first pass, either from the parent
                // or as a new snapshot, so this lookup finds it.
                InternalPBGroup currentPbGr = this.Groups[pbGr.Name];
                //the owner might be a user...
                if ((pbGr.Owner is UpgradeObjects.Internal.UpgradeInternalPBGroup) && currentPbGr.Owner == null)
                {
                    UpgradeObjects.Internal.UpgradeInternalPBGroup g = (UpgradeObjects.Internal.UpgradeInternalPBGroup)pbGr.Owner;

                    // The owning group is looked for in the parent snapshot first, then in this
                    // web's own groups.
                    if (pbParentWeb != null && pbParentWeb.Groups.ContainsKey(g.Name))
                        currentPbGr.Owner = pbParentWeb.groups[g.Name];
                    else if (this.groups.ContainsKey(g.Name))
                        currentPbGr.Owner = this.groups[g.Name];
                    else
                    {
                        //We are putting this message in the log file
                        Shared.Logger.Instance.Debug(string.Format("Unable to resolve owner {0} of group {1} back to a group in web or parent web.  Setting to self-owned.", g.Name, pbGr.Name));
                        // When the owning group is found in neither place, the group is made its
                        // own owner so Owner is never left null.
                        currentPbGr.Owner = currentPbGr;
                    }
                }
            }

            // Membership is tested by group Id and the entry is then fetched by name; a group
            // found in neither this web's nor the parent's list gets a new snapshot that is added
            // only to associatedGroups.
            List<UpgradeObjects.Internal.UpgradeInternalPBGroup> tmpAGroups = web.AssociatedGroups;
            this.associatedGroups = new InternalPBGroupList(tmpAGroups.Count);
            //some properties require us to store associated groups for later operations.
            foreach (UpgradeObjects.Internal.UpgradeInternalPBGroup group in tmpAGroups)
            {
                if (this.groups.ContainsKey(group.Id))
                {
                    this.associatedGroups.Add(this.groups[group.Name]);
                }
                else if (pbParentWeb != null && pbParentWeb.Groups.ContainsKey(group.Id))
                {
                    this.associatedGroups.Add(pbParentWeb.Groups[group.Name]);
                }
                else
                {
                    this.associatedGroups.Add(new InternalPBGroup(group, this.users, this.groups));
                }
            }

            // The owner group is taken from this web's associated groups, else from the parent's;
            // if both miss, the field stays null.
            if (web.AssociatedOwnerGroup != null)
            {
                if (this.associatedGroups.ContainsKey(web.AssociatedOwnerGroup.Name))
                {
                    this.associatedOwnerGroup = this.associatedGroups[web.AssociatedOwnerGroup.Name];
                }
                else if (pbParentWeb != null && pbParentWeb.AssociatedGroups.ContainsKey(web.AssociatedOwnerGroup.Name))
                {
                    this.associatedOwnerGroup = pbParentWeb.AssociatedGroups[web.AssociatedOwnerGroup.Name];
                }
            }

            // Resolved the same way as the owner group, from this web's associated groups first
            // and then the parent's.
            if (web.AssociatedVisitorGroup != null)
            {
                if (this.associatedGroups.ContainsKey(web.AssociatedVisitorGroup.Name))
                {
                    this.associatedVisitorGroup = this.associatedGroups[web.AssociatedVisitorGroup.Name];
                }
                else if (pbParentWeb != null && pbParentWeb.AssociatedGroups.ContainsKey(web.AssociatedVisitorGroup.Name))
                {
                    this.associatedVisitorGroup = pbParentWeb.AssociatedGroups[web.AssociatedVisitorGroup.Name];
                }
            }

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get users & groups for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            // Role definitions are collected only when the web does not inherit them, and repeated
            // Ids are skipped.
            if (this.HasUniqueRoleDefinitions)
            {
               List<UpgradeObjects.Internal.UpgradeInternalPBRoleDefinition> roleDefinitions = web.RoleDefinitions;
               this.roleDefinitions = new InternalPBRoleDefinitionList(roleDefinitions.Count);
               foreach (UpgradeObjects.Internal.UpgradeInternalPBRoleDefinition roleDefinition in roleDefinitions)
               {
                   if (!this.roleDefinitions.ContainsKey(roleDefinition.Id))
                   {
                       this.roleDefinitions.Add(new InternalPBRoleDefinition(roleDefinition));
                   }
               }
            }

            // Every role assignment is kept, with no duplicate check, and each is given this
            // snapshot as its web.
            if (this.HasUniqueRoleAssignments)
            {
                List<UpgradeObjects.Internal.UpgradeInternalPBRoleAssignment> roleAssignments = web.RoleAssignments;
                this.roleAssignments = new List<InternalPBRoleAssignment>(roleAssignments.Count);
                foreach (UpgradeObjects.Internal.UpgradeInternalPBRoleAssignment roleAssignment in roleAssignments)
                {
                    this.roleAssignments.Add(new InternalPBRoleAssignment(roleAssignment, this));
                }
            }

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get role definitions/assignments for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            // Features are keyed by Id; the parent's object is shared when it holds the same Id,
            // otherwise a new one is made from the feature's Id and name unless already present.
            this.features = new InternalPBFeatureList();
            foreach (UpgradeObjects.Internal.UpgradeInternalPBFeature feature in web.Features)
            {
                if (pbParentWeb != null && pbParentWeb.Features.ContainsKey(feature.Id))
                    this.features.Add(pbParentWeb.Features[feature.Id]);
                else if (!this.features.ContainsKey(feature.Id))
                {
                    //Since the feature class at this level should never have the definition information or Guid setters, 
                    //I retrieve that information from the feature here.
                    this.features.Add(new InternalPBFeature(feature.Id, feature.Name));
                }
            }
            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get features for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            // Fields are keyed by Id; a field the parent already holds is shared, otherwise a new
            // snapshot is added unless the Id is already present.
            List<UpgradeObjects.Internal.UpgradeInternalPBField> tmpFields = web.Fields;
            this.fields = new InternalPBFieldList(tmpFields.Count);
            foreach (UpgradeObjects.Internal.UpgradeInternalPBField field in tmpFields)
            {
                if (pbParentWeb != null && pbParentWeb.Fields.ContainsKey(field.Id))
                    this.fields.Add(pbParentWeb.Fields[field.Id]);
                else if (!this.fields.ContainsKey(field.Id))
                    this.fields.Add(new InternalPBField(field));
            }


            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get fields for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            List<UpgradeObjects.Internal.UpgradeInternalPBContentType> tmpContentTypes = web.ContentTypes;
            this.contentTypes = new InternalPBContentTypeList(tmpContentTypes.Count);
            foreach (UpgradeObjects.Internal.UpgradeInternalPBContentType contentType in tmpContentTypes)
            {
                //Special case for content types with no parents.  
                //A Sharepoint Error will stop the Backup process if we proceed normally in this case, and we do not 
                //want that to happen.
                if (contentType.Id.ToString() == "0x") continue;

                // Content types are keyed by the string form of their Id, so a repeated Id is
                // added only once.
                if (!this.contentTypes.ContainsKey(contentType.Id.ToString()))
                    this.contentTypes.Add(new InternalPBContentType(contentType, this));
            }
            // Sorting runs once, after every content type is collected, so the order given by the
            // source does not matter.
            this.contentTypes.SortIntoHierarchicalOrder();

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get content types for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            // Alerts and, below, event receivers are never shared with the parent; each is keyed
            // by Id and repeats are skipped.
            List<UpgradeObjects.Internal.UpgradeInternalPBAlert> tmpAlerts = web.Alerts;
            this.alerts = new InternalPBAlertList(tmpAlerts.Count);
            foreach (UpgradeObjects.Internal.UpgradeInternalPBAlert alert in tmpAlerts)
            {
                if (!this.alerts.ContainsKey(alert.Id))
                    this.alerts.Add(new InternalPBAlert(alert));
            }

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get alerts for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            List<UpgradeObjects.Internal.UpgradeInternalPBEventReceiverDefinition> tmpEventReceivers = web.EventReceivers;
            this.eventReceivers = new InternalPBEventReceiverDefinitionList(tmpEventReceivers.Count);
            foreach (UpgradeObjects.Internal.UpgradeInternalPBEventReceiverDefinition eventReceiver in tmpEventReceivers)
            {
                if (!this.eventReceivers.ContainsKey(eventReceiver.Id))
                    this.eventReceivers.Add(new InternalPBEventReceiverDefinition(eventReceiver));
            }

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get event receivers for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            // Only the ids of lists accepted by IsListValidForBackup are kept; this path never
            // sets SolutionsGalleryListId, so it stays Guid.Empty.
            List<UpgradeObjects.Internal.UpgradeInternalPBList> tmpLists = web.Lists;
            this.lists = new List<Guid>(tmpLists.Count);
            foreach (UpgradeObjects.Internal.UpgradeInternalPBList list in tmpLists)
            {
                //Identify lists that we want to explicitly ignore...
                if (SPObjectHelper.IsListValidForBackup(list, isRootWeb, false))
                {
                    this.lists.Add(list.Id);
                }
            }

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get lists/list items for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();

            // The upgrade object gives only child ids, so AllSubwebsCount here counts direct
            // children only, not deeper webs.
            foreach (Guid childId in web.Webs)
            {
                this.webs.Add(childId);
            }
            this.AllSubwebsCount = this.webs.Count;
        }

        /// <summary>
        /// The web the backup is working on (SPDisposableObjectWrapper's SPWeb), below its parent web's catalog.
        /// </summary>
        internal InternalPBWeb(InternalPBWeb pbParentWeb, IList<Shared.Service.Backup.OperationMessage> operationMessages)
            : this(null, SPDisposableObjectWrapper.Instance.SPWeb, pbParentWeb, operationMessages) { }

        /// <summary>
        /// The web the differential backup is working on, with what changed in it since the full backup.
        /// </summary>
        internal InternalPBWeb(Shared.DifferentialChangeType webChangeType, InternalPBWeb pbParentWeb, Dictionary<Guid, SPChangeList> changeLists,
            Dictionary<Guid, SPChangeField> changeFields, Dictionary<Guid, SPChangeAlert> changeAlerts,
            Dictionary<SPContentTypeId, SPChangeContentType> changeContentTypes, Dictionary<int, SPChangeUser> changeUsers,
            Dictionary<int, SPChangeGroup> changeGroups, IEnumerable<int> siteDeletedUsers, IEnumerable<int> siteDeletedGroups)
            : this(pbParentWeb, null)
        {
            // The whole web snapshot is built by the chained constructor before the change type is
            // recorded, whatever that type is.
            this.ChangeType = webChangeType;
            // True when the change type is anything but None, NoChange or NoChanges, or any change
            // dictionary has entries, or any site user or group was deleted; a NoChange web with
            // all dictionaries empty and no deletions gives false, while one alert change alone
            // gives true. The dictionaries are read with Count, so none may be null.
            this.webChanged = (webChangeType != Shared.DifferentialChangeType.None && webChangeType != Shared.DifferentialChangeType.NoChange
                               && webChangeType != Shared.DifferentialChangeType.NoChanges)
                              || changeLists.Count > 0 || changeFields.Count > 0 || changeAlerts.Count > 0 || changeContentTypes.Count > 0
                              || changeUsers.Count > 0 || changeGroups.Count > 0
                              || System.Linq.Enumerable.Any(siteDeletedUsers) || System.Linq.Enumerable.Any(siteDeletedGroups);
        }

        /// <summary>
        /// Live web with no parent snapshot, so nothing is shared.
        /// </summary>
        internal InternalPBWeb(PartialBackupEngine backupEngine, SPWeb web, IList<Melretro.Dorvetro.Shared.Service.Backup.OperationMessage> operationMessages) : this(backupEngine, web, null, operationMessages) { }

        internal InternalPBWeb(PartialBackupEngine backupEngine, SPWeb web, InternalPBWeb pbParentWeb, IList<Melretro.Dorvetro.Shared.Service.Backup.OperationMessage> operationMessages)
            : base(web.ID, web.Name)
        {
            // Same phases and timing as the upgrade constructor, read from the live SPWeb.
            Shared.Logger.Instance.Debug(string.Format("Backup: Web site {0}", this.Name));
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            this.allowAutomaticASPXPageIndexing = web.AllowAutomaticASPXPageIndexing;
            this.allProperties = web.AllProperties;
            this.alternateCssUrl = web.AlternateCssUrl;
            this.alternateHeader = web.AlternateHeader;
            this.anonymousState = web.AnonymousState;
            this.aspxPageIndexMode = web.ASPXPageIndexMode;
            this.cacheAllSchema = web.CacheAllSchema;
            this.configuration = web.Configuration;
            this.currencyLocaleId = web.CurrencyLocaleID;
            this.customMasterUrl = web.CustomMasterUrl;
            this.description = web.Description;
            this.hasUniqueRoleDefinitions = web.HasUniqueRoleDefinitions;
            this.hasUniqueRoleAssignments = web.HasUniqueRoleAssignments;
            this.includeSupportingFolders = web.IncludeSupportingFolders;
            this.isRootWeb = web.IsRootWeb;
            this.language = web.Language;
            this.locale = web.Locale;
            this.masterUrl = web.MasterUrl;
            this.navigation = new InternalPBNavigation(web.Navigation);
            this.noCrawl = web.NoCrawl;
            this.parserEnabled = web.ParserEnabled;
            this.presenceEnabled = web.PresenceEnabled;
            this.quickLaunchEnabled = web.QuickLaunchEnabled;
            this.regionalSettings = new InternalPBRegionalSettings(web.RegionalSettings);
            this.requestAccessEmail = web.RequestAccessEmail;
            this.serverRelativeUrl = web.ServerRelativeUrl;
            this.siteLogoDescription = web.SiteLogoDescription;
            this.siteLogoUrl = web.SiteLogoUrl;
            this.syndicationEnabled = web.SyndicationEnabled;
            this.theme = web.Theme;
            this.title = web.Title;
            this.treeViewEnabled = web.TreeViewEnabled;
            // The absolute URL comes from SPWeb.Url and the site id from the web's SPSite.
            this.absoluteUrl = web.Url;
            this.site = web.Site.ID;
            this.webTemplate = web.WebTemplate;
            this.parentWeb = web.ParentWebId;
            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get properties for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            // Users come from the site collection's user list (SiteUsers), not the web's own
            // users, and are shared with the parent or deduplicated as in the upgrade constructor.
            SPUserCollection siteUsers = web.SiteUsers;
            this.users = new InternalPBUserList(siteUsers.Count);
            foreach (SPUser user in siteUsers)
            {
                //For sites beneath the root site collection IIS site, we get the user list from the parent site.
                if (pbParentWeb != null && pbParentWeb.Users.ContainsUser(user.Sid, user.LoginName)) 
                    this.users.Add(pbParentWeb.users.GetUser(user.Sid, user.LoginName));
                else if (!this.users.ContainsUser(user.Sid, user.LoginName))
                    this.users.Add(new InternalPBUser(user));
            }

            try
            {
                // Runs after the user loop because the author is looked up only among the users
                // just collected.
                if (this.users.ContainsUser(web.Author.Sid, web.Author.LoginName))
                    this.author = this.users.GetUser(web.Author.Sid, web.Author.LoginName);
            }
            catch (Exception ex)
            {
                Shared.Logger.Instance.Debug(string.Format("Could not retrieve author for web site {0} because of: {1}", web.Name, ex.Message), ex);
            }

            //Load the list of groups
            //The collection of owners are needed by the SetOwner method and must be supplied at the time of instantiation
            SPGroupCollection tmpGroups = web.Groups;
            //the Add method in PBGroupList requires the owner to be set
            this.groups = new InternalPBGroupList(tmpGroups.Count);
            // First pass over groups by name; see the upgrade constructor for the sharing and
            // duplicate rules.
            foreach (SPGroup group in tmpGroups)
            {
                //First we add all the groups to the group list
                if (pbParentWeb != null && pbParentWeb.Groups.ContainsKey(group.Name))
                {
                    this.groups.Add(pbParentWeb.Groups[group.Name]);
                }
                else if (!this.groups.ContainsKey(group.Name))
                {
                    this.groups.Add(new InternalPBGroup(group, this.users, this.groups));
                }
            }
            // Owner pass, after every group has been added, so an owning group that comes later in
            // the collection can still be found.
            foreach (SPGroup group in web.Groups)
            {
                // Every name in web.Groups was added in the first pass, so this lookup finds it.
                InternalPBGroup pbGrp = this.Groups[group.Name];
                //the owner might be a user...
                if ((group.Owner is SPGroup) && pbGrp.Owner == null)
                {
                    SPGroup g = (SPGroup)group.Owner;

                    if (pbParentWeb != null && pbParentWeb.Groups.ContainsKey(g.Name))
                        pbGrp.Owner = pbParentWeb.groups[g.Name];
                    else if (this.groups.ContainsKey(g.Name))
                        pbGrp.Owner = this.groups[g.Name];
                    else
                    {
                        //We are putting this message in the log file
                        Shared.Logger.Instance.Debug(string.Format("Unable to resolve owner {0} of group {1} back to a group in web or parent web.  Setting to self-owned.", g.Name, group.Name));
                        // Unresolved owning groups fall back to self-ownership, so Owner is never
                        // left null.
                        pbGrp.Owner = pbGrp;
                    }
                }
            }

            // As in the upgrade constructor, membership is tested by group ID and the entry is
            // fetched by name.
            IList<SPGroup> aGroups = web.AssociatedGroups;
            this.associatedGroups = new InternalPBGroupList(aGroups.Count);
            //some properties require us to store associated groups for later operations.
            foreach (SPGroup group in aGroups)
            {
                if (this.groups.ContainsKey(group.ID))
                {
                    this.associatedGroups.Add(this.groups[group.Name]);
                }
                else if (pbParentWeb != null && pbParentWeb.Groups.ContainsKey(group.ID))
                {
                    this.associatedGroups.Add(pbParentWeb.Groups[group.Name]);
                }
                else
                {
                    this.associatedGroups.Add(new InternalPBGroup(group, this.users, this.groups));
                }
            }

            // Owner and visitor groups are resolved from this web's associated groups, then from
            // the parent's, and otherwise stay null.
            if (web.AssociatedOwnerGroup != null)
            {
                if (this.associatedGroups.ContainsKey(web.AssociatedOwnerGroup.Name))
                {
                    this.associatedOwnerGroup = this.associatedGroups[web.AssociatedOwnerGroup.Name];
                }
                else if (pbParentWeb != null && pbParentWeb.AssociatedGroups.ContainsKey(web.AssociatedOwnerGroup.Name))
                {
                    this.associatedOwnerGroup = pbParentWeb.AssociatedGroups[web.AssociatedOwnerGroup.Name];
                }
            }

            if (web.AssociatedVisitorGroup != null)
            {
                if (this.associatedGroups.ContainsKey(web.AssociatedVisitorGroup.Name))
                {
                    this.associatedVisitorGroup = this.associatedGroups[web.AssociatedVisitorGroup.Name];
                }
                else if (pbParentWeb != null && pbParentWeb.AssociatedGroups.ContainsKey(web.AssociatedVisitorGroup.Name))
                {
                    this.associatedVisitorGroup = pbParentWeb.AssociatedGroups[web.AssociatedVisitorGroup.Name];
                }
            }

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get users & groups for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            // Collected only when the web does not inherit role definitions; repeated Ids are
            // skipped.
            if (this.HasUniqueRoleDefinitions)
            {
                SPRoleDefinitionCollection roleDefinitions = web.RoleDefinitions;
                this.roleDefinitions = new InternalPBRoleDefinitionList(roleDefinitions.Count);
                foreach (SPRoleDefinition roleDefinition in roleDefinitions)
                {
                    if (!this.roleDefinitions.ContainsKey(roleDefinition.Id))
                    {
                        this.roleDefinitions.Add(new InternalPBRoleDefinition(roleDefinition));
                    }
                }
            }

            if (this.HasUniqueRoleAssignments)
            {
                SPRoleAssignmentCollection roleAssignments = web.RoleAssignments;
                this.roleAssignments = new List<InternalPBRoleAssignment>(roleAssignments.Count);
                foreach (SPRoleAssignment roleAssignment in roleAssignments)
                {
                    // Unlike the upgrade path, each assignment here is also given this web's Id.
                    this.roleAssignments.Add(new InternalPBRoleAssignment(roleAssignment, this.Id, this));
                }
            }

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get role definitions/assignments for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            this.features = new InternalPBFeatureList();
            foreach (SPFeature feature in web.Features)
            {
                // Features are keyed by DefinitionId and shared with the parent when it holds the
                // same one.
                if (pbParentWeb != null && pbParentWeb.Features.ContainsKey(feature.DefinitionId))
                    this.features.Add(pbParentWeb.Features[feature.DefinitionId]);
                else if (!this.features.ContainsKey(feature.DefinitionId)) 
                {
                    // Only the name is read from the definition, so a feature without one is still
                    // recorded, with a null name.
                    if (feature.Definition != null)
                    {
                        this.features.Add(new InternalPBFeature(feature.DefinitionId, feature.Definition.Name));
                    }
                    else //Some Visio Services features return Definition == null, we have to work with them...
                    {
                        this.features.Add(new InternalPBFeature(feature.DefinitionId, null));
                    }
                }
            }
            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get features for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            // Fields follow the same Id-keyed sharing with the parent as features.
            SPFieldCollection tmpFields = web.Fields;
            this.fields = new InternalPBFieldList(tmpFields.Count);
            foreach (SPField field in tmpFields)
            {
                if (pbParentWeb != null && pbParentWeb.Fields.ContainsKey(field.Id))
                    this.fields.Add(pbParentWeb.Fields[field.Id]);
                else if (!this.fields.ContainsKey(field.Id))
                    this.fields.Add(new InternalPBField(field));
            }

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get fields for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            SPContentTypeCollection tmpContentTypes = web.ContentTypes;
            this.contentTypes = new InternalPBContentTypeList(tmpContentTypes.Count);
            foreach (SPContentType contentType in tmpContentTypes)
            {
                //Special case for content types with no parents.  
                //A Sharepoint Error will stop the Backup process if we proceed normally in this case, and we do not 
                //want that to happen.
                if (contentType.Id.ToString() == "0x") continue;

                if (!this.contentTypes.ContainsKey(contentType.Id.ToString()))
                    this.contentTypes.Add(new InternalPBContentType(contentType, this));
            }
            // Sorting runs once, after the whole collection has been added.
            this.contentTypes.SortIntoHierarchicalOrder();

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get content types for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            SPAlertCollection tmpAlerts = web.Alerts;
            this.alerts = new InternalPBAlertList(tmpAlerts.Count);
            foreach (SPAlert alert in tmpAlerts)
            {
                // Alerts and event receivers are keyed by their Id and never shared with the
                // parent.
                if (!this.alerts.ContainsKey(alert.ID)) 
                    this.alerts.Add(new InternalPBAlert(alert));
            }

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get alerts for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            SPEventReceiverDefinitionCollection tmpEventReceivers = web.EventReceivers;
            this.eventReceivers = new InternalPBEventReceiverDefinitionList(tmpEventReceivers.Count);
            foreach (SPEventReceiverDefinition eventReceiver in tmpEventReceivers)
            {
                if (!this.eventReceivers.ContainsKey(eventReceiver.Id))
                    this.eventReceivers.Add(new InternalPBEventReceiverDefinition(eventReceiver));
            }

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get event receivers for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();
            stopWatch.Start();

            // Uses a different IsListValidForBackup overload from the upgrade path, with no
            // root-web argument.
            SPListCollection tmpLists = web.Lists;
            this.lists = new List<Guid>(tmpLists.Count);
            foreach (SPList list in tmpLists)
            {
                //Identify lists that we want to explicitly ignore...
                if (SPObjectHelper.IsListValidForBackup(list, false))
                {
                    this.lists.Add(list.ID);
                }
                // Checked whether or not the list passed the filter above; if a web had several
                // solution catalogs the last one enumerated would win.
                if (list.BaseTemplate == SPListTemplateType.SolutionCatalog)
                {
                    this.SolutionsGalleryListId = list.ID;
                }
            }

            stopWatch.Stop();
            Shared.Logger.Instance.Debug(string.Format("Elapsed time to get lists/list items for web: {0} ms", stopWatch.ElapsedMilliseconds));
            stopWatch.Reset();

            // Each child's ID is kept, and the total grows by one plus the child's own
            // descendants, so AllSubwebsCount covers every depth: children with 0 and 3
            // descendants give 1 + 1 + 3 = 5.
            foreach (SPWeb childWeb in web.Webs)
            {
                // Each enumerated child is disposed after its ID is read and its subtree counted.
                using (childWeb)
                {
                    this.webs.Add(childWeb.ID);
                    this.AllSubwebsCount += 1 + CountSubwebs(childWeb);
                }
            }           
        }
        #endregion Constructors

        /// <summary>
        /// Opens the object and data streams for this web's Id, builds the root folder tree from
        /// the upgrade object into them, and flushes both before they are disposed.
        /// </summary>
        internal void ProcessFolderHierarchy(PartialBackupEngine backupEngine, UpgradeObjects.Internal.UpgradeInternalPBWeb spWeb, IList<Melretro.Dorvetro.Shared.Service.Backup.OperationMessage> operationMessages)
        {
            CompressionOutputStream folderObjectStream = CompressedFileHelper.InitializeFileObjectStream(backupEngine, this.Id);
            CompressionOutputStream folderDataStream = CompressedFileHelper.InitializeFileDataStream(backupEngine, this.Id);

            using (folderObjectStream)
            {
                using (folderDataStream)
                {
                    // The root folder receives fileLocators and this snapshot, so any file
                    // locations it records land in this web's list.
                    rootFolder = new InternalPBFolder(backupEngine, spWeb.RootFolder, folderObjectStream, folderDataStream, fileLocators, this, true);
                    // Both streams are flushed inside their using blocks, before disposal; the
                    // data stream is disposed first, then the object stream.
                    folderObjectStream.Flush();
                    folderDataStream.Flush();
                }
            }
        }

        /// <summary>
        /// Archives the folders and files of the web (SPDisposableObjectWrapper's SPWeb) that lie outside its lists.
        /// </summary>
        internal void ProcessFolderHierarchy(PartialBackupEngine backupEngine)
        {
            // The null is cast so the call binds to the change-dictionary overload; two bare nulls
            // would match both three-argument overloads.
            this.ProcessFolderHierarchy(backupEngine, (Dictionary<Guid, SPChangeFolder>)null, null);
        }

        /// <summary>
        /// Archives the folders of the web that lie outside its lists; with the changes of a differential backup, only
        /// the files that changed since the full backup.
        /// </summary>
        internal void ProcessFolderHierarchy(PartialBackupEngine backupEngine, Dictionary<Guid, SPChangeFolder> changeFolders, Dictionary<Guid, SPChangeFile> changeFiles)
        {
            // Same stream setup, flush and disposal order as the upgrade overload.
            CompressionOutputStream folderObjectStream = CompressedFileHelper.InitializeFileObjectStream(backupEngine, this.Id);
            CompressionOutputStream folderDataStream = CompressedFileHelper.InitializeFileDataStream(backupEngine, this.Id);

            using (folderObjectStream)
            {
                using (folderDataStream)
                {
                    // The root folder is read from the wrapper's current SPWeb, not from a
                    // parameter, so that wrapper must point at the web this snapshot describes;
                    // only changeFiles is handed on, and changeFolders goes no further.
                    rootFolder = new InternalPBFolder(SPDisposableObjectWrapper.Instance.SPWeb.RootFolder, null, this.Id, folderObjectStream, folderDataStream,
                                                      fileLocators, this, true, backupEngine.OperationMessages, changeFiles);
                    folderObjectStream.Flush();
                    folderDataStream.Flush();
                }
            }
        }

        /// <summary>
        /// Looks the file up in fileLocators by id and reads it through FileObjectStream, so
        /// ProcessFolderHierarchy must have run first for any locator to exist.
        /// </summary>
        internal InternalPBFile GetInternalPBFileObject(Guid fileObjectId)
        {
            return CompressedFileHelper.GetInternalPBFileObject(fileLocators[fileObjectId], FileObjectStream);
        }
    }
}
