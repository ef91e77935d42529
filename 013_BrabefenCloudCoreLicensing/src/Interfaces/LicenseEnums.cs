namespace Brabefen.Cloud.Core.Licensing.Interfaces
{
    public enum LicenseType
    {
        Trial,
        Free
    }

    public enum QuotaThresholdType
    {
        Absolute
    }

    public enum QuotaRenewalActionType
    {
        Warn
    }
}
