namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum AnalysisJobType
    {
        SingleFile = 1,
        MultipleFiles = 2
    }
}
