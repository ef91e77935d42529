/*
 * Two license kinds; ContentlyLicense is 0 and so the default.
 */
namespace Brabefen.Cloud.Scm.Common.Enumerations
{
    public enum LicenseType
    {
        ContentlyLicense = 0,

        LegacyLicense = 1
    }
}
