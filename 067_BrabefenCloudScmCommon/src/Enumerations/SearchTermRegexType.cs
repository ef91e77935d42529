/*
 * Two kinds, 0 and 1, each with an alias; only SearchTerm has a Description.
 */
using System.ComponentModel;
namespace Brabefen.Cloud.Scm.Common.Enumerations
{
    public enum SearchTermRegexType
    {
        [Description("Search Term")]
        SearchTerm = 0,
        Regex = 1,
        Term = SearchTerm,
        RegularExpression = Regex
    }
}
