/*
 * Two-valued answer where No is 0 and Yes is 1, following declaration order.
 */
namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum CorpusAnswer
    {
        No,
        Yes
    }
}
