namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum AnalysisJobType
    {
        SingleFile = 1,
        MultipleFiles = 2,
        // a tenant job submitted through JobSubmit (026); its stored number is not known
        ManualAndAutomatic = 3
    }
}
