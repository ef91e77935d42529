/*
 * Marks a term as plain text or a regex; only SearchTerm carries a Description label.
 */
using System.ComponentModel;

namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum SearchTermRegexType
    {
        [Description("Search Term")]
        SearchTerm = 0,
        Regex = 1
    }
}
