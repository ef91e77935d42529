/*
 * Comparison a filter applies: equality, inequality or one of two null checks.
 */
namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum FilterOption
    {
        Equal,
        NotEqual,
        NotNull,
        IsNull
    }
}
