namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum AppMode
    {
        Cloud = 1,
        OnPrem = 2
    }
}
