using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Licensing.Interfaces.App_Manifest
{
    public interface IAppManifest
    {
        String ManifestSchemaVersionString { get; set; }
        Version ManifestSchemaVersion { get; set; }
        Guid AppId { get; set; }
        Boolean Beta { get; set; }
        Boolean IsOOBApp { get; set; }
        String AppName { get; set; }
        string Subtitle { get; set; }
        AppType AppType { get; set; }
        bool? NotLicensable { get; set; }
        String LicenseDescription { get; set; }
        string AppDescription { get; set; }
        string AppCompany { get; set; }
        string AppCopyright { get; set; }
        string SupportUrl { get; set; }
        string DownloadUrl { get; set; }
        string TermsUrl { get; set; }
        string AdminCenterUrl { get; set; }
        String AppVersionString { get; set; }
        Version AppVersion { get; set; }
        string AppIcon { get; set; }
        string AppIconUrl { get; set; }
        string FavoriteAppIcon { get; set; }
        string RedirectUrl { get; set; }
        IList<IAppService> Services { get; set; }
        IAppSecurableResources SecurableResources { get; set; }
        IList<IAppMetric> Metrics { get; set; }
        IAppDependencies Dependencies { get; set; }
        DateTimeOffset? AppReleased { get; set; }
        DateTimeOffset? AppUpdated { get; set; }
        IList<IAppTechSpec> TechSpecs { get; set; }
        IList<IAppResource> Resources { get; set; }
        IList<IAppPreview> Previews { get; set; }
        string AppSequenceNumber { get; set; }
    }

    public interface IAppDependencies
    {
        IList<IAppServiceDependency> ServiceDependencies { get; set; }
    }

    public interface IAppFeature
    {
        Guid Id { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        bool Hidden { get; set; }
    }

    public interface IAppLaunchRole
    {
        Guid RoleId { get; set; }
    }

    public interface IAppMetric
    {
        Guid Id { get; set; }
        Guid AppId { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        string Units { get; set; }
        string MessageTemplate { get; set; }
        MetricType MetricType { get; set; }
        MetricQualityOfService QualityOfService { get; set; }
    }

    public interface IAppPermission
    {
        Guid Id { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        bool Hidden { get; set; }
    }

    public interface IAppPreview
    {
        string Name { get; set; }
        PreviewType Type { get; set; }
        string Url { get; set; }
    }

    public interface IAppQuota
    {
        Guid Id { get; set; }
        QuotaType QuotaType { get; set; }
        Guid? MetricId { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        string Units { get; set; }
        bool Hidden { get; set; }
    }

    public interface IAppResource
    {
        string Category { get; set; }
        string Name { get; set; }
        ResourceType Type { get; set; }
        string Url { get; set; }
    }

    public interface IAppRole
    {
        Guid Id { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        bool Hidden { get; set; }
    }

    public interface IAppSecurableResources
    {
        IList<IAppRole> Roles { get; set; }
        IList<IAppFeature> Features { get; set; }
        IList<IAppPermission> Permissions { get; set; }
        IList<IAppQuota> Quotas { get; set; }
        IList<IAppLaunchRole> LaunchRoles { get; set; }
    }

    public interface IAppService
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        string RelativeUrl { get; set; }
        ServiceType ServiceType { get; set; }
    }

    public interface IAppServiceDependency
    {
        string ServiceName { get; set; }
    }

    public interface IAppSpecDetail
    {
        string Text { get; set; }
    }

    public interface IAppTechSpec
    {
        IList<IAppSpecDetail> Details { get; set; }
        string Title { get; set; }
    }
}
