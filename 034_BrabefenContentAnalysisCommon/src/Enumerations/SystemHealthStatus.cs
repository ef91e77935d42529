namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum SystemHealthStatus
    {
        Error,
        Good,
        Warning
    }
}
