namespace Brabefen.ContentAnalysis.Common
{
    public enum AnalystStatus
    {
        Tie,
        First,
        Behind
    }
}
