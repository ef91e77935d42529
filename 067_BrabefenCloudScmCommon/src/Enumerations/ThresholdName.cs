/*
 * Severity levels numbered 1 to 4, rising from None to Severe.
 */
namespace Brabefen.Cloud.Scm.Common.Enumerations
{
    public enum ThresholdName
    {
        None = 1,
        Mild = 2,
        Moderate = 3,
        Severe = 4
    }
}
