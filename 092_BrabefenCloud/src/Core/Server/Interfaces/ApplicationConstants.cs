namespace Brabefen.Cloud.Core.Server.Interfaces
{
    /// <summary>Names the core's storage scopes, settings and trace components go by.</summary>
    public static class ApplicationConstants
    {
        public static class DefaultNamespaces
        {
            /// <summary>The storage scope of data shared by all tenants.</summary>
            public const string core = "core";
            /// <summary>The setting that holds the SQL connection string.</summary>
            public const string SqlStorage = "SqlStorage";
        }

        public static class ComponentNameConstants
        {
            public const string EntityStorageComponent = "EntityStorageComponent";
            public const string IdentityComponent = "IdentityComponent";
        }
    }
}
