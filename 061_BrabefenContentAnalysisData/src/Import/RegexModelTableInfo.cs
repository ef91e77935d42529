/*
 * Row layout for [WS-Model_Regex_Staging]; field order must match the CSV columns.
 */
using Brabefen.ContentAnalysis.Common.Entities;

namespace Brabefen.ContentAnalysis.Data.Import
{
    [ClassAttribute("[WS-Model_Regex_Staging]")]
    public class RegexModelTableInfo
    {
        public int ID;
        public int ModelID;
        public string RegularExpression;
    }
}
