/*
 * License states, numbered 0 to 4 in declaration order, with Valid as 0.
 */
namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum LicenseStatus
    {
        Valid,
        Disabled,
        Trial,
        NoLicense,
        Error
    }
}
