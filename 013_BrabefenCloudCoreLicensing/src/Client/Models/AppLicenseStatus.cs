namespace Brabefen.Cloud.Core.Licensing.Client.Models
{
    /// <summary>
    /// Provides License Status values as defined in Zuora
    /// Support no license present on user.
    /// </summary>
    public enum AppLicenseStatus
    {
        NoLicense,
        Disabled,
        Warning,
        Exceeded,
        Valid
    }
}
