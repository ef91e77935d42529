/*
 * Tenant replacement regex with its match count and a Sequence number.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ProfileReplacementsInfo
    {
        public int RegexID { get; set; }
        public string RegularExpression { get; set; }
        public int RegexMatchCount { get; set; }
        public string TenantID { get; set; }
        public int Sequence { get; set; }
    }
}
