/*
 * Severity thresholds numbered 1 to 4, so 0 matches none of them.
 */
namespace Brabefen.ContentAnalysis.Common
{
    public enum ThresholdName
    {
        None = 1,
        Mild = 2,
        Moderate = 3,
        Severe = 4
    }
}
