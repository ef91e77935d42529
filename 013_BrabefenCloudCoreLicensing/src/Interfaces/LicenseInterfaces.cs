using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Licensing.Interfaces
{
    public interface IAppLicense
    {
        String Key { get; set; }
        Guid AppId { get; set; }
        LicenseType Type { get; set; }
        DateTime? LicenseExpiration { get; set; }
        DateTime? Created { get; set; }
        string LockingFarmId { get; set; }
        string LockingTenant { get; set; }
        string LockingString { get; set; }
        IStandardLicenseLimits StandardLimits { get; set; }
        IList<ICustomLicenseLimit> CustomLimits { get; set; }
        IList<ILicenseFeature> Features { get; set; }
        IList<ILicensePermission> Permissions { get; set; }
        IList<ILicenseQuota> Quotas { get; set; }
        String Signature { get; }
    }

    public interface ICustomLicenseLimit
    {
        String LimitName { get; set; }
        String LimitValue { get; set; }
    }

    public interface ILicenseFeature
    {
        Guid FeatureId { get; set; }
        Boolean Allow { get; set; }
        bool IncludeChildren { get; set; }
    }

    public interface ILicensePermission
    {
        Guid PermissionId { get; set; }
        Boolean Allow { get; set; }
        bool IncludeChildren { get; set; }
    }

    public interface ILicenseQuota
    {
        Guid QuotaId { get; set; }
        String QuotaValue { get; set; }
        QuotaThresholdType ThresholdValueType { get; set; }
        string WarningThreshold { get; set; }
        string ExceededThreshold { get; set; }
        string QuotaUnits { get; set; }
        QuotaRenewalActionType RenewalAction { get; set; }
        int RenewalDays { get; set; }
    }

    public interface IStandardLicenseLimits
    {
        DateTime MaintenanceExpiration { get; set; }
        int MaxRevalidationDays { get; set; }
        string Tenant { get; set; }
        long? LicensedData { get; set; }
        int? LicensedServers { get; set; }
        int? LicensedAdmins { get; set; }
    }
}
