/*
 * Three health levels, Error 0, Good 1 and Warning 2, with extra names that alias Good and Error.
 */
namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum SystemHealthStatus
    {
        Error,
        Good,
        Warning,
        Stable = Good,
        Operational = Good,
        Danger = Error
    }
}
