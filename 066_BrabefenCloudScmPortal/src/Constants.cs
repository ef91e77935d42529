using System;

namespace Brabefen.Cloud.Scm.Portal
{
    public static class Constants
    {
        public static class Configuration
        {
            public const string TenantService = "TenantService";
            public const string PortalAssemblyName = "Brabefen.Cloud.Scm.Portal";
        }

        public static class Settings
        {
            public const string SCMService = "ScmService";
        }

        public static class SystemRoles
        {
            public static readonly Guid TenantAdmins = Core.Server.Constants.SystemRoles.TenantAdmins;
        }
    }

    public static class SettingBucket
    {
        public static readonly string[] Services = { "ContentAnalysisResultsService", "FileUploadServiceUri" };
    }
}
