/*
 * Two directions for moving through a corpus: Previous (0) and Next (1).
 */
namespace Brabefen.ContentAnalysis.Common
{
    public enum CorpusNavigation
    {
        Previous,
        Next
    }
}
