namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum ServiceHealthType
    {
        ServiceInactive = 0,
        ServiceActive = 1,
        Open = ServiceActive
    }
}
