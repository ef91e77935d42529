/*
 * Serializable snapshot of one web with its settings and content, kept as auto-properties without
 * behaviour. Lists, fields, users, groups, files, folders, alerts and role data are embedded as
 * nested objects. The site, the parent web and the webs below are stored only as Guid values, so
 * the web tree cannot be reached from one instance alone. Id, Name and DisplayName come from
 * UpgradeInternalPBSerializedObject.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBWeb : UpgradeInternalPBSerializedObject
{
    public string AbsoluteUrl { get; set; }
    /// <summary>
    /// Webs holds Guids only, not web objects, and a null list and an empty list are different
    /// states that a reader must handle.
    /// </summary>
    public List<Guid> Webs { get; set; }
    public bool AllowAutomaticASPXPageIndexing { get; set; }
    public string AlternateCssUrl { get; set; }
    public string AlternateHeader { get; set; }
    public int AnonymousState { get; set; }
    public int AspxPageIndexMode { get; set; }
    public bool CacheAllSchema { get; set; }
    public List<UpgradeInternalPBContentType> ContentTypes { get; set; }
    public int CurrencyLocaleId { get; set; }
    public string CustomMasterUrl { get; set; }
    public string Description { get; set; }
    public bool IncludeSupportingFolders { get; set; }
    public uint Language { get; set; }
    public string MasterUrl { get; set; }
    public UpgradeInternalPBNavigation Navigation { get; set; }
    public bool NoCrawl { get; set; }
    public bool ParserEnabled { get; set; }
    public bool PresenceEnabled { get; set; }
    public bool QuickLaunchEnabled { get; set; }
    public string RequestAccessEmail { get; set; }
    public string ServerRelativeUrl { get; set; }
    public string SiteLogoDescription { get; set; }
    public string SiteLogoUrl { get; set; }
    public bool SyndicationEnabled { get; set; }
    public string Title { get; set; }
    public bool TreeViewEnabled { get; set; }
    public List<UpgradeInternalPBUser> Users { get; set; }
    public UpgradeInternalPBUser Author { get; set; }
    public List<UpgradeInternalPBFeature> Features { get; set; }
    public List<UpgradeInternalPBGroup> Groups { get; set; }
    /// <summary>
    /// AssociatedOwnerGroup, AssociatedVisitorGroup and AssociatedGroups are separate from Groups,
    /// and no code here ties them to entries in Groups.
    /// </summary>
    public UpgradeInternalPBGroup AssociatedOwnerGroup { get; set; }
    public UpgradeInternalPBGroup AssociatedVisitorGroup { get; set; }
    public List<UpgradeInternalPBGroup> AssociatedGroups { get; set; }
    public string WebTemplate { get; set; }
    public short Configuration { get; set; }
    public List<UpgradeInternalPBList> Lists { get; set; }
    public List<UpgradeInternalPBField> Fields { get; set; }
    /// <summary>
    /// Non-generic Hashtable: keys and values are typed object, so callers cast on read, and every
    /// stored value must itself be serializable for the web to serialize.
    /// </summary>
    public Hashtable AllProperties { get; set; }
    /// <summary>
    /// Locale is a CultureInfo here, while Language and UpgradeInternalPBSite.Locale are uint
    /// values, so comparing them needs a conversion.
    /// </summary>
    public CultureInfo Locale { get; set; }
    public List<UpgradeInternalPBFile> AllFiles { get; set; }
    public bool IsRootWeb { get; set; }
    public Guid Site { get; set; }
    public Guid ParentWeb { get; set; }
    public UpgradeInternalPBFolder RootFolder { get; set; }
    public List<UpgradeInternalPBAlert> Alerts { get; set; }
    public List<UpgradeInternalPBRoleDefinition> RoleDefinitions { get; set; }
    public bool HasUniqueRoleDefinitions { get; set; }
    public bool HasUniqueRoleAssignments { get; set; }
    public List<UpgradeInternalPBRoleAssignment> RoleAssignments { get; set; }
    public List<UpgradeInternalPBEventReceiverDefinition> EventReceivers { get; set; }
    public UpgradeInternalPBRegionalSettings RegionalSettings { get; set; }
    public string Theme { get; set; }
    public List<UpgradeInternalPBFolder> AllFolders { get; set; }
}
