/*
 * Tenant regex replacement: the pattern and the value to substitute, plus a name, ID and Sequence
 * number.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ReplacementsInfo
    {

        public int RegexID { get; set; }
        public string Name { get; set; }
        public string RegularExpression { get; set; }
        public string ReplaceValue { get; set; }
        public string TenantID { get; set; }
        public int Sequence { get; set; }
    }
}
