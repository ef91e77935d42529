/*
 * Serializable record of a site, with its settings, lock flags, features, quota and three embedded
 * user records. Its webs appear only as Guids in RootWeb and AllWebs, so the web objects
 * themselves cannot be reached from an instance of this class.
 */
using System;
using System.Collections.Generic;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBSite : UpgradeInternalPBSerializedObject
{
    public string Url { get; set; }
    public Guid RootWeb { get; set; }
    public List<Guid> AllWebs { get; set; }
    public string LockIssue { get; set; }
    public string PortalName { get; set; }
    public string PortalUrl { get; set; }
    public bool ReadLocked { get; set; }
    /// <summary>
    /// ReadLocked and ReadOnly are independent flags, and nothing here enforces any combination of
    /// them with LockIssue.
    /// </summary>
    public bool ReadOnly { get; set; }
    public bool SyndicationEnabled { get; set; }
    public List<UpgradeInternalPBFeature> Features { get; set; }
    public UpgradeInternalPBUser Owner { get; set; }
    public UpgradeInternalPBQuota Quota { get; set; }
    public UpgradeInternalPBUser SecondaryContact { get; set; }
    public UpgradeInternalPBUser SystemAccount { get; set; }
    public int Zone { get; set; }
    public Guid WebApplication { get; set; }
    /// <summary>
    /// Locale is a uint here, unlike the CultureInfo used for UpgradeInternalPBWeb.Locale, so
    /// comparing the two needs a conversion.
    /// </summary>
    public uint Locale { get; set; }
    public bool HostHeaderIsSiteName { get; set; }
    public string WebTemplate { get; set; }
    public short Configuration { get; set; }
    public string WebTemplateName { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
}
