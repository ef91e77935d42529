/*
 * Two license kinds, valued 0 and 1 by declaration order.
 */
namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum LicenseType
    {
        ContentlyLicense,
        LegacyLicense
    }
}
