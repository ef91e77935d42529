/*
 * Row layout for [CA-Replacements_Staging]: a blank Sequence in the CSV leaves it null, while a
 * blank RegexID becomes 0.
 */
using Brabefen.ContentAnalysis.Common.Entities;

namespace Brabefen.ContentAnalysis.Data.Import
{
    [ClassAttribute("[CA-Replacements_Staging]")]
    public class ReplacementTableInfo
    {
        public int RegexID;
        public string Name;
        public string RegularExpression;
        public string ReplaceValue;
        public string TenantID;
        public int? Sequence;
    }
}
