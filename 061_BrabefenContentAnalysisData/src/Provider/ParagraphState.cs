namespace Brabefen.ContentAnalysis.Data.Provider
{
    /// <summary>
    /// Determination of a paragraph by a model: Analysis stops at a determined (1) or not determined (2)
    /// result and asks the next model while undetermined (3)
    /// </summary>
    public enum ParagraphState : byte
    {
        Determined = 1,
        NotDetermined = 2,
        Undetermined = 3
    }
}
