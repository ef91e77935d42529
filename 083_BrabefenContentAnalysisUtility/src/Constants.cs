/*
 * Shared constants: configuration names, fixed GUIDs for kinds of audit events, and GUIDs for two
 * application roles. The structs only group static members; AppId is the one computed value,
 * parsing SettingHelper's setting on each access and yielding Guid.Empty when it does not parse.
 */
using System;

namespace Brabefen.ContentAnalysis.Utility
{
    public struct WellKnownSettingNames
    {
        /// <summary>
        /// Name under which Logger.Instance looks up its connection string in the configuration
        /// file when the Log4NetAppender setting is not FileSystem.
        /// </summary>
        public const string BrabefenScmStorage = "ConnectionString";

        public const string AppName = "MCS.CA.Admin";

        public static readonly Guid AdminCenterAppId = new Guid("00000000-0000-0000-0000-000000000000");

        /// <summary>The app's id, from the setting "AppId".</summary>
        public static Guid AppId => Guid.TryParse(SettingHelper.GetSettingValue("AppId"), out var id) ? id : Guid.Empty;
    }

    /// <summary>
    /// Declared static readonly rather than const because a Guid cannot be a compile-time constant;
    /// callers compare these by value.
    /// </summary>
    public struct WellKnownAuditId
    {
        public static readonly Guid FileSubmitId = new Guid("603693A2-BC2B-477C-A1A6-49811F51A95E");

        public static readonly Guid FileAnalyzed = new Guid("E75964DF-6E0F-41A3-B3CE-FA8EAE1BD1E1");

        public static readonly Guid ServiceStartId = new Guid("13F43CC6-E467-4E87-ACE6-325518591E1B");

        public static readonly Guid ProfileCreation = new Guid("A4789C05-EF44-4A19-945C-FC7A2A78C047");

        public static readonly Guid ProfileModified = new Guid("A9C53EDA-E1D8-41F6-AAF8-87CAFBC104C4");

        public static readonly Guid SearchTermAdded = new Guid("4B97007D-D219-455F-9042-8E3FB4C46B7B");

        public static readonly Guid RegexAdded = new Guid("3EAB14EA-CED3-4FDD-970A-0C83AC07B03C");

        public static readonly Guid SearchTermDeleted = new Guid("19884DC3-EAC9-404A-BFA8-C44750A31242");

        public static readonly Guid RegexDeleted = new Guid("3FF5FC6D-5E71-4AEA-96D2-6865852DE73E");

        public static readonly Guid TagCreated = new Guid("A314BFC5-A698-4AA4-AAED-A5D9B6BF6113");

        public static readonly Guid TagModified = new Guid("13F43CC6-E467-4E87-ACE6-325518591E1B");

        public static readonly Guid TagDeleted = new Guid("BB9B064E-7100-4AE2-A416-86D6474714EF");

        public static readonly Guid DiscoverManifest = new Guid("DF6203AF-BA98-42C8-A76C-8F5FED12C22C");
    }

    /// <summary>
    /// Role identifiers, held the same way as the audit ids.
    /// </summary>
    public struct AppRoles
    {
        public static readonly Guid ScmAdmin = new Guid("E11A723F-6CEC-4D86-A491-FBF973A61FAD");

        public static readonly Guid ScmUser = new Guid("12E5EF7F-33FE-4431-BF71-EF8D5E4A3087");
    }
}
